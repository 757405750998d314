using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Privevio.NicState.Contracts;

/// <summary>
/// Operation record, saved as 現在状態/&lt;pcId&gt;/作業中/&lt;operationId&gt;.json until the operation is completed.
/// </summary>
public sealed record OperationRecord : RecordBase
{
    /// <summary>
    /// Operation state; see <see cref="OperationStates"/>.
    /// </summary>
    [JsonPropertyOrder(10)]
    public required string State { get; init; }

    /// <summary>
    /// Ids (lowercase UUIDs) of the NICs targeted by this record.
    /// </summary>
    [JsonPropertyOrder(11)]
    public required List<string> TargetNicIds { get; init; }

    /// <summary>
    /// Rollback reference pointing to the prior record restore point.
    /// </summary>
    [JsonPropertyOrder(12)]
    public required string RestoreRef { get; init; }

    /// <summary>
    /// Final intent (see <see cref="FinalIntents"/>) applied to all target NICs.
    /// </summary>
    [JsonPropertyOrder(13)]
    public required string FinalIntent { get; init; }

    /// <summary>
    /// ISO 8601 timestamp of when this record was created.
    /// </summary>
    [JsonPropertyOrder(14)]
    public required string CreatedAt { get; init; }

    /// <summary>
    /// Incident IDs associated with this operation. Empty array when no drift has occurred.
    /// </summary>
    [JsonPropertyOrder(15)]
    public required List<string> IssueIds { get; init; }

    /// <summary>
    /// Per-NIC expected snapshot values used to detect external modifications.
    /// </summary>
    [JsonPropertyOrder(16)]
    public required List<NicSnapshot> ExpectedSnapshots { get; init; }

    /// <summary>
    /// Per-NIC comparison scope limiting which fields are checked.
    /// </summary>
    [JsonPropertyOrder(17)]
    public required List<ComparisonScopeEntry> ComparisonScope { get; init; }
};
