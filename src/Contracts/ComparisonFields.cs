/*
 * Defines the ordinal string keys that name each compared NIC setting: flat keys for admin status,
 * bindings and bridge, then slash-separated paths for IPv4 and IPv6 settings. All gathers every
 * key into one list, and IsValid checks membership with case-sensitive ordinal comparison,
 * returning false for null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privevio.NicState.Contracts;

/// <summary>
/// §7.4.3 差分の正規化キー。値は docs/spec.md §7.4.3（論理名＝正規化キー）と一致。
/// ここでは代表先頭 NIC 向けキーのみ定義し、NIC 総数可変の
/// NIC 別キー（<c>nic[資産ID]/...</c>）は本クラスでは表現しない。
/// </summary>
public static class ComparisonFields
{
    /// <summary>
    /// This key and the two keys after it have no address-family prefix.
    /// </summary>
    public const string AdminStatus = "adminStatus";

    // バインディング
    public const string Bindings = "bindings";

    // ネットワークブリッジ
    public const string Bridge = "bridge";

    // IPv4
    public const string Ipv4Dhcp = "ipv4/ip/dhcp";
    /// <summary>
    /// Family keys read "family/area/setting", so this one is the manualAddresses setting in the ip
    /// area of ipv4.
    /// </summary>
    public const string Ipv4ManualAddresses = "ipv4/ip/manualAddresses";
    public const string Ipv4ManualRoutes = "ipv4/ip/manualRoutes";
    public const string Ipv4AutomaticMetric = "ipv4/ip/automaticMetric";
    public const string Ipv4InterfaceMetric = "ipv4/ip/interfaceMetric";
    /// <summary>
    /// DNS settings sit under the dns area, not the ip area.
    /// </summary>
    public const string Ipv4DnsAssignment = "ipv4/dns/assignment";
    public const string Ipv4DnsServers = "ipv4/dns/servers";

    // IPv6
    public const string Ipv6Dhcp = "ipv6/ip/dhcp";
    public const string Ipv6ManualAddresses = "ipv6/ip/manualAddresses";
    public const string Ipv6ManualRoutes = "ipv6/ip/manualRoutes";
    public const string Ipv6AutomaticMetric = "ipv6/ip/automaticMetric";
    public const string Ipv6InterfaceMetric = "ipv6/ip/interfaceMetric";
    /// <summary>
    /// This key and the four keys after it exist only for IPv6 and have no ipv4 counterpart.
    /// </summary>
    public const string Ipv6RouterDiscovery = "ipv6/ip/routerDiscovery";
    public const string Ipv6Advertising = "ipv6/ip/advertising";
    public const string Ipv6ManagedAddress = "ipv6/ip/managedAddress";
    public const string Ipv6OtherStateful = "ipv6/ip/otherStateful";
    public const string Ipv6Forwarding = "ipv6/ip/forwarding";
    public const string Ipv6DnsAssignment = "ipv6/dns/assignment";
    /// <summary>
    /// A new key must also be added to All below, or IsValid rejects it.
    /// </summary>
    public const string Ipv6DnsServers = "ipv6/dns/servers";

    /// <summary>指定値がこの列挙に含まれるか。</summary>
    public static bool IsValid(string v) => v is not null && All.Contains(v, StringComparer.Ordinal);

    /// <summary>この列挙の全値（§7.4.3 差分の正規化キー 22 件）。</summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        AdminStatus,
        Bindings, Bridge,
        Ipv4Dhcp, Ipv4ManualAddresses, Ipv4ManualRoutes, Ipv4AutomaticMetric, Ipv4InterfaceMetric, Ipv4DnsAssignment, Ipv4DnsServers,
        Ipv6Dhcp, Ipv6ManualAddresses, Ipv6ManualRoutes, Ipv6AutomaticMetric, Ipv6InterfaceMetric, Ipv6RouterDiscovery,
        Ipv6Advertising, Ipv6ManagedAddress, Ipv6OtherStateful, Ipv6Forwarding, Ipv6DnsAssignment, Ipv6DnsServers,
    };
}
