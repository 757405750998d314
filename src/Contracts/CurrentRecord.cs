using System.Text.Json.Serialization;

namespace Privevio.NicState.Contracts;

/// <summary>
/// Current state of one NIC, saved as 現在状態/&lt;pcId&gt;/&lt;nicId&gt;/latest.json and, for keep, per purpose key.
/// </summary>
public sealed record CurrentRecord : RecordBase
{
    /// <summary>
    /// Final intent of the operation that wrote this record.
    /// </summary>
    [JsonPropertyOrder(10)]
    public required string FinalIntent { get; init; }

    /// <summary>
    /// ISO 8601 timestamp of the last successful read verification.
    /// </summary>
    [JsonPropertyOrder(11)]
    public required string VerifiedAt { get; init; }

    /// <summary>
    /// Snapshot data of the NIC at the last verification.
    /// </summary>
    [JsonPropertyOrder(12)]
    public required NicSnapshot Snapshot { get; init; }

    /// <summary>
    /// Tool identifier. Omitted when not yet assigned.
    /// </summary>
    [JsonPropertyOrder(13)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ToolId { get; init; }

    /// <summary>
    /// Tool version. Omitted when not yet assigned.
    /// </summary>
    [JsonPropertyOrder(14)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ToolVersion { get; init; }
}
