using System.Collections.Generic;

namespace Privevio.NicState.Contracts;

/// <summary>
/// Defines which snapshot fields are compared for a specific NIC.
/// </summary>
public sealed record ComparisonScopeEntry
{
    /// <summary>
    /// Display identifier for the target NIC.
    /// </summary>
    public required string NicId { get; init; }

    /// <summary>
    /// List of snapshot field names to compare. Common values: Ipv6Enabled, AddressMode, DnsServers.
    /// </summary>
    public required List<string> Fields { get; init; }
}
