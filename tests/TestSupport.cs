/*
 * Shared fixture for the storage and coordination tests. Rig makes a unique temp directory, a
 * SimulatedNicHost for a new PC with one adapter, and a FileRecordStore rooted there. Coordinator
 * wires these into an OperationCoordinator with the host filling several roles. Static helpers
 * build expected snapshots, addresses and routes. ScriptedClock replays fixed times for code that
 * reads a clock repeatedly.
 */
using Privevio.NicState.Comparison;
using Privevio.NicState.Contracts;
using Privevio.NicState.Coordination;
using Privevio.NicState.Storage;
using Privevio.NicState.Stubs;

namespace Privevio.NicState.Tests;

/// <summary>一時フォルダの記録先と、NIC1枚のスタンドインと、それらで組んだ調整役。</summary>
internal sealed class Rig
{
    /// <summary>
    /// Each Rig gets a new uniquely named directory; nothing here deletes it.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("nicstate-test-").FullName;
    public string PcId { get; } = Guid.NewGuid().ToString();
    public string NicId { get; } = Guid.NewGuid().ToString();
    public SimulatedNicHost Host { get; }
    public FileRecordStore Store { get; }

    /// <summary>
    /// The default comparison fields are exactly the IPv4 values StaticIpv4 changes.
    /// </summary>
    public static readonly string[] Scope = [ComparisonFields.Ipv4Dhcp, ComparisonFields.Ipv4ManualAddresses, ComparisonFields.Ipv4DnsAssignment, ComparisonFields.Ipv4DnsServers];

    public Rig()
    {
        // The host uses Rig's PcId, so records and host report the same PC.
        Host = new SimulatedNicHost(PcId);
        Host.AddAdapter(NicId, "テスト用NIC");
        Store = new FileRecordStore(new StorageLayout(Dir));
    }

    /// <summary>
    /// The host acts as executor unless one is passed, and as verifier only when withVerifier is
    /// true. Each call makes a new lock, so separate coordinators never contend. The 10 ms interval
    /// keeps waits between verifications short.
    /// </summary>
    public OperationCoordinator Coordinator(bool withVerifier = true, IMutationExecutor? executor = null) => new(Store, Host, executor ?? Host, new StateComparer(), new LocalRegistrationLock(),
        new SystemClock(), new GuidIdSource(), Host, ToolIds.HikariDenwaNicManager, "1.0.0", withVerifier ? Host : null)
    { VerifyInterval = TimeSpan.FromMilliseconds(10) };

    /// <summary>
    /// Defaults to StaticIpv4 as the expected state and Scope as the fields compared for the single
    /// NIC.
    /// </summary>
    public OperationRequest Request(string intent, string? key = null, Func<NicSnapshot, NicSnapshot>? build = null, string[]? scope = null) => new()
    {
        NicIds = [NicId], FinalIntent = intent, KeepPurposeKey = key, BuildExpected = build ?? StaticIpv4,
        ComparisonScope = new Dictionary<string, IReadOnlyList<string>> { [NicId] = scope ?? Scope },
    };

    /// <summary>IPv4 を固定アドレス・固定DNSにした期待状態。</summary>
    public static NicSnapshot StaticIpv4(NicSnapshot s) => s with
    {
        Ipv4 = s.Ipv4 with
        {
            Ip = s.Ipv4.Ip with { Dhcp = Item<bool>.Known(false), ManualAddresses = Item<List<AddressSetting>>.Known([Address("192.0.2.10")]) },
            Dns = new SnapshotDns { Assignment = Item<string>.Known(DnsAssignments.Static), Servers = Item<List<string>>.Known(["192.0.2.53"]) },
        },
    };

    /// <summary>どの手順も変えないブリッジ所属を期待に含めるので、適用後の照合は必ず合わない。</summary>
    public static NicSnapshot Bridged(NicSnapshot s) => StaticIpv4(s) with
    {
        Bridge = Item<BridgeMembership>.Known(new BridgeMembership { BridgeId = "br0", MemberNicIds = [s.NicId] }),
    };

    public static NicSnapshot WithIp4(NicSnapshot s, Func<SnapshotIp4, SnapshotIp4> change) => s with { Ipv4 = s.Ipv4 with { Ip = change(s.Ipv4.Ip) } };

    /// <summary>
    /// Adds Bridge to the compared fields; used with Bridged to force a mismatch.
    /// </summary>
    public static string[] BridgeScope => [.. Scope, ComparisonFields.Bridge];

    public static AddressSetting Address(string address, int prefix = 24) => new() { Address = address, PrefixLength = prefix, SkipAsSource = false };

    /// <summary>
    /// The infinite valid and 3600-second preferred lifetimes give the serialized forms
    /// StrictJsonTests checks.
    /// </summary>
    public static RouteSetting Route(string destination, uint metric = 10) => new()
    {
        Destination = destination, PrefixLength = 24, NextHop = "192.0.2.1", Metric = metric, Store = RouteStores.Persistent,
        Publish = RoutePublishModes.No, ValidLifetimeSeconds = Lifetime.Infinite, PreferredLifetimeSeconds = Lifetime.FromSeconds(3600),
    };

    /// <summary>挿したばかりのNICの状態。</summary>
    public static NicSnapshot Fresh(string? nicId = null)
        => new SimulatedNicHost(Guid.NewGuid().ToString()).AddAdapter(nicId ?? "6f1c2a4e-0000-4000-8000-000000000001", "イーサネット");
}

/// <summary>決めた時刻を順に返し、尽きたら最後の時刻のままの時計。</summary>
internal sealed class ScriptedClock(params DateTimeOffset[] times) : IClock
{
    private int _next;
    /// <summary>
    /// _next counts reads and Math.Min clamps the index: for times (a, b) the reads return a, b, b,
    /// b and so on.
    /// </summary>
    public DateTimeOffset UtcNow => times[Math.Min(_next++, times.Length - 1)];
}
