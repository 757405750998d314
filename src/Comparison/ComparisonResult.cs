/*
 * Wraps one NIC's per-field comparison results and derives summary views; with no fields, AllMatch
 * is true and Problems is empty.
 */
using Privevio.NicState.Contracts;

namespace Privevio.NicState.Comparison;

public sealed record ComparisonResult(string NicId, IReadOnlyList<FieldResult> Fields)
{
    public bool AllMatch => Fields.All(f => f.Outcome == FieldOutcome.Match);
    public bool AnyUnknown => Fields.Any(f => f.Outcome == FieldOutcome.Unknown);
    public IEnumerable<FieldResult> Problems => Fields.Where(f => f.Outcome != FieldOutcome.Match);
}
