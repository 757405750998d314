/*
 * Turns the difference between an actual and a target NIC snapshot into an ordered list of
 * mutation steps, limited to the field paths the caller names, and provides a named lock keyed by
 * PC id. MutationPlanner.Plan first checks that both snapshots describe the same NIC. It then
 * emits admin status steps, then binding steps, then IPv4 and IPv6 address, route, DNS and metric
 * steps, then IPv6-only flag steps, in that order. A field is planned only when both sides are
 * known and non-null. The lock runs a dedicated thread that owns a named Mutex, because a Mutex
 * must be released by the thread that acquired it; callers hold the returned handle and dispose it
 * to release the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Privevio.NicState.Comparison;
using Privevio.NicState.Contracts;

namespace Privevio.NicState.Coordination;

/// <summary>
/// Steps are kept in the order Plan appended them, and IsEmpty is true when none of the requested
/// fields differ.
/// </summary>
public sealed record MutationPlan
{
    public required string OperationId { get; init; }
    public required string NicId { get; init; }
    public required List<MutationStep> Steps { get; init; }
    public bool IsEmpty => Steps.Count == 0;
}
/// <summary>
/// 変更計画の1手順。Kind は <see cref="MutationKinds"/> の値で、種類ごとに使う項目だけを持つ。
/// </summary>
public sealed record MutationStep
{
    public required string Kind { get; init; }
    public int? Family { get; init; }
    public AddressSetting? Address { get; init; }
    public RouteSetting? Route { get; init; }
    public List<string>? Servers { get; init; }
    public bool? Enabled { get; init; }
    public string? AdminStatus { get; init; }
    public string? ComponentId { get; init; }
    public string? RouterDiscovery { get; init; }
    public bool? ManagedAddress { get; init; }
    public bool? OtherStateful { get; init; }
    public bool? AutomaticMetric { get; init; }
    /// <summary>自動メトリックのときは null。</summary>
    public uint? InterfaceMetric { get; init; }
}
public sealed record MutationOutcome
{
    public required bool Started { get; init; }
    public required bool Completed { get; init; }
    public required bool TerminationConfirmed { get; init; }
    public int? ExitCode { get; init; }
    public string Message { get; init; } = "";
}
/// <summary>
/// The default prefix starts with Global\, so on Windows the mutex name is shared across sessions,
/// and each PC id gets its own mutex.
/// </summary>
public sealed class LocalRegistrationLock(string prefix = @"Global\PRIVEVIO.NicState.Registration.") : ILocalRegistrationLock
{
    public IDisposable Enter(string pcId, TimeSpan timeout) => new Handle(prefix + pcId, timeout);
    private sealed class Handle : IDisposable
    {
        private readonly Thread _owner;
        /// <summary>
        /// _acquired tells the constructor that the owner thread either took the mutex or failed,
        /// and _release tells that thread to let the mutex go.
        /// </summary>
        private readonly ManualResetEventSlim _acquired = new(), _release = new();
        private Exception? _error;
        private int _disposed;
        /// <summary>
        /// The owner thread's outer finally sets _acquired on every path, including errors, so the
        /// constructor's wait cannot hang when acquisition fails.
        /// </summary>
        public Handle(string name, TimeSpan timeout)
        {
            _owner = new Thread(() =>
            {
                try
                {
                    using var mutex = new Mutex(false, name);
                    bool wait;
                    // An AbandonedMutexException means a previous owner ended without releasing
                    // the mutex; the wait still grants ownership, so it counts as acquired.
                    try { wait = mutex.WaitOne(timeout); } catch (AbandonedMutexException) { wait = true; }
                    if (!wait) throw new TimeoutException("登録排他の取得が期限内に完了しませんでした。");
                    _acquired.Set();
                    // The mutex is released on the same thread that acquired it, after Dispose
                    // sets _release.
                    try { _release.Wait(); } finally { mutex.ReleaseMutex(); }
                }
                catch (Exception ex) { _error = ex; }
                finally { _acquired.Set(); }
            }) { IsBackground = true, Name = "NIC登録排他所有者" };
            _owner.Start(); _acquired.Wait();
            // _error is read only after _acquired is set, so a timeout or failure is rethrown to
            // the caller with its original stack trace, after the thread ends and both events are
            // disposed.
            if (_error != null) { _owner.Join(); _acquired.Dispose(); _release.Dispose(); ExceptionDispatchInfo.Capture(_error).Throw(); }
        }
        public void Dispose()
        {
            // Interlocked.Exchange makes Dispose run once, and any later call returns at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _release.Set(); _owner.Join(); _release.Dispose(); _acquired.Dispose();
            // Only errors raised after acquisition can reach this point, because the constructor
            // would otherwise have thrown; release failures are wrapped here.
            if (_error != null) throw new InvalidOperationException("登録排他を解放できません", _error);
        }
    }
}
public static class MutationPlanner
{
    /// <summary>
    /// Fields are matched ordinally as exact path strings such as "ipv4/ip/dhcp", and duplicates
    /// collapse. An empty list yields an empty plan.
    /// </summary>
    public static MutationPlan Plan(string operationId, NicSnapshot actual, NicSnapshot target, IReadOnlyList<string> fields)
    {
        if (actual.NicId != target.NicId) throw new ArgumentException("対象NICが違います");
        var set = new HashSet<string>(fields, StringComparer.Ordinal);
        var steps = new List<MutationStep>();
        if (set.Contains("adminStatus") && Both(actual.AdminStatus, target.AdminStatus) && actual.AdminStatus.Value != target.AdminStatus.Value)
            steps.Add(new MutationStep { Kind = "setAdminStatus", AdminStatus = target.AdminStatus.Value });
        // Only target bindings are walked, so a binding present only in the actual snapshot
        // produces no step. A component missing from actual, matched case-insensitively, gets a
        // setBinding.
        if (set.Contains("bindings") && Both(actual.Bindings, target.Bindings))
            foreach (var want in target.Bindings.Value)
            {
                var got = actual.Bindings.Value.FirstOrDefault(b => string.Equals(b.ComponentId, want.ComponentId, StringComparison.OrdinalIgnoreCase));
                if (got is null || got.Enabled != want.Enabled)
                    steps.Add(new MutationStep { Kind = "setBinding", ComponentId = want.ComponentId, Enabled = want.Enabled });
            }
        // The same helper serves IPv4 and IPv6 with each family's paths and values, and the family
        // number 4 or 6 is stamped on every step it adds.
        PlanFamily(steps, 4, set, "ipv4/ip/dhcp", "ipv4/ip/manualAddresses", "ipv4/ip/manualRoutes", "ipv4/dns/assignment", "ipv4/dns/servers",
            "ipv4/ip/automaticMetric", "ipv4/ip/interfaceMetric", actual.Ipv4.Ip.Dhcp, target.Ipv4.Ip.Dhcp, actual.Ipv4.Ip.ManualAddresses, target.Ipv4.Ip.ManualAddresses,
            actual.Ipv4.Ip.ManualRoutes, target.Ipv4.Ip.ManualRoutes, actual.Ipv4.Dns, target.Ipv4.Dns, actual.Ipv4.Ip.AutomaticMetric, target.Ipv4.Ip.AutomaticMetric, actual.Ipv4.Ip.InterfaceMetric, target.Ipv4.Ip.InterfaceMetric);
        PlanFamily(steps, 6, set, "ipv6/ip/dhcp", "ipv6/ip/manualAddresses", "ipv6/ip/manualRoutes", "ipv6/dns/assignment", "ipv6/dns/servers",
            "ipv6/ip/automaticMetric", "ipv6/ip/interfaceMetric", actual.Ipv6.Ip.Dhcp, target.Ipv6.Ip.Dhcp, actual.Ipv6.Ip.ManualAddresses, target.Ipv6.Ip.ManualAddresses,
            actual.Ipv6.Ip.ManualRoutes, target.Ipv6.Ip.ManualRoutes, actual.Ipv6.Dns, target.Ipv6.Dns, actual.Ipv6.Ip.AutomaticMetric, target.Ipv6.Ip.AutomaticMetric, actual.Ipv6.Ip.InterfaceMetric, target.Ipv6.Ip.InterfaceMetric);
        if (set.Contains("ipv6/ip/routerDiscovery") && Both(actual.Ipv6.Ip.RouterDiscovery, target.Ipv6.Ip.RouterDiscovery) && actual.Ipv6.Ip.RouterDiscovery.Value != target.Ipv6.Ip.RouterDiscovery.Value)
            steps.Add(new MutationStep { Kind = "setRouterDiscovery", RouterDiscovery = target.Ipv6.Ip.RouterDiscovery.Value });
        if (set.Contains("ipv6/ip/advertising") && Both(actual.Ipv6.Ip.Advertising, target.Ipv6.Ip.Advertising) && actual.Ipv6.Ip.Advertising.Value != target.Ipv6.Ip.Advertising.Value)
            steps.Add(new MutationStep { Kind = "setAdvertising", Enabled = target.Ipv6.Ip.Advertising.Value });
        // A change to either flag produces a single step carrying both target values, and it is
        // emitted only when both target flags are known. For example, if only managedAddress is
        // requested and goes from false to true, the step still carries the target OtherStateful.
        if ((set.Contains("ipv6/ip/managedAddress") && Both(actual.Ipv6.Ip.ManagedAddress, target.Ipv6.Ip.ManagedAddress) && actual.Ipv6.Ip.ManagedAddress.Value != target.Ipv6.Ip.ManagedAddress.Value)
            || (set.Contains("ipv6/ip/otherStateful") && Both(actual.Ipv6.Ip.OtherStateful, target.Ipv6.Ip.OtherStateful) && actual.Ipv6.Ip.OtherStateful.Value != target.Ipv6.Ip.OtherStateful.Value))
            if (target.Ipv6.Ip.ManagedAddress.IsKnown && target.Ipv6.Ip.OtherStateful.IsKnown)
                steps.Add(new MutationStep { Kind = "setManagedFlags", ManagedAddress = target.Ipv6.Ip.ManagedAddress.Value, OtherStateful = target.Ipv6.Ip.OtherStateful.Value });
        if (set.Contains("ipv6/ip/forwarding") && Both(actual.Ipv6.Ip.Forwarding, target.Ipv6.Ip.Forwarding) && actual.Ipv6.Ip.Forwarding.Value != target.Ipv6.Ip.Forwarding.Value)
            steps.Add(new MutationStep { Kind = "setForwarding", Enabled = target.Ipv6.Ip.Forwarding.Value });
        return new MutationPlan { OperationId = operationId, NicId = actual.NicId, Steps = steps };
    }
    /// <summary>
    /// Within a family, stale addresses are removed before the DHCP change and new addresses are
    /// added after it. Routes follow with removals before additions, then DNS, then the metric.
    /// </summary>
    private static void PlanFamily(List<MutationStep> steps, int family, HashSet<string> f, string dhcpField, string addrField, string routeField, string dnsAssignField, string dnsServersField,
        string autoMetricField, string metricField, Item<bool> dhcpA, Item<bool> dhcpT, Item<List<AddressSetting>> addrA, Item<List<AddressSetting>> addrT,
        Item<List<RouteSetting>> routeA, Item<List<RouteSetting>> routeT, SnapshotDns dnsA, SnapshotDns dnsT, Item<bool> autoA, Item<bool> autoT, Item<uint> metricA, Item<uint> metricT)
    {
        // An address whose prefix length or SkipAsSource differs counts as a different address, so
        // it appears once as a removal and once as an addition.
        if (f.Contains(addrField) && Both(addrA, addrT))
            foreach (var x in addrA.Value.Where(x => !addrT.Value.Any(t => SameAddress(t, x))))
                steps.Add(new MutationStep { Kind = "removeAddress", Family = family, Address = x });
        if (f.Contains(dhcpField) && Both(dhcpA, dhcpT) && dhcpA.Value != dhcpT.Value) steps.Add(new MutationStep { Kind = "setDhcp", Family = family, Enabled = dhcpT.Value });
        if (f.Contains(addrField) && Both(addrA, addrT))
            foreach (var x in addrT.Value.Where(x => !addrA.Value.Any(a => SameAddress(a, x))))
                steps.Add(new MutationStep { Kind = "addAddress", Family = family, Address = x });
        if (f.Contains(routeField) && Both(routeA, routeT))
        {
            foreach (var x in routeA.Value.Where(x => !routeT.Value.Any(t => SameRoute(t, x)))) steps.Add(new MutationStep { Kind = "removeRoute", Family = family, Route = x });
            foreach (var x in routeT.Value.Where(x => !routeA.Value.Any(a => SameRoute(a, x)))) steps.Add(new MutationStep { Kind = "addRoute", Family = family, Route = x });
        }
        // Requesting either DNS path evaluates DNS as a whole. A target of "auto" yields
        // setDnsAuto only when actual is not already "auto". Any other target assignment yields
        // setDnsStatic unless actual is already "static" with the same normalized servers in the
        // same order, so reordering servers alone triggers a step.
        if (f.Contains(dnsAssignField) || f.Contains(dnsServersField))
            if (dnsA.Assignment.IsKnown && dnsT.Assignment.IsKnown)
            {
                if (dnsT.Assignment.Value == "auto") { if (dnsA.Assignment.Value != "auto") steps.Add(new MutationStep { Kind = "setDnsAuto", Family = family }); }
                else if (dnsT.Servers.IsKnown && !(dnsA.Assignment.Value == "static" && dnsA.Servers.IsKnown && dnsA.Servers.Value.Select(StateComparer.Normalize).SequenceEqual(dnsT.Servers.Value.Select(StateComparer.Normalize), StringComparer.Ordinal)))
                    steps.Add(new MutationStep { Kind = "setDnsStatic", Family = family, Servers = [.. dnsT.Servers.Value] });
            }
        // For example, actual manual metric 10 and target manual metric 25 yields setMetric with
        // AutomaticMetric false and InterfaceMetric 25. A target of automatic yields
        // InterfaceMetric null.
        if ((f.Contains(autoMetricField) || f.Contains(metricField)) && Both(autoA, autoT) && (autoA.Value != autoT.Value || (!autoT.Value && Both(metricA, metricT) && metricA.Value != metricT.Value)))
            steps.Add(new MutationStep { Kind = "setMetric", Family = family, AutomaticMetric = autoT.Value, InterfaceMetric = autoT.Value ? null : metricT.Value });
    }
    /// <summary>
    /// For value-typed items such as bool or uint, the null checks always pass, so only IsKnown
    /// matters.
    /// </summary>
    private static bool Both<T>(Item<T> a, Item<T> b) => a.IsKnown && b.IsKnown && a.Value is not null && b.Value is not null;
    private static bool SameAddress(AddressSetting a, AddressSetting b) => StateComparer.Normalize(a.Address) == StateComparer.Normalize(b.Address) && a.PrefixLength == b.PrefixLength && a.SkipAsSource == b.SkipAsSource;
    /// <summary>
    /// Every listed property must match, so changing any one of them, such as a lifetime, plans a
    /// removal and an addition.
    /// </summary>
    private static bool SameRoute(RouteSetting a, RouteSetting b) => StateComparer.Normalize(a.Destination) == StateComparer.Normalize(b.Destination) && a.PrefixLength == b.PrefixLength && StateComparer.Normalize(a.NextHop) == StateComparer.Normalize(b.NextHop) && a.Store == b.Store && a.Metric == b.Metric && a.Publish == b.Publish && a.ValidLifetimeSeconds == b.ValidLifetimeSeconds && a.PreferredLifetimeSeconds == b.PreferredLifetimeSeconds;
}
