/*
 * Immutable records describe captured network adapter state. Each NicSnapshot holds an identifier,
 * display name, capture time, admin status, bindings, bridge membership, and separate IPv4 and
 * IPv6 families. Each family pairs configured IP and DNS settings with observed values. Most
 * settings are wrapped in Item<T>, and CaptureResult gathers the snapshots together with the
 * identifiers that were not found. Every property is required and init-only, so each must be set
 * in the object initializer and cannot change afterwards.
 */
using System.Diagnostics.CodeAnalysis;

namespace Privevio.NicState.Contracts;

public sealed record SnapshotIp6
{
    public required Item<bool> Dhcp { get; init; }

    public required Item<List<AddressSetting>> ManualAddresses { get; init; }

    public required Item<List<RouteSetting>> ManualRoutes { get; init; }

    public required Item<bool> AutomaticMetric { get; init; }

    public required Item<uint> InterfaceMetric { get; init; }

    public required Item<string> RouterDiscovery { get; init; }

    public required Item<bool> Advertising { get; init; }

    public required Item<bool> ManagedAddress { get; init; }

    public required Item<bool> OtherStateful { get; init; }

    public required Item<bool> Forwarding { get; init; }
}

public sealed record SnapshotDns
{
    public required Item<string> Assignment { get; init; }

    public required Item<List<string>> Servers { get; init; }
}

/// <summary>
/// Record equality compares these List members by reference, so two instances whose lists hold
/// equal contents in separate list objects are not equal.
/// </summary>
public sealed record ObservedValues
{
    public required List<AddressSetting> Addresses { get; init; }

    public required List<RouteSetting> Routes { get; init; }

    public required List<string> DnsServers { get; init; }
}

public sealed record SnapshotFamily4
{
    public required SnapshotIp4 Ip { get; init; }

    public required SnapshotDns Dns { get; init; }

    public required Item<ObservedValues> Observed { get; init; }
}

public sealed record SnapshotFamily6
{
    public required SnapshotIp6 Ip { get; init; }

    public required SnapshotDns Dns { get; init; }

    public required Item<ObservedValues> Observed { get; init; }
}

public sealed record NicSnapshot
{
    public required string NicId { get; init; }

    public required string DisplayName { get; init; }

    /// <summary>
    /// Held as text here, unlike the DateTimeOffset on CaptureResult.
    /// </summary>
    public required string CapturedAt { get; init; }

    public required Item<string> AdminStatus { get; init; }

    public required Item<List<BindingSetting>> Bindings { get; init; }

    public required Item<BridgeMembership> Bridge { get; init; }

    public required SnapshotFamily4 Ipv4 { get; init; }

    public required SnapshotFamily6 Ipv6 { get; init; }
}

/// <summary>
/// 状態取得の結果。見つからなかったNICは MissingNicIds に入る。
/// </summary>
public sealed record CaptureResult
{
    public required IReadOnlyList<NicSnapshot> Snapshots { get; init; }

    public required IReadOnlyList<string> MissingNicIds { get; init; }

    public required DateTimeOffset CapturedAt { get; init; }
}
