using System.Text.Json;
using Privevio.NicState.Contracts;

namespace Privevio.NicState.Validation;

/// <summary>
/// A null snapshot and any field name not listed here both count as not known, so a misspelt field
/// name silently reads as "not captured" rather than failing.
/// </summary>
public static class SnapshotFields
{
    // このツールが仕様へ含める項目ごとに、取得済み(Known)かを返す。
    public static bool IsKnown(NicSnapshot? s, string field) => field switch
    {
        "adminStatus" => s is not null && s.AdminStatus.IsKnown,
        "bindings" => s is not null && s.Bindings.IsKnown,
        "bridge" => s is not null && s.Bridge.IsKnown,
        "ipv4/ip/dhcp" => s is not null && s.Ipv4.Ip.Dhcp.IsKnown,
        "ipv4/ip/manualAddresses" => s is not null && s.Ipv4.Ip.ManualAddresses.IsKnown,
        "ipv4/ip/manualRoutes" => s is not null && s.Ipv4.Ip.ManualRoutes.IsKnown,
        "ipv4/ip/automaticMetric" => s is not null && s.Ipv4.Ip.AutomaticMetric.IsKnown,
        "ipv4/ip/interfaceMetric" => s is not null && s.Ipv4.Ip.InterfaceMetric.IsKnown,
        "ipv4/dns/assignment" => s is not null && s.Ipv4.Dns.Assignment.IsKnown,
        "ipv4/dns/servers" => s is not null && s.Ipv4.Dns.Servers.IsKnown,
        "ipv6/ip/dhcp" => s is not null && s.Ipv6.Ip.Dhcp.IsKnown,
        "ipv6/ip/manualAddresses" => s is not null && s.Ipv6.Ip.ManualAddresses.IsKnown,
        "ipv6/ip/manualRoutes" => s is not null && s.Ipv6.Ip.ManualRoutes.IsKnown,
        "ipv6/ip/automaticMetric" => s is not null && s.Ipv6.Ip.AutomaticMetric.IsKnown,
        "ipv6/ip/interfaceMetric" => s is not null && s.Ipv6.Ip.InterfaceMetric.IsKnown,
        "ipv6/ip/routerDiscovery" => s is not null && s.Ipv6.Ip.RouterDiscovery.IsKnown,
        "ipv6/ip/advertising" => s is not null && s.Ipv6.Ip.Advertising.IsKnown,
        "ipv6/ip/managedAddress" => s is not null && s.Ipv6.Ip.ManagedAddress.IsKnown,
        "ipv6/ip/otherStateful" => s is not null && s.Ipv6.Ip.OtherStateful.IsKnown,
        "ipv6/ip/forwarding" => s is not null && s.Ipv6.Ip.Forwarding.IsKnown,
        "ipv6/dns/assignment" => s is not null && s.Ipv6.Dns.Assignment.IsKnown,
        "ipv6/dns/servers" => s is not null && s.Ipv6.Dns.Servers.IsKnown,
        _ => false,
    };
}
