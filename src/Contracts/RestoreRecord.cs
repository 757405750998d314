using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Privevio.NicState.Contracts;

/// <summary>
/// §6.2.2 復旧点 restore-&lt;id&gt;.json のレコード。基本フィールド + toolId + toolVersion + capturedAt + NIC 状態一覧。
/// フィールド順は §6.2.2 の表の順に固定する。
/// </summary>
public sealed record RestoreRecord : RecordBase
{
    /// <summary>取得元ツールの識別子（ツール ID）。</summary>
    [JsonPropertyOrder(10)]
    public required string ToolId { get; init; }

    /// <summary>取得元ツールのバージョン。</summary>
    [JsonPropertyOrder(11)]
    public required string ToolVersion { get; init; }

    /// <summary>取得日時（ISO8601 日時）。</summary>
    [JsonPropertyOrder(12)]
    public required string CapturedAt { get; init; }

    /// <summary>NIC 状態一覧（§3.5.2・§6.2.2）。</summary>
    [JsonPropertyOrder(13)]
    public required List<NicSnapshot> Snapshots { get; init; }
}
