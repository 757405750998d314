/*
 * Pins down how StateComparer classifies single fields as Match, ModeMismatch, Drift or Unknown,
 * and which ordered steps MutationPlanner emits. The snapshots are built from Rig.Fresh and edited
 * with with-copies. Each case varies one item between expected and actual, so each assertion shows
 * which difference leads to which outcome or step kind.
 */
using Privevio.NicState.Comparison;
using Privevio.NicState.Contracts;
using Privevio.NicState.Coordination;
using static Privevio.NicState.Tests.Rig;

namespace Privevio.NicState.Tests;

public class StateComparerTests
{
    private static readonly StateComparer Comparer = new();

    /// <summary>
    /// Compares one field and unwraps its outcome; Single fails the test if the result does not
    /// hold exactly one field.
    /// </summary>
    private static FieldOutcome Outcome(NicSnapshot expected, NicSnapshot actual, string field)
        => Comparer.Compare(expected, actual, [field]).Fields.Single().Outcome;

    [Fact]
    public void Compare_reports_each_field_mode_changes_as_mismatch_and_values_as_drift()
    {
        // Expected writes the IPv6 address in upper case with a padded group, and actual lists the
        // addresses in the other order, yet the field still matches.
        var expected = WithIp4(Fresh(), ip => ip with { ManualAddresses = Item<List<AddressSetting>>.Known([Address("192.0.2.1"), Address("2001:DB8::0001", 64)]) });
        var actual = WithIp4(expected, ip => ip with { Dhcp = Item<bool>.Known(false), ManualAddresses = Item<List<AddressSetting>>.Known([Address("2001:db8::1", 64), Address("192.0.2.1")]) });
        actual = actual with { Ipv6 = actual.Ipv6 with { Ip = actual.Ipv6.Ip with { Forwarding = Item<bool>.Known(true) } } };

        // Outcomes come back in scope order: DHCP switched off relative to expected is a change of
        // mode, while forwarding true against false is a drift in value.
        var result = Comparer.Compare(expected, actual, [ComparisonFields.Ipv4Dhcp, ComparisonFields.Ipv4ManualAddresses, ComparisonFields.Ipv6Forwarding]);

        Assert.Equal([FieldOutcome.ModeMismatch, FieldOutcome.Match, FieldOutcome.Drift], result.Fields.Select(f => f.Outcome));
        Assert.False(result.AllMatch);
    }

    [Fact]
    public void Metrics_match_when_both_automatic_and_dns_servers_count_only_when_static()
    {
        // When both sides are automatic the metric value is ignored, so 10 against Fresh's value
        // matches; when both are manual, the same difference is drift.
        var auto10 = WithIp4(Fresh(), ip => ip with { InterfaceMetric = Item<uint>.Known(10) });
        Assert.Equal(FieldOutcome.Match, Outcome(auto10, Fresh(), ComparisonFields.Ipv4InterfaceMetric));
        var manual10 = WithIp4(auto10, ip => ip with { AutomaticMetric = Item<bool>.Known(false) });
        Assert.Equal(FieldOutcome.Drift, Outcome(manual10, WithIp4(Fresh(), ip => ip with { AutomaticMetric = Item<bool>.Known(false) }), ComparisonFields.Ipv4InterfaceMetric));

        NicSnapshot Dns(string assignment, params string[] servers) => Fresh() with
        {
            Ipv4 = Fresh().Ipv4 with { Dns = new SnapshotDns { Assignment = Item<string>.Known(assignment), Servers = Item<List<string>>.Known([.. servers]) } },
        };
        // Server lists count only under static assignment: different servers under auto match, a
        // reordered static list drifts, and static against auto is a mode mismatch.
        Assert.Equal(FieldOutcome.Match, Outcome(Dns("auto", "192.0.2.1"), Dns("auto", "192.0.2.2"), ComparisonFields.Ipv4DnsServers));
        Assert.Equal(FieldOutcome.Drift, Outcome(Dns("static", "192.0.2.1", "192.0.2.2"), Dns("static", "192.0.2.2", "192.0.2.1"), ComparisonFields.Ipv4DnsServers));
        Assert.Equal(FieldOutcome.ModeMismatch, Outcome(Dns("static", "192.0.2.1"), Dns("auto"), ComparisonFields.Ipv4DnsServers));
    }

    [Fact]
    public void Bridge_membership_unknown_sides_and_foreign_nics()
    {
        // A bridge membership against none is drift, while two equal snapshots match.
        var bridged = Fresh() with { Bridge = Item<BridgeMembership>.Known(new BridgeMembership { BridgeId = "br0", MemberNicIds = ["a", "b"] }) };
        Assert.Equal(FieldOutcome.Drift, Outcome(bridged, Fresh(), ComparisonFields.Bridge));
        Assert.Equal(FieldOutcome.Match, Outcome(Fresh(), Fresh(), ComparisonFields.Bridge));

        // An Unknown actual item gives Unknown, and so does a field name the comparer does not
        // recognise; neither throws.
        var unknown = Fresh() with { AdminStatus = Item<string>.Unknown("取得失敗") };
        Assert.Equal(FieldOutcome.Unknown, Outcome(Fresh(), unknown, ComparisonFields.AdminStatus));
        Assert.Equal(FieldOutcome.Unknown, Outcome(Fresh(), Fresh(), "no/such/field"));

        // Snapshots of two different NICs cannot be compared at all and throw ArgumentException.
        Assert.Throws<ArgumentException>(() => Comparer.Compare(Fresh(), Fresh("6f1c2a4e-0000-4000-8000-000000000002"), [ComparisonFields.Bridge]));
    }
}

public class MutationPlannerTests
{
    /// <summary>
    /// Every known field, used when a test passes no field names.
    /// </summary>
    private static readonly string[] All = [.. ComparisonFields.All];

    /// <summary>
    /// Lists only the step kinds; an empty field list means all fields.
    /// </summary>
    private static List<string> Kinds(NicSnapshot actual, NicSnapshot target, params string[] fields)
        => MutationPlanner.Plan("op", actual, target, fields.Length == 0 ? All : fields).Steps.Select(s => s.Kind).ToList();

    [Fact]
    public void Plan_removes_stale_addresses_before_switching_dhcp_and_adds_new_ones_after()
    {
        var actual = WithIp4(Fresh(), ip => ip with { ManualAddresses = Item<List<AddressSetting>>.Known([Address("192.0.2.5")]) });
        var target = Rig.StaticIpv4(Fresh());

        // The stale address is removed first, DHCP is switched next, and the new address and
        // static DNS follow, each step carrying its own payload.
        var plan = MutationPlanner.Plan("op", actual, target, All);

        Assert.Equal(["removeAddress", "setDhcp", "addAddress", "setDnsStatic"], plan.Steps.Select(s => s.Kind));
        Assert.Equal("192.0.2.10", plan.Steps[2].Address!.Address);
        Assert.Equal(["192.0.2.53"], plan.Steps[3].Servers!);
        // A snapshot planned against itself produces no steps.
        Assert.Empty(Kinds(target, target));
    }

    [Fact]
    public void Routes_and_dns_modes_get_their_own_steps()
    {
        var actual = WithIp4(Fresh(), ip => ip with { ManualRoutes = Item<List<RouteSetting>>.Known([Route("198.51.100.0")]) });
        var target = WithIp4(Fresh(), ip => ip with { ManualRoutes = Item<List<RouteSetting>>.Known([Route("198.51.100.0", metric: 20)]) });
        // A route that differs only in its metric is removed and added again, not edited in place.
        Assert.Equal(["removeRoute", "addRoute"], Kinds(actual, target));

        var staticDns = Rig.StaticIpv4(Fresh());
        // Scoping to the DNS assignment alone still yields one step, and so does scoping to the
        // server list alone.
        Assert.Equal(["setDnsAuto"], Kinds(staticDns, Fresh(), ComparisonFields.Ipv4DnsAssignment));
        Assert.Equal(["setDnsStatic"], Kinds(Fresh(), staticDns, ComparisonFields.Ipv4DnsServers));
    }

    [Fact]
    public void Metric_steps_only_for_manual_targets_or_mode_changes()
    {
        var auto10 = WithIp4(Fresh(), ip => ip with { InterfaceMetric = Item<uint>.Known(10) });
        // An automatic target with a different metric value needs no step.
        Assert.Empty(Kinds(Fresh(), auto10));

        var manual10 = WithIp4(auto10, ip => ip with { AutomaticMetric = Item<bool>.Known(false) });
        // A manual target gives one setMetric step carrying false and 10; going back to automatic
        // carries true and no value.
        var step = MutationPlanner.Plan("op", Fresh(), manual10, All).Steps.Single();
        Assert.Equal(("setMetric", false, 10u), (step.Kind, step.AutomaticMetric!.Value, step.InterfaceMetric!.Value));

        var back = MutationPlanner.Plan("op", manual10, Fresh(), All).Steps.Single();
        Assert.Equal((true, (uint?)null), (back.AutomaticMetric!.Value, back.InterfaceMetric));
        // While the metric is manual, a change of value alone also needs a setMetric step.
        Assert.Equal(["setMetric"], Kinds(manual10, WithIp4(manual10, ip => ip with { InterfaceMetric = Item<uint>.Known(30) })));
    }

    [Fact]
    public void Managed_flags_go_in_one_step_and_unknown_items_are_skipped()
    {
        var target = Fresh() with { Ipv6 = Fresh().Ipv6 with { Ip = Fresh().Ipv6.Ip with { ManagedAddress = Item<bool>.Known(true) } } };
        // Changing only ManagedAddress still emits one setManagedFlags step that carries both
        // flags, with OtherStateful kept at false.
        var step = MutationPlanner.Plan("op", Fresh(), target, All).Steps.Single();
        Assert.Equal(("setManagedFlags", true, false), (step.Kind, step.ManagedAddress!.Value, step.OtherStateful!.Value));

        var unknownActual = WithIp4(Fresh(), ip => ip with { Dhcp = Item<bool>.Unknown("取得失敗") });
        // An Unknown actual item gets no step even though the target differs.
        Assert.Empty(Kinds(unknownActual, WithIp4(Fresh(), ip => ip with { Dhcp = Item<bool>.Known(false) })));
    }
}
