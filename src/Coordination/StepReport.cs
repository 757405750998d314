using Privevio.NicState.Comparison;
using Privevio.NicState.Contracts;

namespace Privevio.NicState.Coordination;

/// <summary>
/// Report of one attempted step within an open operation.
/// </summary>
public sealed record StepReport
{
    public required OperationHandle Handle { get; init; }
    public required bool Succeeded { get; init; }
    public required string Message { get; init; }
    public IReadOnlyList<ComparisonResult> Comparisons { get; init; } = Array.Empty<ComparisonResult>();
    /// <summary>
    /// Optional: when not set it keeps the type's default value instead of failing construction.
    /// </summary>
    public MutationOutcome Outcome { get; init; }
}
