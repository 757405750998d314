/*
 * Classifies one field's comparison as equal, differing value, differing mode, or not comparable.
 */
namespace Privevio.NicState.Comparison;

public enum FieldOutcome
{
    Match = 0,
    Drift = 1,
    ModeMismatch = 2,
    Unknown = 3,
}
