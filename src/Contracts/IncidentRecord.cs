using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Privevio.NicState.Contracts;

/// <summary>
/// Incident record, saved as 未解決事象/&lt;pcId&gt;/&lt;issueId&gt;.json.
/// </summary>
public sealed record IncidentRecord : RecordBase
{
    /// <summary>
    /// Incident identifier, a lowercase UUID.
    /// </summary>
    [JsonPropertyOrder(10)]
    public required string IssueId { get; init; }

    /// <summary>
    /// Ids (lowercase UUIDs) of the operation's target NICs.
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
    /// Incident status; see <see cref="IncidentStatuses"/>.
    /// </summary>
    [JsonPropertyOrder(14)]
    public required string Status { get; init; }

    /// <summary>
    /// Cause; see <see cref="IncidentCauses"/>.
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
    /// Last action taken on this incident, as text shown to the user.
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
