/*
 * Defines immutable records for a network interface's per-family settings: IPv4 and IPv6
 * addresses, routes and metrics, DNS assignment and servers, and family records that pair IP
 * settings with DNS settings. SnapshotIp4 carries the same five fields as Ip4Settings, each
 * wrapped in Item<T>. Every property is required and init-only, so each object initializer must
 * set all of them.
 */
using System.Collections.Generic;
using Privevio.NicState.Utilities;

namespace Privevio.NicState.Contracts;

public sealed record Ip4Settings
{
    public required bool Dhcp { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two settings with identical address
    /// contents are unequal unless they share the same list instance.
    /// </summary>
    public required List<AddressSetting> ManualAddresses { get; init; }

    public required List<RouteSetting> ManualRoutes { get; init; }

    public required bool AutomaticMetric { get; init; }

    public required uint InterfaceMetric { get; init; }
}

public sealed record Ip6Settings
{
    public required bool Dhcp { get; init; }

    public required List<AddressSetting> ManualAddresses { get; init; }

    public required List<RouteSetting> ManualRoutes { get; init; }

    public required bool AutomaticMetric { get; init; }

    public required uint InterfaceMetric { get; init; }

    /// <summary>
    /// This is a free-form string, and nothing here checks its value.
    /// </summary>
    public required string RouterDiscovery { get; init; }

    public required bool Advertising { get; init; }

    public required bool ManagedAddress { get; init; }

    public required bool OtherStateful { get; init; }

    public required bool Forwarding { get; init; }
}

public sealed record DnsSettings
{
    public required string Assignment { get; init; }

    public required List<string> Servers { get; init; }
}

public sealed record Family4Settings
{
    public required Ip4Settings Ip { get; init; }

    public required DnsSettings Dns { get; init; }
}

public sealed record Family6Settings
{
    public required Ip6Settings Ip { get; init; }

    public required DnsSettings Dns { get; init; }
}

public sealed record SnapshotIp4
{
    public required Item<bool> Dhcp { get; init; }

    public required Item<List<AddressSetting>> ManualAddresses { get; init; }

    public required Item<List<RouteSetting>> ManualRoutes { get; init; }

    public required Item<bool> AutomaticMetric { get; init; }

    public required Item<uint> InterfaceMetric { get; init; }
}
