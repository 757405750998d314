/*
 * String constants name record kinds, final intents, operation states and incident statuses. Each
 * class's IsValid accepts only its own exact values, with case-sensitive ordinal comparison, and
 * returns false for null.
 */
namespace Privevio.NicState.Contracts;

public static class RecordKinds
{
    /// <summary>
    /// Same text as FinalIntents.Restore, so the string alone does not tell which set it came from.
    /// </summary>
    public const string Restore = "restore";
    public const string Current = "current";
    public const string Incident = "incident";
    public const string Operation = "operation";

    public static bool IsValid(string v) =>
        v == Restore || v == Current || v == Incident || v == Operation;
}

public static class FinalIntents
{
    public const string Restore = "restore";
    public const string Keep = "keep";
    public const string Reset = "reset";

    public static bool IsValid(string v) =>
        v == Restore || v == Keep || v == Reset;
}

public static class OperationStates
{
    public const string Prepared = "prepared";
    public const string Applying = "applying";
    public const string Active = "active";
    public const string Restoring = "restoring";
    public const string VerifiedRestore = "verifiedRestore";
    public const string VerifiedKeep = "verifiedKeep";
    public const string Attention = "attention";

    /// <summary>
    /// IsValid checks against this list, so a new state constant must be added here as well.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Prepared, Applying, Active, Restoring, VerifiedRestore, VerifiedKeep, Attention,
    ];

    public static bool IsValid(string v) =>
        v is not null && All.Contains(v, StringComparer.Ordinal);

    /// <summary>
    /// Every state except the two verified ones counts as unfinished, Attention included; an
    /// unknown string also returns false, so false does not imply a valid state.
    /// </summary>
    public static bool IsUnfinished(string v) =>
        v == Prepared || v == Applying || v == Active || v == Restoring || v == Attention;
}

public static class IncidentStatuses
{
    public const string Unresolved = "unresolved";
    public const string ResolvedPendingDelete = "resolvedPendingDelete";

    public static bool IsValid(string v) =>
        v == Unresolved || v == ResolvedPendingDelete;
}
