using System.Collections.Generic;

namespace Privevio.NicState.Contracts;

/// <summary>
/// Defines which snapshot fields are compared for a specific NIC.
/// </summary>
public sealed record ComparisonScopeEntry
{
    /// <summary>
    /// Id (lowercase UUID) of the target NIC.
    /// </summary>
    public required string NicId { get; init; }

    /// <summary>
    /// Keys to compare, from <see cref="ComparisonFields"/>, for example ipv4/ip/dhcp.
    /// </summary>
    public required List<string> Fields { get; init; }
}
