namespace Privevio.NicState.Comparison;

/// <summary>
/// Per-field result of a NIC state comparison.
/// </summary>
/// <param name="Field">Field name as it appears in NIC records. Common values: IsAdapterEnabled, Ipv6Enabled, AutoRoutingEnabled, DnsMode, DnsServers, AddressMode.</param>
/// <param name="Outcome">Comparison outcome for this field: Pass, Skip, or Fail.</param>
/// <param name="Detail">Human-readable detail explaining the outcome, including expected and actual values.</param>
public sealed record FieldResult(string Field, FieldOutcome Outcome, string Detail);
