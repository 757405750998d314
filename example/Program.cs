// 例: スタンドインのNIC1枚を一時的に固定IPv4・固定DNSへ変え、元へ戻して作業記録を整理する。
using Privevio.NicState.Comparison;
using Privevio.NicState.Contracts;
using Privevio.NicState.Coordination;
using Privevio.NicState.Storage;
using Privevio.NicState.Stubs;

// A new temporary folder per run keeps this example's records apart from earlier runs; the folder
// is listed at the end and is not deleted.
var baseDir = Directory.CreateTempSubdirectory("nicstate-example-").FullName;
var store = new FileRecordStore(new StorageLayout(baseDir));
var host = new SimulatedNicHost(Guid.NewGuid().ToString());
var nicId = Guid.NewGuid().ToString();
// The adapter starts with DHCP and automatic DNS on both families, and the restore step must bring
// that state back.
host.AddAdapter(nicId, "イーサネット");
// The simulated host is passed in four positions because it implements several of the roles the
// coordinator takes.
var coordinator = new OperationCoordinator(store, host, host, new StateComparer(), new LocalRegistrationLock(), new SystemClock(),
    new GuidIdSource(), host, ToolIds.HikariDenwaNicManager, "1.0.0", host);

// Only these four IPv4 fields are listed for this NIC, and they are the items that BuildExpected
// changes.
string[] scope = [ComparisonFields.Ipv4Dhcp, ComparisonFields.Ipv4ManualAddresses, ComparisonFields.Ipv4DnsAssignment, ComparisonFields.Ipv4DnsServers];
// BuildExpected copies the captured snapshot with with-expressions, so everything outside DHCP,
// manual addresses and DNS keeps its captured value; Restore marks the change as temporary.
var handle = await coordinator.PrepareAsync(new OperationRequest
{
    NicIds = [nicId],
    FinalIntent = FinalIntents.Restore,
    ComparisonScope = new Dictionary<string, IReadOnlyList<string>> { [nicId] = scope },
    BuildExpected = s => s with
    {
        Ipv4 = s.Ipv4 with
        {
            Ip = s.Ipv4.Ip with
            {
                Dhcp = Item<bool>.Known(false),
                ManualAddresses = Item<List<AddressSetting>>.Known([new AddressSetting { Address = "192.0.2.10", PrefixLength = 24, SkipAsSource = false }]),
            },
            Dns = new SnapshotDns { Assignment = Item<string>.Known(DnsAssignments.Static), Servers = Item<List<string>>.Known(["192.0.2.53"]) },
        },
    },
}, CancellationToken.None);

// Each call takes the handle from the previous report, because that handle carries the operation's
// latest state; an earlier handle is refused.
var applied = await coordinator.ApplyAsync(handle, CancellationToken.None);
Print("適用後", applied);
var restored = await coordinator.RestoreAsync(applied.Handle, CancellationToken.None);
Print("復元後", restored);
// Completing removes the operation's working records, and the listing below shows what stays, such
// as the restore point.
coordinator.Complete(restored.Handle);
Console.WriteLine("残った記録:");
foreach (var file in Directory.EnumerateFiles(baseDir, "*", SearchOption.AllDirectories).Order())
    Console.WriteLine("  " + Path.GetRelativePath(baseDir, file));

void Print(string title, StepReport report)
{
    // The live state is read from the host, not from the report; the Value! calls rely on these
    // items staying Known.
    var ip = host.Snapshot(nicId).Ipv4;
    Console.WriteLine($"{title}: 状態 {report.Handle.Operation.State} ({report.Message})");
    Console.WriteLine($"  IPv4 DHCP {ip.Ip.Dhcp.Value} / アドレス [{string.Join(", ", ip.Ip.ManualAddresses.Value!.Select(a => $"{a.Address}/{a.PrefixLength}"))}]"
        + $" / DNS {ip.Dns.Assignment.Value} [{string.Join(", ", ip.Dns.Servers.Value!)}]");
}
