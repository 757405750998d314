using Privevio.NicState.Contracts;

namespace Privevio.NicState.Validation;

/// <summary>
/// Context for revision/pc/restore state + required known paths check.
/// </summary>
public sealed class ValidationContext
{
    public long? PreviousRevision { get; init; }

    public string? ExpectedPcId { get; init; }

    public RestoreRecord? Restore { get; init; }

    /// <summary>
    /// Defaults to an empty list, so leaving it unset requires no paths to be known.
    /// </summary>
    public IReadOnlyList<string> RequiredKnownPaths { get; init; } = Array.Empty<string>();

    public bool ReadyToApply { get; init; }
}
