using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Privevio.NicState.Contracts;

/// <summary>
/// NIC behavior mode record (NicState_Operation_*.yaml).
/// Records the managed state that Reapply restores.
/// </summary>
public sealed record OperationRecord : RecordBase
{
    /// <summary>
    /// Operation mode. Common values: managed, maintenance.
    /// </summary>
    [JsonPropertyOrder(10)]
    public required string State { get; init; }

    /// <summary>
    /// List of NIC identifiers (Nic_001 or friendly name) targeted by this record.
    /// </summary>
    [JsonPropertyOrder(11)]
    public required List<string> TargetNicIds { get; init; }

    /// <summary>
    /// Rollback reference pointing to the prior record restore point.
    /// </summary>
    [JsonPropertyOrder(12)]
    public required string RestoreRef { get; init; }

    /// <summary>
    /// Verified final_intent value applied to all target NICs.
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
