/*
 * Compares an expected and an actual snapshot of the same NIC field by field, producing one
 * FieldResult per requested name in request order. Compare sends each name to a helper by kind:
 * Mode for DHCP, router discovery, admin status and DNS assignment, Value for plain values, Set
 * for unordered lists keyed by a normalized string, and separate helpers for metrics, DNS servers
 * and bridge membership. The Mode, Value, Set and BridgeField helpers first ask UnknownIf whether
 * either side was not captured and yield Unknown before comparing anything. Names the switch does
 * not recognize become Unknown results instead of errors.
 */
using System.Net;
using Privevio.NicState.Contracts;

namespace Privevio.NicState.Comparison;

public sealed class StateComparer : IStateComparer
{
    public ComparisonResult Compare(NicSnapshot expected, NicSnapshot actual, IReadOnlyList<string> fields)
    {
        // A NicId mismatch throws instead of producing a result, so callers must pair two
        // snapshots of the same NIC.
        if (expected.NicId != actual.NicId)
        {
            throw new ArgumentException($"対象NICが違います: {expected.NicId} / {actual.NicId}");
        }
        // Nothing removes duplicates, so a name requested twice yields two results.
        var results = new List<FieldResult>(fields.Count);
        foreach (var f in fields)
        {
            // Field names are matched exactly, including case, so "AdminStatus" falls through to
            // Unknown.
            results.Add(f switch
            {
                "adminStatus" => Mode(f, expected.AdminStatus, actual.AdminStatus),
                "bindings" => Set(f, expected.Bindings, actual.Bindings, b => $"{b.ComponentId.ToLowerInvariant()}={b.Enabled}"),
                "bridge" => BridgeField(f, expected.Bridge, actual.Bridge),

                "ipv4/ip/dhcp" => Mode(f, expected.Ipv4.Ip.Dhcp, actual.Ipv4.Ip.Dhcp),
                "ipv4/ip/manualAddresses" => Set(f, expected.Ipv4.Ip.ManualAddresses, actual.Ipv4.Ip.ManualAddresses, AddressKey),
                "ipv4/ip/manualRoutes" => Set(f, expected.Ipv4.Ip.ManualRoutes, actual.Ipv4.Ip.ManualRoutes, RouteKey),
                "ipv4/ip/automaticMetric" => Value(f, expected.Ipv4.Ip.AutomaticMetric, actual.Ipv4.Ip.AutomaticMetric),
                "ipv4/ip/interfaceMetric" => Metric(f, expected.Ipv4.Ip.AutomaticMetric, actual.Ipv4.Ip.AutomaticMetric, expected.Ipv4.Ip.InterfaceMetric, actual.Ipv4.Ip.InterfaceMetric),
                "ipv4/dns/assignment" => Mode(f, expected.Ipv4.Dns.Assignment, actual.Ipv4.Dns.Assignment),
                "ipv4/dns/servers" => DnsServers(f, expected.Ipv4.Dns, actual.Ipv4.Dns),

                "ipv6/ip/dhcp" => Mode(f, expected.Ipv6.Ip.Dhcp, actual.Ipv6.Ip.Dhcp),
                "ipv6/ip/manualAddresses" => Set(f, expected.Ipv6.Ip.ManualAddresses, actual.Ipv6.Ip.ManualAddresses, AddressKey),
                "ipv6/ip/manualRoutes" => Set(f, expected.Ipv6.Ip.ManualRoutes, actual.Ipv6.Ip.ManualRoutes, RouteKey),
                "ipv6/ip/automaticMetric" => Value(f, expected.Ipv6.Ip.AutomaticMetric, actual.Ipv6.Ip.AutomaticMetric),
                "ipv6/ip/interfaceMetric" => Metric(f, expected.Ipv6.Ip.AutomaticMetric, actual.Ipv6.Ip.AutomaticMetric, expected.Ipv6.Ip.InterfaceMetric, actual.Ipv6.Ip.InterfaceMetric),
                "ipv6/ip/routerDiscovery" => Mode(f, expected.Ipv6.Ip.RouterDiscovery, actual.Ipv6.Ip.RouterDiscovery),
                "ipv6/ip/advertising" => Value(f, expected.Ipv6.Ip.Advertising, actual.Ipv6.Ip.Advertising),
                "ipv6/ip/managedAddress" => Value(f, expected.Ipv6.Ip.ManagedAddress, actual.Ipv6.Ip.ManagedAddress),
                "ipv6/ip/otherStateful" => Value(f, expected.Ipv6.Ip.OtherStateful, actual.Ipv6.Ip.OtherStateful),
                "ipv6/ip/forwarding" => Value(f, expected.Ipv6.Ip.Forwarding, actual.Ipv6.Ip.Forwarding),
                "ipv6/dns/assignment" => Mode(f, expected.Ipv6.Dns.Assignment, actual.Ipv6.Dns.Assignment),
                "ipv6/dns/servers" => DnsServers(f, expected.Ipv6.Dns, actual.Ipv6.Dns),

                _ => new FieldResult(f, FieldOutcome.Unknown, "比較対象にできない項目"),
            });
        }
        return new ComparisonResult(expected.NicId, results);
    }

    /// <summary>
    /// Returns null only when both sides are known. The expected side is checked first, so when
    /// both are missing only its reason is reported.
    /// </summary>
    private static FieldResult? UnknownIf<T>(string field, Item<T> a, Item<T> b)
    {
        if (!a.IsKnown)
        {
            return new FieldResult(field, FieldOutcome.Unknown, "期待側が未取得: " + a.Reason);
        }
        if (!b.IsKnown)
        {
            return new FieldResult(field, FieldOutcome.Unknown, "実状態が未取得: " + b.Reason);
        }
        return null;
    }

    // 値としての比較(Drift)。これはモードではないのでDHCPや方式には使わない。
    private static FieldResult Value<T>(string field, Item<T> a, Item<T> b)
    {
        var unknown = UnknownIf(field, a, b);
        if (unknown is not null)
        {
            return unknown;
        }
        return Equals(a.Value, b.Value)
            ? new FieldResult(field, FieldOutcome.Match, "")
            : new FieldResult(field, FieldOutcome.Drift, $"期待 {a.Value} / 実際 {b.Value}");
    }

    // モード系(DHCP・方式)の比較。違えば値を見るまでもなくModeMismatch。
    private static FieldResult Mode<T>(string field, Item<T> a, Item<T> b)
    {
        var unknown = UnknownIf(field, a, b);
        if (unknown is not null)
        {
            return unknown;
        }
        return Equals(a.Value, b.Value)
            ? new FieldResult(field, FieldOutcome.Match, "")
            : new FieldResult(field, FieldOutcome.ModeMismatch, $"期待 {a.Value} / 実際 {b.Value}");
    }

    // 自動メトリックの数値はOSの自動計算で決まるため、自動同士ならMatchとし数値差は比較しない。
    // それ以外は実値を比較する。
    private static FieldResult Metric(string field, Item<bool> autoA, Item<bool> autoB,
        Item<uint> metricA, Item<uint> metricB)
    {
        // The shortcut applies only when both flags are known and true. Otherwise the metric
        // numbers decide: auto=true vs auto=false with metrics 25 and 25 gives Match here, while
        // the flags themselves are compared under their own automaticMetric field.
        if (autoA.IsKnown && autoB.IsKnown && autoA.Value && autoB.Value)
        {
            return new FieldResult(field, FieldOutcome.Match, "自動メトリック同士(数値差は不問)");
        }
        return Value(field, metricA, metricB);
    }

    // 集合。順序は問わない。キーはStringComparer.Ordinalで比較する。
    private static FieldResult Set<T>(string field, Item<List<T>> a, Item<List<T>> b,
        Func<T, string> key)
    {
        var unknown = UnknownIf(field, a, b);
        if (unknown is not null)
        {
            return unknown;
        }
        // Keys go into hash sets, so order and duplicates are ignored: [a, a] against [a] is
        // Match. The ! relies on known items carrying non-null lists.
        var ea = new HashSet<string>(a.Value!.Select(key), StringComparer.Ordinal);
        var eb = new HashSet<string>(b.Value!.Select(key), StringComparer.Ordinal);
        if (ea.SetEquals(eb))
        {
            return new FieldResult(field, FieldOutcome.Match, "");
        }
        // Expected keys absent from actual are reported as missing, and actual-only keys as extra.
        // For example, expected {x, y} against actual {y, z} gives missing [x] and extra [z].
        var missing = ea.Except(eb).ToList();
        var extra = eb.Except(ea).ToList();
        return new FieldResult(field, FieldOutcome.Drift,
            $"不足 [{string.Join(", ", missing)}] 余分 [{string.Join(", ", extra)}]");
    }

    // 恒久DNSは順序付きで比較する。自動取得(auto)のときサーバー一覧は動的値なので比較しない。
    private static FieldResult DnsServers(string field, SnapshotDns a, SnapshotDns b)
    {
        // The server list is judged only after the assignment mode is known on both sides, because
        // the mode decides whether servers matter.
        if (!a.Assignment.IsKnown || !b.Assignment.IsKnown)
        {
            return new FieldResult(field, FieldOutcome.Unknown, "DNS方式が未取得のため値を判定しない");
        }
        if (a.Assignment.Value != b.Assignment.Value)
        {
            return new FieldResult(field, FieldOutcome.ModeMismatch,
                "DNS方式 期待 " + a.Assignment.Value + " / 実際 " + b.Assignment.Value);
        }
        // The comparison with "auto" is ordinal and case-sensitive, so any other spelling is
        // treated as static, and its servers are compared.
        if (a.Assignment.Value == "auto")
        {
            return new FieldResult(field, FieldOutcome.Match, "自動取得(動的値は比較しない)");
        }
        // Servers are checked for capture only after the mode checks, so an uncaptured list under
        // auto still gives Match.
        var unknown = UnknownIf(field, a.Servers, b.Servers);
        if (unknown is not null)
        {
            return unknown;
        }
        var listA = a.Servers.Value!.Select(Normalize).ToList();
        var listB = b.Servers.Value!.Select(Normalize).ToList();
        return listA.SequenceEqual(listB, StringComparer.Ordinal)
            ? new FieldResult(field, FieldOutcome.Match, "")
            : new FieldResult(field, FieldOutcome.Drift, $"順序または値の差 期待 [{string.Join(", ", listA)}] / 実際 [{string.Join(", ", listB)}]");
    }

    // ブリッジ所属。ブリッジIDとメンバー集合を両方見る。
    private static FieldResult BridgeField(string field, Item<BridgeMembership?> a, Item<BridgeMembership?> b)
    {
        var unknown = UnknownIf(field, a, b);
        if (unknown is not null)
        {
            return unknown;
        }
        // A null Value means the NIC belongs to no bridge, which is a valid known state and
        // differs from an unknown item.
        if (a.Value is null && b.Value is null)
        {
            return new FieldResult(field, FieldOutcome.Match, "非所属");
        }
        if (a.Value is null || b.Value is null)
        {
            return new FieldResult(field, FieldOutcome.Drift, a.Value is null ? "期待は非所属だが実際は所属" : "期待は所属だが実際は非所属");
        }
        // Member IDs are compared as sets with the default string comparer, so member order and
        // duplicates do not count, but case does.
        if (a.Value.BridgeId != b.Value.BridgeId
            || !new HashSet<string>(a.Value.MemberNicIds).SetEquals(b.Value.MemberNicIds))
        {
            return new FieldResult(field, FieldOutcome.Drift, "ブリッジIDまたはメンバー集合が異なる");
        }
        return new FieldResult(field, FieldOutcome.Match, "");
    }

    // IPアドレスは正規化してから比較する。解釈できない文字列はそのまま返す。
    public static string Normalize(string ip)
    {
        // TryParse followed by ToString gives one canonical text, so "2001:DB8:0:0::1" and
        // "2001:db8::1" compare equal. Strings that do not parse are kept as they are and compared
        // literally.
        return IPAddress.TryParse(ip, out var parsed) ? parsed.ToString() : ip;
    }

    private static string AddressKey(AddressSetting a)
    {
        return $"{Normalize(a.Address)}/{a.PrefixLength};skip={a.SkipAsSource}";
    }

    private static string RouteKey(RouteSetting r)
    {
        // Every route attribute is in the key, so a change to any one of them, such as the metric
        // or a lifetime, shows up as one missing route and one extra route.
        return $"{Normalize(r.Destination)}/{r.PrefixLength}->{Normalize(r.NextHop)};m={r.Metric};{r.Store};{r.Publish};v={r.ValidLifetimeSeconds};p={r.PreferredLifetimeSeconds}";
    }
}
