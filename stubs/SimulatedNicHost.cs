/*
 * Holds each NIC's state as an immutable NicSnapshot in a dictionary keyed ordinally by NIC ID.
 * CaptureAsync returns copies stamped with the capture time and lists unknown IDs separately.
 * ExecuteAsync folds the plan's steps one by one into the stored snapshot, so a failing step
 * returns Completed false with its kind and message while the earlier steps stay applied. Replace
 * lets tests change the state behind the coordinator's back.
 */
using Privevio.NicState.Contracts;
using Privevio.NicState.Coordination;
using Privevio.NicState.Utilities;

namespace Privevio.NicState.Stubs;

/// <summary>
/// スタンドイン: NIC(装置)と、その設定を持つOS(ホスト)の代わり。実機の設定は読まず・変えず、
/// NICごとの NicSnapshot をメモリに持ち、変更計画の手順をそこへ当てる。
/// 保存済みの記録やハンドルが古い状態を持つため、記録とリストは常に作り直し、既存のものは変えない。
/// </summary>
public sealed class SimulatedNicHost(string pcId)
    : INicStateReader, IMutationExecutor, ILocalIdentityProvider, IOperationTerminationVerifier, IOperationProcessRegistration
{
    private readonly Dictionary<string, NicSnapshot> _nics = new(StringComparer.Ordinal);

    public string PcId { get; } = pcId;

    /// <summary>登録された操作(操作ID→対象NIC)。</summary>
    public Dictionary<string, IReadOnlyList<string>> RegisteredOperations { get; } = new();

    public NicSnapshot Snapshot(string nicId) => _nics[nicId];

    /// <summary>挿したばかりのNIC: 全項目取得済み、両系統DHCP、手動アドレス・経路なし、DNSとメトリックは自動、ブリッジ非所属。</summary>
    public NicSnapshot AddAdapter(string nicId, string displayName)
    {
        ObservedValues None() => new() { Addresses = [], Routes = [], DnsServers = [] };
        SnapshotDns AutoDns() => new() { Assignment = Item<string>.Known(DnsAssignments.Auto), Servers = Item<List<string>>.Known([]) };
        return _nics[nicId] = new NicSnapshot
        {
            NicId = nicId, DisplayName = displayName, CapturedAt = UtcStamp.Format(DateTimeOffset.UtcNow),
            AdminStatus = Item<string>.Known(AdminStatuses.Enabled),
            Bindings = Item<List<BindingSetting>>.Known([]),
            Bridge = Item<BridgeMembership>.Known(null!),
            Ipv4 = new SnapshotFamily4
            {
                Ip = new SnapshotIp4
                {
                    Dhcp = Item<bool>.Known(true), ManualAddresses = Item<List<AddressSetting>>.Known([]), ManualRoutes = Item<List<RouteSetting>>.Known([]),
                    AutomaticMetric = Item<bool>.Known(true), InterfaceMetric = Item<uint>.Known(25),
                },
                Dns = AutoDns(), Observed = Item<ObservedValues>.Known(None()),
            },
            Ipv6 = new SnapshotFamily6
            {
                Ip = new SnapshotIp6
                {
                    Dhcp = Item<bool>.Known(true), ManualAddresses = Item<List<AddressSetting>>.Known([]), ManualRoutes = Item<List<RouteSetting>>.Known([]),
                    AutomaticMetric = Item<bool>.Known(true), InterfaceMetric = Item<uint>.Known(25),
                    RouterDiscovery = Item<string>.Known(RouterDiscoveryModes.Enabled), Advertising = Item<bool>.Known(false),
                    ManagedAddress = Item<bool>.Known(false), OtherStateful = Item<bool>.Known(false), Forwarding = Item<bool>.Known(false),
                },
                Dns = AutoDns(), Observed = Item<ObservedValues>.Known(None()),
            },
        };
    }

    /// <summary>NICの状態を差し替える(ライブラリの外で行われた変更を演じる)。</summary>
    public void Replace(NicSnapshot snapshot) => _nics[snapshot.NicId] = snapshot;

    public Task<CaptureResult> CaptureAsync(IReadOnlyList<string> nicIds, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        return Task.FromResult(new CaptureResult
        {
            Snapshots = nicIds.Where(_nics.ContainsKey).Select(id => _nics[id] with { CapturedAt = UtcStamp.Format(now) }).ToList(),
            MissingNicIds = nicIds.Where(id => !_nics.ContainsKey(id)).ToList(),
            CapturedAt = now,
        });
    }

    public Task<MutationOutcome> ExecuteAsync(MutationPlan plan, CancellationToken userCancel, TimeSpan terminationGrace)
    {
        foreach (var step in plan.Steps)
        {
            try
            {
                _nics[plan.NicId] = Apply(_nics.TryGetValue(plan.NicId, out var nic) ? nic : throw new InvalidOperationException("NIC " + plan.NicId + " がありません"), step);
            }
            catch (Exception e)
            {
                return Task.FromResult(new MutationOutcome { Started = true, Completed = false, TerminationConfirmed = true, Message = step.Kind + ": " + e.Message });
            }
        }
        return Task.FromResult(new MutationOutcome { Started = true, Completed = true, TerminationConfirmed = true });
    }

    // 変更処理はこのスタンドインの中で戻る前に終わっている。
    public Task<bool> ConfirmTerminationAsync(string operationId, IReadOnlyList<string> targetNicIds, CancellationToken cancellationToken) => Task.FromResult(true);

    public void RegisterOperation(string operationId, IReadOnlyList<string> targetNicIds) => RegisteredOperations[operationId] = targetNicIds;

    private static NicSnapshot Apply(NicSnapshot s, MutationStep step) => step.Kind switch
    {
        MutationKinds.SetAdminStatus => s with { AdminStatus = Item<string>.Known(step.AdminStatus!) },
        MutationKinds.SetBinding => s with
        {
            Bindings = Item<List<BindingSetting>>.Known([
                .. s.Bindings.Value!.Where(b => !string.Equals(b.ComponentId, step.ComponentId, StringComparison.OrdinalIgnoreCase)),
                new BindingSetting { ComponentId = step.ComponentId!, Enabled = step.Enabled!.Value }]),
        },
        MutationKinds.SetDhcp => WithIp(s, step, ip => ip with { Dhcp = Item<bool>.Known(step.Enabled!.Value) }),
        MutationKinds.AddAddress => WithIp(s, step, ip => ip with { Addresses = Item<List<AddressSetting>>.Known([.. ip.Addresses.Value!, step.Address!]) }),
        MutationKinds.RemoveAddress => WithIp(s, step, ip => ip with { Addresses = Item<List<AddressSetting>>.Known([.. ip.Addresses.Value!.Where(a => a != step.Address)]) }),
        MutationKinds.AddRoute => WithIp(s, step, ip => ip with { Routes = Item<List<RouteSetting>>.Known([.. ip.Routes.Value!, step.Route!]) }),
        MutationKinds.RemoveRoute => WithIp(s, step, ip => ip with { Routes = Item<List<RouteSetting>>.Known([.. ip.Routes.Value!.Where(r => r != step.Route)]) }),
        MutationKinds.SetMetric => WithIp(s, step, ip => ip with
        {
            AutomaticMetric = Item<bool>.Known(step.AutomaticMetric!.Value),
            InterfaceMetric = step.InterfaceMetric is uint metric ? Item<uint>.Known(metric) : ip.InterfaceMetric,
        }),
        // 自動取得へ戻すと固定のサーバー一覧は消える。
        MutationKinds.SetDnsAuto => WithDns(s, step, new SnapshotDns
        {
            Assignment = Item<string>.Known(DnsAssignments.Auto), Servers = Item<List<string>>.Known([]),
        }),
        MutationKinds.SetDnsStatic => WithDns(s, step, new SnapshotDns
        {
            Assignment = Item<string>.Known(DnsAssignments.Static), Servers = Item<List<string>>.Known([.. step.Servers!]),
        }),
        MutationKinds.SetRouterDiscovery => WithIp6(s, ip => ip with { RouterDiscovery = Item<string>.Known(step.RouterDiscovery!) }),
        MutationKinds.SetAdvertising => WithIp6(s, ip => ip with { Advertising = Item<bool>.Known(step.Enabled!.Value) }),
        MutationKinds.SetManagedFlags => WithIp6(s, ip => ip with
        {
            ManagedAddress = Item<bool>.Known(step.ManagedAddress!.Value), OtherStateful = Item<bool>.Known(step.OtherStateful!.Value),
        }),
        MutationKinds.SetForwarding => WithIp6(s, ip => ip with { Forwarding = Item<bool>.Known(step.Enabled!.Value) }),
        _ => throw new InvalidOperationException("未対応の変更種類です"),
    };

    /// <summary>IPv4 と IPv6 に共通する IP 項目。</summary>
    private sealed record IpItems(Item<bool> Dhcp, Item<List<AddressSetting>> Addresses, Item<List<RouteSetting>> Routes, Item<bool> AutomaticMetric, Item<uint> InterfaceMetric);

    private static NicSnapshot WithIp(NicSnapshot s, MutationStep step, Func<IpItems, IpItems> change)
    {
        if (step.Family == 4)
        {
            var ip = s.Ipv4.Ip;
            var c = change(new(ip.Dhcp, ip.ManualAddresses, ip.ManualRoutes, ip.AutomaticMetric, ip.InterfaceMetric));
            return s with { Ipv4 = s.Ipv4 with { Ip = ip with { Dhcp = c.Dhcp, ManualAddresses = c.Addresses, ManualRoutes = c.Routes, AutomaticMetric = c.AutomaticMetric, InterfaceMetric = c.InterfaceMetric } } };
        }
        if (step.Family != 6)
            throw new InvalidOperationException("アドレス系統 " + step.Family + " は扱えません");
        return WithIp6(s, ip =>
        {
            var c = change(new(ip.Dhcp, ip.ManualAddresses, ip.ManualRoutes, ip.AutomaticMetric, ip.InterfaceMetric));
            return ip with { Dhcp = c.Dhcp, ManualAddresses = c.Addresses, ManualRoutes = c.Routes, AutomaticMetric = c.AutomaticMetric, InterfaceMetric = c.InterfaceMetric };
        });
    }

    private static NicSnapshot WithIp6(NicSnapshot s, Func<SnapshotIp6, SnapshotIp6> change) => s with { Ipv6 = s.Ipv6 with { Ip = change(s.Ipv6.Ip) } };

    private static NicSnapshot WithDns(NicSnapshot s, MutationStep step, SnapshotDns dns) => step.Family switch
    {
        4 => s with { Ipv4 = s.Ipv4 with { Dns = dns } },
        6 => s with { Ipv6 = s.Ipv6 with { Dns = dns } },
        _ => throw new InvalidOperationException("アドレス系統 " + step.Family + " は扱えません"),
    };
}
