using System.Text.Json.Serialization;

namespace Privevio.NicState.Contracts;

/// <summary>
/// 復旧点・操作ログ・現場状態・不具合記録が共通して持つ基本フィールド（§6.2.1 共通フィールド 7 件。docs/spec.md §6.3.1）。
/// フィールド順は §6.2.1 の提示順（schemaVersion / recordId / pcId / operationId / revision / updatedAt / kind）に固定する。
/// System.Text.Json は既定でプロパティ宣言順に書くため、属性 <see cref="JsonPropertyOrderAttribute"/> で同順を明示する。
/// 派生型固有のプロパティは基本フィールドの直後に続く。
/// </summary>
public abstract record RecordBase
{
    /// <summary>このレコードのスキーマ版（§6.3.1 共通方針）。</summary>
    [JsonPropertyOrder(0)]
    public required string SchemaVersion { get; init; }

    /// <summary>レコード固有の安定 ID（§6.3.1 recordId）。</summary>
    [JsonPropertyOrder(1)]
    public required string RecordId { get; init; }

    /// <summary>対象機の資産 ID（§6.3.1 pcId）。</summary>
    [JsonPropertyOrder(2)]
    public required string PcId { get; init; }

    /// <summary>要求単位の関連付け ID（§6.3.1 operationId）。</summary>
    [JsonPropertyOrder(3)]
    public required string OperationId { get; init; }

    /// <summary>同一 recordId 内の版（§6.3.1 revision）。</summary>
    [JsonPropertyOrder(4)]
    public required long Revision { get; init; }

    /// <summary>最終書込み日時の正本（§6.3.1 updatedAt・ISO8601 日時形式）。</summary>
    [JsonPropertyOrder(5)]
    public required string UpdatedAt { get; init; }

    /// <summary>レコード種別（§2.7.1 / §6.3.1 kind）。</summary>
    [JsonPropertyOrder(6)]
    public required string Kind { get; init; }
}
