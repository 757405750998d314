using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Privevio.NicState.Contracts;

/// <summary>
/// Incident resource record from NicState_Incident_*.yaml.
/// </summary>
public sealed record IncidentRecord : RecordBase
{
    /// <summary>
    /// Incident identifier in the format ns-YYYY-NNNN.
    /// </summary>
    [JsonPropertyOrder(10)]
    public required string IssueId { get; init; }

    /// <summary>
    /// List of NIC display identifiers (Nic_001 or friendly name) for the monitored NICs.
    /// </summary>
    [JsonPropertyOrder(11)]
    public required List<string> NicIds { get; init; }

    /// <summary>
    /// ISO 8601 timestamp of when drift was first detected.
    /// </summary>
    [JsonPropertyOrder(12)]
    public required string OccurredAt { get; init; }

    /// <summary>
    /// ISO 8601 timestamp of the most recent drift check.
    /// </summary>
    [JsonPropertyOrder(13)]
    public required string LastCheckedAt { get; init; }

    /// <summary>
    /// Current drift status. Common values: open, closed.
    /// </summary>
    [JsonPropertyOrder(14)]
    public required string Status { get; init; }

    /// <summary>
    /// Semantic cause. Common values: StateDrift, ExternalChange, ExternalChangeBlocked.
    /// </summary>
    [JsonPropertyOrder(15)]
    public required string Cause { get; init; }

    /// <summary>
    /// Human-readable reason for the drift.
    /// </summary>
    [JsonPropertyOrder(16)]
    public required string Reason { get; init; }

    /// <summary>
    /// Rollback reference pointing to the prior record restore point.
    /// </summary>
    [JsonPropertyOrder(17)]
    public required string RestoreRef { get; init; }

    /// <summary>
    /// Last action taken on this incident. Common values: reapplied, blocked, observation_ended.
    /// </summary>
    [JsonPropertyOrder(18)]
    public required string LastAction { get; init; }

    /// <summary>
    /// Tool identifier. Omitted when not yet assigned.
    /// </summary>
    [JsonPropertyOrder(19)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ToolId { get; init; }

    /// <summary>
    /// Tool version. Omitted when not yet assigned.
    /// </summary>
    [JsonPropertyOrder(20)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ToolVersion { get; init; }
}
