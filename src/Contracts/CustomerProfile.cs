using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Privevio.NicState.Contracts;

/// <summary>
/// NIC IP変更（顧客指定プロファイル・P-1 DTO）。docs/spec.md §6.2.2。
/// カタログ/CustomerProfile.json を正本とする。フィールド順は §6.2.2 の表の順に固定する
/// （System.Text.Json は既定でプロパティ宣言順に書くため、宣言順がそのまま既定のシリアライズ順になる）。
/// 属性 <see cref="JsonPropertyOrderAttribute"/> は、シリアライザ委譲時にも同じ順になるよう明示する。
/// </summary>
public sealed record CustomerProfile
{
    /// <summary>このレコードのスキーマ版（§6.3.1 共通方針）。</summary>
    [JsonPropertyOrder(0)]
    public required string SchemaVersion { get; init; }

    /// <summary>プロファイルの資産 ID。c-&lt;yymmdd&gt;-&lt;nnnnnn&gt; 形式（§6.2.2）。</summary>
    [JsonPropertyOrder(1)]
    public required string ProfileId { get; init; }

    /// <summary>プロファイルの版（0 からの連続番号・§6.2.2）。</summary>
    [JsonPropertyOrder(2)]
    public required long Revision { get; init; }

    /// <summary>顧客の資産 ID。</summary>
    [JsonPropertyOrder(3)]
    public required string CustomerId { get; init; }

    /// <summary>顧客の表示名（表示専用・P-4 規則を受ける）。</summary>
    [JsonPropertyOrder(4)]
    public required string CustomerDisplayName { get; init; }

    /// <summary>拠点の資産 ID。</summary>
    [JsonPropertyOrder(5)]
    public required string SiteId { get; init; }

    /// <summary>拠点の表示名（表示専用・P-4 規則を受ける）。</summary>
    [JsonPropertyOrder(6)]
    public required string SiteDisplayName { get; init; }

    /// <summary>利用用途（§4.4 表 E）。<see cref="Purposes"/> の列挙値であることを検査する責務は後続の検査側。</summary>
    [JsonPropertyOrder(7)]
    public required string Purpose { get; init; }

    /// <summary>NIC 作業上の役割（§4.4 表 E）。<see cref="NicRoles"/> の列挙値であることを検査する責務は後続の検査側。</summary>
    [JsonPropertyOrder(8)]
    public required string NicRole { get; init; }

    /// <summary>プロファイル生成日時（ISO8601 日時）。</summary>
    [JsonPropertyOrder(9)]
    public required string CreatedAt { get; init; }

    /// <summary>プロファイル最終書込み日時（ISO8601 日時）。</summary>
    [JsonPropertyOrder(10)]
    public required string UpdatedAt { get; init; }

    /// <summary>IPv4 設定（§6.2.2）。</summary>
    [JsonPropertyOrder(11)]
    public required Family4Settings Ipv4 { get; init; }

    /// <summary>IPv6 設定（§6.2.2）。</summary>
    [JsonPropertyOrder(12)]
    public required Family6Settings Ipv6 { get; init; }

    /// <summary>アダプタ動作状態（§6.2.2）。</summary>
    [JsonPropertyOrder(13)]
    public required string AdminStatus { get; init; }

    /// <summary>束縛の一覧（§3.5.2）。</summary>
    [JsonPropertyOrder(14)]
    public required List<BindingSetting> Bindings { get; init; }
}
