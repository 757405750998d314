/*
 * Tests strict JSON reading and writing, and record validation. StrictJsonTests builds one sample
 * restore record and serializes it once into Text. It checks that parsing BOM-prefixed bytes
 * reproduces identical bytes, that single textual edits of Text are rejected with JsonException,
 * and that Precheck bounds nesting depth and refuses trailing content. RecordValidatorTests uses
 * the same builder as a valid base. It derives broken restore, incident, current and operation
 * records and expects each error list to contain a given substring.
 */
using System.Text;
using System.Text.Json;
using Privevio.NicState.Contracts;
using Privevio.NicState.Json;
using Privevio.NicState.Validation;

namespace Privevio.NicState.Tests;

public class StrictJsonTests
{
    /// <summary>
    /// Fills every ID with a new GUID and uses fixed timestamps. With no snapshots passed it uses
    /// one Routed fresh snapshot, so the default record carries both lifetime forms and an unknown
    /// item. RecordValidatorTests calls this and relies on the result validating with no errors.
    /// </summary>
    internal static RestoreRecord Restore(params NicSnapshot[] snapshots) => new()
    {
        SchemaVersion = ContractVersion.Current, RecordId = Guid.NewGuid().ToString(), PcId = Guid.NewGuid().ToString(), OperationId = Guid.NewGuid().ToString(),
        Revision = 1, UpdatedAt = "2026-12-13T15:08:24.1234567Z", Kind = RecordKinds.Restore, ToolId = ToolIds.HikariDenwaProbe, ToolVersion = "1.0.0",
        CapturedAt = "2026-12-13T15:08:24.1234567Z", Snapshots = snapshots.Length == 0 ? [Routed(Rig.Fresh())] : [.. snapshots],
    };

    /// <summary>
    /// The routes come from Rig.Route, so both have an infinite valid lifetime and 3600 preferred;
    /// the second is changed to a finite valid lifetime of 0. Bindings becomes unknown with a
    /// reason, which the validator rows later treat as not measured.
    /// </summary>
    private static NicSnapshot Routed(NicSnapshot s) => s with
    {
        Ipv4 = s.Ipv4 with { Ip = s.Ipv4.Ip with { ManualRoutes = Item<List<RouteSetting>>.Known([Rig.Route("198.51.100.0"), Rig.Route("203.0.113.0") with { ValidLifetimeSeconds = Lifetime.FromSeconds(0) }]) } },
        Bindings = Item<List<BindingSetting>>.Unknown("取得できません"),
    };

    /// <summary>
    /// Built once per type, with its own GUIDs. The theory rows edit this exact text, so every part
    /// they replace must occur in it.
    /// </summary>
    private static readonly string Text = Encoding.UTF8.GetString(StrictJson.SerializeToBytes(Restore()));

    [Fact]
    public void Restore_record_reads_back_to_the_same_bytes()
    {
        var bytes = StrictJson.SerializeToBytes(Restore());

        // Prepends the UTF-8 byte order mark EF BB BF, so a leading BOM must be accepted; the
        // concrete RestoreRecord type comes back from the kind.
        var back = Assert.IsType<RestoreRecord>(StrictJson.ParseRecord([0xEF, 0xBB, 0xBF, .. bytes]));

        // Byte equality after re-serializing shows nothing is lost or reordered, including the
        // unknown reason and both route lifetimes.
        Assert.Equal(bytes, StrictJson.SerializeToBytes(back));
        // An infinite lifetime is written as the string "infinite" and a finite one as a bare
        // number.
        Assert.Contains("\"validLifetimeSeconds\":\"infinite\",\"preferredLifetimeSeconds\":3600", Text);
        // A known item with a null value keeps an explicit "value":null, and the next line
        // confirms it reads back as null rather than as unknown.
        Assert.Contains("\"bridge\":{\"status\":\"known\",\"value\":null}", Text);
        Assert.Null(back.Snapshots[0].Bridge.Value);
    }

    /// <summary>
    /// Text.Replace edits every occurrence, so the preferredLifetimeSeconds rows change both
    /// routes. The rows cover an unknown or duplicate property, a wrong kind, a null or missing
    /// field, a reason on a known item, unknown without a reason, a null value where the
    /// bridge-style null is not allowed, a capitalised status, a quoted number and a negative
    /// lifetime.
    /// </summary>
    [Theory]
    [InlineData("\"kind\":\"restore\"", "\"kind\":\"restore\",\"extra\":1")]
    [InlineData("\"kind\":\"restore\"", "\"kind\":\"restore\",\"kind\":\"restore\"")]
    [InlineData("\"kind\":\"restore\"", "\"kind\":\"other\"")]
    [InlineData("\"toolVersion\":\"1.0.0\"", "\"toolVersion\":null")]
    [InlineData("\"toolVersion\":\"1.0.0\",", "")]
    [InlineData("{\"status\":\"known\",\"value\":\"enabled\"}", "{\"status\":\"known\",\"value\":\"enabled\",\"reason\":\"x\"}")]
    [InlineData("{\"status\":\"known\",\"value\":\"enabled\"}", "{\"status\":\"unknown\"}")]
    [InlineData("{\"status\":\"known\",\"value\":\"enabled\"}", "{\"status\":\"known\",\"value\":null}")]
    [InlineData("{\"status\":\"known\",\"value\":\"enabled\"}", "{\"status\":\"Known\",\"value\":\"enabled\"}")]
    [InlineData("\"preferredLifetimeSeconds\":3600", "\"preferredLifetimeSeconds\":\"3600\"")]
    [InlineData("\"preferredLifetimeSeconds\":3600", "\"preferredLifetimeSeconds\":-1")]
    public void Records_breaking_the_contract_are_refused(string part, string replacement)
    {
        // Makes a row whose part is absent fail here, naming the missing text, instead of as an
        // unexplained successful parse.
        Assert.Contains(part, Text);
        Assert.ThrowsAny<JsonException>(() => StrictJson.ParseRecord(Encoding.UTF8.GetBytes(Text.Replace(part, replacement))));
    }

    [Fact]
    public void Precheck_refuses_deep_and_non_object_json()
    {
        // Nest(2) gives {"a":{"a":1}}. Depth exactly MaxJsonDepth passes and one more fails, so
        // the limit is inclusive.
        static byte[] Nest(int depth) => Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("{\"a\":", depth)) + "1" + new string('}', depth));
        StrictJson.Precheck(Nest(ContractLimits.MaxJsonDepth));
        Assert.ThrowsAny<JsonException>(() => StrictJson.Precheck(Nest(ContractLimits.MaxJsonDepth + 1)));
        // Two complete values separated by a space are refused, so the input must hold a single
        // document.
        Assert.ThrowsAny<JsonException>(() => StrictJson.Precheck(Encoding.UTF8.GetBytes("{} {}")));
    }
}

public class RecordValidatorTests
{
    [Fact]
    public void Valid_record_passes_and_uuids_must_be_lowercase()
    {
        // An empty list here means every error in the Broken rows comes from that row's single
        // change.
        Assert.Empty(RecordValidator.Validate(StrictJsonTests.Restore()));
        Assert.True(RecordValidator.IsUuid("6f1c2a4e-0000-4000-8000-000000000001"));
        Assert.False(RecordValidator.IsUuid("6F1C2A4E-0000-4000-8000-000000000001"));
        // A trailing newline fails, so the whole string must match, not a prefix.
        Assert.False(RecordValidator.IsUuid("6f1c2a4e-0000-4000-8000-000000000001\n"));
    }

    /// <summary>
    /// Each row gives an expected error substring, a change to a valid restore, and an optional
    /// context. The context rows leave the record alone and fail only against it. These are a
    /// different expected PC, a previous revision of 5 against revision 1, and bindings required as
    /// known while Routed left them unknown. ToolVersion = null! gets past nullable checks to reach
    /// the runtime null rule.
    /// </summary>
    public static TheoryData<string, Func<RestoreRecord, RecordBase>, ValidationContext?> Broken() => new()
    {
        { "schemaVersion", r => r with { SchemaVersion = "2.0.0" }, null },
        { "recordId", r => r with { RecordId = "x" }, null },
        { "revision", r => r with { Revision = 0 }, null },
        { "kind", r => r with { Kind = RecordKinds.Current }, null },
        { "updatedAt", r => r with { UpdatedAt = "12/13/2026" }, null },
        { "ツール識別子", r => r with { ToolId = "Other" }, null },
        { "重複", r => r with { Snapshots = [r.Snapshots[0], r.Snapshots[0]] }, null },
        { "displayName", r => r with { Snapshots = [r.Snapshots[0] with { DisplayName = "" }] }, null },
        { "adminStatus", r => r with { Snapshots = [r.Snapshots[0] with { AdminStatus = Item<string>.Known("on") }] }, null },
        { "bindings の取得状態", r => r with { Snapshots = [r.Snapshots[0] with { Bindings = new Item<List<BindingSetting>> { Status = "lost", Reason = "x" } }] }, null },
        { "dns/servers", r => r with { Snapshots = [r.Snapshots[0] with { Ipv4 = r.Snapshots[0].Ipv4 with { Dns = new SnapshotDns
            { Assignment = Item<string>.Known("static"), Servers = Item<List<string>>.Known([.. Enumerable.Repeat("192.0.2.1", 65)]) } } }] }, null },
        { "null", r => r with { ToolVersion = null! }, null },
        { "別PC", r => r, new ValidationContext { ExpectedPcId = Guid.NewGuid().ToString() } },
        { "直前の版", r => r, new ValidationContext { PreviousRevision = 5 } },
        { "必須項目", r => r, new ValidationContext { RequiredKnownPaths = [ComparisonFields.Bindings] } },
        { "reason", r => Incident(r) with { Reason = new string('あ', 257) }, null },
        { "restoreRef", r => Incident(r) with { RestoreRef = "../x.json" }, null },
        { "cause", r => Incident(r) with { Cause = "drift" }, null },
        { "status", r => Incident(r) with { Status = "closed" }, null },
        { "finalIntent", r => new CurrentRecord { SchemaVersion = r.SchemaVersion, RecordId = r.RecordId, PcId = r.PcId, OperationId = r.OperationId,
            Revision = 1, UpdatedAt = r.UpdatedAt, Kind = RecordKinds.Current, FinalIntent = "forever", VerifiedAt = r.UpdatedAt, Snapshot = r.Snapshots[0] }, null },
        { "verifiedKeep", r => Operation(r) with { State = OperationStates.VerifiedKeep }, null },
        { "未知の項目", r => Operation(r) with { ComparisonScope = [new ComparisonScopeEntry { NicId = r.Snapshots[0].NicId, Fields = ["ipv4/ip/Dhcp"] }] }, null },
        { "期待状態は対象NIC", r => Operation(r) with { ExpectedSnapshots = [] }, null },
        { "未取得の比較項目", r => Operation(r), new ValidationContext { ReadyToApply = true } },
        { "復元記録の対象NIC", r => Operation(r) with { TargetNicIds = [Guid.NewGuid().ToString()] }, new ValidationContext { Restore = StrictJsonTests.Restore() } },
    };

    [Theory]
    [MemberData(nameof(Broken))]
    public void Each_broken_rule_is_reported(string expected, Func<RestoreRecord, RecordBase> breakIt, ValidationContext? context)
    {
        var errors = RecordValidator.Validate(breakIt(StrictJsonTests.Restore()), context);
        // Only one matching error is needed; other errors may be reported alongside it.
        Assert.Contains(errors, e => e.Contains(expected));
    }

    /// <summary>
    /// A prepared operation aligned with the restore: it targets its only NIC, reuses its snapshots
    /// as expected state, and compares bindings. Because those bindings are unknown, the
    /// ReadyToApply row is reported.
    /// </summary>
    private static OperationRecord Operation(RestoreRecord r) => new()
    {
        SchemaVersion = r.SchemaVersion, RecordId = r.RecordId, PcId = r.PcId, OperationId = r.OperationId, Revision = 1, UpdatedAt = r.UpdatedAt,
        Kind = RecordKinds.Operation, State = OperationStates.Prepared, TargetNicIds = [r.Snapshots[0].NicId], RestoreRef = "復元用/x.json",
        FinalIntent = FinalIntents.Restore, CreatedAt = r.UpdatedAt, IssueIds = [], ExpectedSnapshots = r.Snapshots,
        ComparisonScope = [new ComparisonScopeEntry { NicId = r.Snapshots[0].NicId, Fields = [ComparisonFields.Bindings] }],
    };

    /// <summary>
    /// An unresolved mismatch incident on the restore's NIC that the rows then break one field at a
    /// time, such as a 257-character reason or a "../" restore reference.
    /// </summary>
    private static IncidentRecord Incident(RestoreRecord r) => new()
    {
        SchemaVersion = r.SchemaVersion, RecordId = r.RecordId, PcId = r.PcId, OperationId = r.OperationId, Revision = 1, UpdatedAt = r.UpdatedAt,
        Kind = RecordKinds.Incident, IssueId = Guid.NewGuid().ToString(), NicIds = [r.Snapshots[0].NicId], OccurredAt = r.UpdatedAt, LastCheckedAt = r.UpdatedAt,
        Status = IncidentStatuses.Unresolved, Cause = IncidentCauses.Mismatch, Reason = "照合不一致", RestoreRef = "復元用/x.json", LastAction = "記録",
    };
}
