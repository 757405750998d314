/*
 * Fixes the closed vocabularies used by the contracts: the tool identifiers, the string values for
 * NIC and route settings, and a lifetime type that keeps a number of seconds apart from infinite.
 * Each vocabulary class pairs its constants with a validator that accepts only those exact
 * strings. The records describe address, route, binding and bridge settings. A route's store and
 * publish fields are meant to hold RouteStores and RoutePublishModes values, and its lifetimes are
 * serialised through LifetimeConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privevio.NicState.Contracts;

/// <summary>
/// ツールの固定集合。それ以外の値は拒否する。
/// </summary>
public static class ToolIds
{
    public const string NetworkAnalysisTool = "NetworkAnalysisTool";
    public const string HikariDenwaSimulator = "HikariDenwaSimulator";
    public const string HikariDenwaNicManager = "HikariDenwaNicManager";
    public const string HikariDenwaProbe = "HikariDenwaProbe";

    public static readonly IReadOnlyList<string> All = new[]
    {
        NetworkAnalysisTool,
        HikariDenwaSimulator,
        HikariDenwaNicManager,
        HikariDenwaProbe,
    };

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "hikaridenwaprobe" is refused; null is refused
    /// before the lookup.
    /// </summary>
    public static bool IsAllowed(string value) => value != null && All.Contains(value, StringComparer.Ordinal);
}

/// <summary>
/// 管理状態 / DNS指定 / Router探索 / 経路の格納先 / 経路広告 / 有効期間。
/// いずれも固定文字列で扱う。
/// </summary>
public static class AdminStatuses
{
    public const string Enabled = "enabled";
    public const string Disabled = "disabled";
    /// <summary>
    /// Like the validators below, this uses exact string equality, so null or different casing
    /// fails.
    /// </summary>
    public static bool IsValid(string v) => v == Enabled || v == Disabled;
}

public static class DnsAssignments
{
    public const string Auto = "auto";
    public const string Static = "static";
    public static bool IsValid(string v) => v == Auto || v == Static;
}

public static class RouterDiscoveryModes
{
    public const string Enabled = "enabled";
    public const string Disabled = "disabled";
    public const string ControlledByDhcp = "controlledByDhcp";
    public static bool IsValid(string v) => v == Enabled || v == Disabled || v == ControlledByDhcp;
}

public static class RouteStores
{
    public const string Active = "active";
    public const string Persistent = "persistent";
    public static bool IsValid(string v) => v == Active || v == Persistent;
}

public static class RoutePublishModes
{
    public const string No = "no";
    public const string Yes = "yes";
    public const string Age = "age";
    public static bool IsValid(string v) => v == No || v == Yes || v == Age;
}

/// <summary>
/// 有効期間/優先時間。数値秒 / infinite を区別する値型。
/// </summary>
[JsonConverter(typeof(LifetimeConverter))]
public readonly record struct Lifetime(bool IsInfinite, uint Seconds)
{
    /// <summary>
    /// Seconds is 0 here, but IsInfinite makes this value unequal to FromSeconds(0) under record
    /// equality.
    /// </summary>
    public static readonly Lifetime Infinite = new(true, 0);

    public static Lifetime FromSeconds(uint seconds) => new(false, seconds);

    /// <summary>比較用の順序キー: infinite = 最大、0 = 最小。</summary>
    public ulong Order => IsInfinite ? ulong.MaxValue : Seconds;

    /// <summary>
    /// The text form matches the JSON form: "infinite" or the bare number of seconds.
    /// </summary>
    public override string ToString() => IsInfinite ? "infinite" : Seconds.ToString();
}

public sealed class LifetimeConverter : JsonConverter<Lifetime>
{
    public override Lifetime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Only the exact string "infinite" is accepted as text; a quoted number such as "3600" is
        // rejected.
        if (reader.TokenType == JsonTokenType.String)
        {
            if (reader.GetString() != "infinite")
                throw new JsonException("有効期間は整数秒または \"infinite\" です。");
            return Lifetime.Infinite;
        }
        // TryGetUInt32 fails for negatives, fractions and values above 4294967295, so those fall
        // through to the exception, as do booleans, null and other tokens.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetUInt32(out var seconds))
            return Lifetime.FromSeconds(seconds);
        throw new JsonException("有効期間は0〜4294967295の整数か \"infinite\" です。");
    }

    public override void Write(Utf8JsonWriter writer, Lifetime value, JsonSerializerOptions options)
    {
        if (value.IsInfinite)
            writer.WriteStringValue("infinite");
        else
            writer.WriteNumberValue(value.Seconds);
    }
}

/// <summary>アドレス設定。</summary>
public sealed record AddressSetting
{
    public required string Address { get; init; }
    public required int PrefixLength { get; init; }
    /// <summary>送信元選定から除外するか。</summary>
    public required bool SkipAsSource { get; init; }
}

/// <summary>経路設定。</summary>
public sealed record RouteSetting
{
    public required string Destination { get; init; }
    public required int PrefixLength { get; init; }
    public required string NextHop { get; init; }
    public required uint Metric { get; init; }
    /// <summary><see cref="RouteStores"/></summary>
    public required string Store { get; init; }
    /// <summary><see cref="RoutePublishModes"/></summary>
    public required string Publish { get; init; }
    /// <summary>
    /// Both lifetimes go through LifetimeConverter, so the JSON holds either a uint count or
    /// "infinite", and Order ranks infinite above 4294967295.
    /// </summary>
    public required Lifetime ValidLifetimeSeconds { get; init; }
    public required Lifetime PreferredLifetimeSeconds { get; init; }
}

/// <summary>拘束設定。</summary>
public sealed record BindingSetting
{
    public required string ComponentId { get; init; }
    public required bool Enabled { get; init; }
}

/// <summary>ブリッジ所属。</summary>
public sealed record BridgeMembership
{
    public required string BridgeId { get; init; }
    /// <summary>
    /// Item&lt;BridgeMembership&gt; is the only Item type whose known value may be null, as checked
    /// in ItemConverter.Read.
    /// </summary>
    public required List<string> MemberNicIds { get; init; }
}
