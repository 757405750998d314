using Privevio.NicState.Contracts;

namespace Privevio.NicState.Coordination;

/// <summary>
/// Request for an exclusive mutation operation on a set of NICs, carrying the
/// final intent, the comparison scope, and how to build the expected snapshot.
/// </summary>
public sealed record OperationRequest
{
    public required IReadOnlyList<string> NicIds { get; init; }
    public required string FinalIntent { get; init; }
    public required IReadOnlyDictionary<string, IReadOnlyList<string>> ComparisonScope { get; init; }
    /// <summary>
    /// Holds a delegate, so it runs only when invoked, not when the request is built.
    /// </summary>
    public required Func<NicSnapshot, NicSnapshot> BuildExpected { get; init; }
    public string? KeepPurposeKey { get; init; }
}

/// <summary>
/// Handle for an open operation. Carries its operation and restore records,
/// their references, and the cumulative incident history.
/// </summary>
public sealed record OperationHandle
{
    public required OperationRecord Operation { get; init; }
    public required RestoreRecord Restore { get; init; }
    public required string OperationRef { get; init; }
    public required string RestoreRef { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a handle built without incidents reads as empty rather than
    /// null.
    /// </summary>
    public IReadOnlyList<IncidentRecord> Incidents { get; init; } = Array.Empty<IncidentRecord>();
}
