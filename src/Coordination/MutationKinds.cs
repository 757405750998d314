/*
 * Defines the string keys for each kind of NIC change, covering DHCP, addresses, DNS, routes,
 * metrics, router discovery, advertising, managed flags, forwarding, admin status and bindings.
 * Because they are const strings, they compare by value and are copied into calling code at
 * compile time.
 */
namespace Privevio.NicState.Coordination;

/// <summary>変更の種類を表すキー。</summary>
public static class MutationKinds
{
    public const string SetDhcp = "setDhcp";
    public const string AddAddress = "addAddress";
    public const string RemoveAddress = "removeAddress";
    public const string SetDnsAuto = "setDnsAuto";
    public const string SetDnsStatic = "setDnsStatic";
    public const string AddRoute = "addRoute";
    public const string RemoveRoute = "removeRoute";
    public const string SetMetric = "setMetric";
    public const string SetRouterDiscovery = "setRouterDiscovery";
    public const string SetAdvertising = "setAdvertising";
    public const string SetManagedFlags = "setManagedFlags";
    public const string SetForwarding = "setForwarding";
    public const string SetAdminStatus = "setAdminStatus";
    public const string SetBinding = "setBinding";
}
