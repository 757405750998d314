/*
 * Tests file record storage addressed by StorageLayout refs, plus the restore file namer, customer
 * profile keys and the registration lock. Each test gets its own Rig and therefore its own temp
 * directory. The tests cover the difference between create-only writes, unconditional and
 * compare-and-replace writes, and listing and deleting. They also cover refusal of overwrites,
 * stale expected content and non-object JSON; side files hidden from listings; ref, link and ID
 * checks; name retries driven by ScriptedClock; and profile key case rules.
 */
using System.Text;
using Privevio.NicState.Contracts;
using Privevio.NicState.Coordination;
using Privevio.NicState.Json;
using Privevio.NicState.Storage;
using Privevio.NicState.Validation;

namespace Privevio.NicState.Tests;

public class StorageTests
{
    /// <summary>
    /// xUnit builds a new test class instance per test, so each test has a fresh directory and
    /// store.
    /// </summary>
    private readonly Rig _rig = new();
    private StorageLayout Layout => _rig.Store.Layout;
    private static byte[] Json(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public void Store_writes_replaces_lists_reads_and_deletes_through_layout_refs()
    {
        var store = _rig.Store;
        var first = Layout.OperationRef(_rig.PcId, Guid.NewGuid().ToString());
        var second = Layout.OperationRef(_rig.PcId, Guid.NewGuid().ToString());
        store.WriteNew(first, Json("{\"v\":1}"));
        store.WriteNew(second, Json("{\"v\":1}"));
        store.Replace(first, Json("{\"v\":2}"));
        // Swaps content only because the stored bytes equal the expected {"v":2}, giving {"v":3}.
        store.ReplaceIfUnchanged(first, Json("{\"v\":2}"), Json("{\"v\":3}"));

        Assert.Equal("{\"v\":3}", Encoding.UTF8.GetString(store.Read(first)));
        // List returns refs in ordinal order, so the expected pair is sorted the same way.
        Assert.Equal(new[] { first, second }.Order(StringComparer.Ordinal), store.List(Layout.OperationsDirRef(_rig.PcId)));
        Assert.True(store.Delete(first));
        Assert.False(store.Exists(first));
        // Deleting a missing record returns false instead of throwing.
        Assert.False(store.Delete(first));
    }

    [Fact]
    public void Store_refuses_overwrites_changed_content_and_lists_no_backups()
    {
        var store = _rig.Store;
        var relativeRef = Layout.IncidentRef(_rig.PcId, Guid.NewGuid().ToString());
        store.WriteNew(relativeRef, Json("{\"v\":1}"));

        Assert.Throws<RecordExistsException>(() => store.WriteNew(relativeRef, Json("{\"v\":2}")));
        // The expected {"v":0} differs from the stored {"v":1}, so the replace is refused.
        Assert.Throws<StorageException>(() => store.ReplaceIfUnchanged(relativeRef, Json("{\"v\":0}"), Json("{\"v\":2}")));
        // A JSON array is refused as content, so records must be objects.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => store.WriteNew(Layout.IncidentRef(_rig.PcId, Guid.NewGuid().ToString()), Json("[1]")));
        // The failed calls left the original bytes in place.
        Assert.Equal("{\"v\":1}", Encoding.UTF8.GetString(store.Read(relativeRef)));

        var path = Layout.ResolveInside(relativeRef);
        // Files named like a backup or a temporary write sit beside the record but must not appear
        // in List.
        File.WriteAllText(path + ".prev", "{}");
        File.WriteAllText(path + ".0123.tmp", "{}");
        Assert.Equal([relativeRef], store.List(Layout.IncidentsDirRef(_rig.PcId)));
    }

    [Fact]
    public void Layout_refuses_unsafe_refs_links_and_bad_ids()
    {
        // Refused in turn: a parent segment, a backslash, a colon, a reserved device name, a
        // non-.json extension, an absolute path and an empty segment.
        foreach (var bad in new[] { "a/../b.json", "a\\b.json", "a/b.json:s", "a/NUL.json", "a/b.txt", "/abs.json", "a//b.json" })
            Assert.Throws<StorageException>(() => Layout.ResolveInside(bad));
        // Non-ASCII segments are allowed.
        Assert.True(RelativeRef.IsSafe("復元用/a/b.json", out _));

        // A directory link inside the base pointing elsewhere must not be written through.
        Directory.CreateSymbolicLink(Path.Combine(_rig.Dir, "link"), Path.GetTempPath());
        Assert.Throws<StorageException>(() => _rig.Store.WriteNew("link/x.json", Json("{}")));

        // IDs must be lowercase, keep keys cannot hold a slash or a trailing newline, and the base
        // must be absolute.
        Assert.Throws<ArgumentException>(() => Layout.OperationRef(_rig.PcId.ToUpperInvariant(), Guid.NewGuid().ToString()));
        Assert.Throws<ArgumentException>(() => Layout.KeepRef(_rig.PcId, _rig.NicId, "a/b"));
        Assert.Throws<ArgumentException>(() => Layout.KeepRef(_rig.PcId, _rig.NicId, "office\n"));
        Assert.Throws<ArgumentException>(() => new StorageLayout("relative/base"));
    }

    [Fact]
    public void Restore_files_get_a_new_name_when_the_first_collides()
    {
        // 09:00 at +09:00 is 00:00 UTC, which is why the expected name shows T000000.0000000Z. The
        // clock yields at, at, then at plus one tick.
        var at = new DateTimeOffset(2026, 12, 13, 9, 0, 0, TimeSpan.FromHours(9));
        var namer = new RestoreFileNamer(_rig.Store, new ScriptedClock(at, at, at.AddTicks(1)));

        var (firstRef, _) = namer.Publish(_rig.PcId, ToolIds.HikariDenwaProbe, _ => Json("{}"));
        // The first read of at collides with the first file, so the namer reads again and uses at
        // plus one tick, which it returns as the time.
        var (secondRef, secondAt) = namer.Publish(_rig.PcId, ToolIds.HikariDenwaProbe, _ => Json("{}"));

        Assert.Equal($"復元用/{_rig.PcId}/HikariDenwaProbe_20261213T000000.0000000Z.json", firstRef);
        Assert.Equal(at.AddTicks(1), secondAt);
        Assert.NotEqual(firstRef, secondRef);
    }

    [Fact]
    public void Restore_file_naming_gives_up_when_the_clock_never_moves()
    {
        var at = DateTimeOffset.UtcNow;
        // The clock never advances, so after the first file every later name collides.
        var namer = new RestoreFileNamer(_rig.Store, new ScriptedClock(at)) { MaxAttempts = 3 };
        namer.Publish(_rig.PcId, ToolIds.HikariDenwaProbe, _ => Json("{}"));

        var error = Assert.Throws<StorageException>(() => namer.Publish(_rig.PcId, ToolIds.HikariDenwaProbe, _ => Json("{}")));
        // Running out of attempts surfaces as StorageException, not as the collision's
        // RecordExistsException.
        Assert.IsNotType<RecordExistsException>(error);
    }

    [Fact]
    public void Customer_profile_is_filed_under_its_hashed_key_and_reads_back()
    {
        var nic = Rig.Fresh();
        var profile = new CustomerProfile
        {
            SchemaVersion = ContractVersion.Current, ProfileId = "c-261213-000001", Revision = 0, CustomerId = "Cust-01", CustomerDisplayName = "顧客",
            SiteId = "Site-A", SiteDisplayName = "本社", Purpose = "OfficeLAN", NicRole = "PrimaryLAN", CreatedAt = "2026-12-13T00:00:00Z", UpdatedAt = "2026-12-13T00:00:00Z",
            Ipv4 = new Family4Settings
            {
                Ip = new Ip4Settings { Dhcp = false, ManualAddresses = [Rig.Address("192.0.2.10")], ManualRoutes = [Rig.Route("198.51.100.0")], AutomaticMetric = true, InterfaceMetric = 0 },
                Dns = new DnsSettings { Assignment = DnsAssignments.Static, Servers = ["192.0.2.53"] },
            },
            Ipv6 = new Family6Settings
            {
                Ip = new Ip6Settings
                {
                    Dhcp = true, ManualAddresses = [], ManualRoutes = [], AutomaticMetric = true, InterfaceMetric = 0, RouterDiscovery = RouterDiscoveryModes.Enabled,
                    Advertising = false, ManagedAddress = false, OtherStateful = false, Forwarding = false,
                },
                Dns = new DnsSettings { Assignment = DnsAssignments.Auto, Servers = [] },
            },
            AdminStatus = AdminStatuses.Enabled, Bindings = [new BindingSetting { ComponentId = "ms_tcpip", Enabled = true }],
        };
        var bytes = StrictJson.SerializeToBytes(profile);
        _rig.Store.WriteNew(Layout.ProfileRef(profile), bytes);

        // Reading with CustomerId and SiteId in other letter case finds the same file, so those
        // parts are case-folded in the key.
        var back = StrictJson.Parse<CustomerProfile>(_rig.Store.Read(Layout.ProfileRef(profile with { CustomerId = "CUST-01", SiteId = "site-a" })));
        Assert.Equal(bytes, StrictJson.SerializeToBytes(back));
        // Moving a comma between customer and site changes the name, so fields cannot blur
        // together.
        Assert.NotEqual(CustomerKey.FileName("a,b", "c", "OfficeLAN", "PrimaryLAN"), CustomerKey.FileName("a", "b,c", "OfficeLAN", "PrimaryLAN"));
        // Purpose differing only in case gives a different ref, so purpose is not case-folded.
        Assert.NotEqual(Layout.ProfileRef(profile), Layout.ProfileRef(profile with { Purpose = "officelan" }));
    }

    [Fact]
    public void Registration_lock_holds_one_pc_across_threads_until_disposed()
    {
        var registrationLock = new LocalRegistrationLock();
        var pcId = Guid.NewGuid().ToString();
        var held = registrationLock.Enter(pcId, TimeSpan.FromSeconds(1));

        // Task.Run makes the competing Enter come from another thread; it times out after 100 ms
        // while the first hold is live.
        Assert.Throws<TimeoutException>(() => Task.Run(() => registrationLock.Enter(pcId, TimeSpan.FromMilliseconds(100))).GetAwaiter().GetResult());
        // A different PC is not blocked by the held one.
        registrationLock.Enter(Guid.NewGuid().ToString(), TimeSpan.FromMilliseconds(100)).Dispose();
        held.Dispose();
        // After disposing, the same PC can be entered again.
        Task.Run(() => registrationLock.Enter(pcId, TimeSpan.FromSeconds(1))).GetAwaiter().GetResult().Dispose();
    }
}
