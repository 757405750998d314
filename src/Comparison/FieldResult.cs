namespace Privevio.NicState.Comparison;

/// <summary>
/// Per-field result of a NIC state comparison.
/// </summary>
/// <param name="Field">Comparison key from ComparisonFields, for example ipv4/dns/servers.</param>
/// <param name="Outcome">Comparison outcome for this field: Match, Drift, ModeMismatch or Unknown.</param>
/// <param name="Detail">Human-readable detail explaining the outcome, including expected and actual values.</param>
public sealed record FieldResult(string Field, FieldOutcome Outcome, string Detail);
