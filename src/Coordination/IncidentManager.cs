/*
 * Keeps the stored copy of each incident in step with its in-memory record. Open builds revision 1
 * with new record and issue IDs and writes it as a new file. Update and ResolveAndDelete derive
 * the next revision with a with-copy and send it through Write, which validates it against the
 * previous revision before it replaces the file. Timestamps come from the injected clock, and each
 * call uses one stamp for all the time fields it sets. Reasons pass through Fit so that comparison
 * details of any length stay within the contract limit.
 */
using System.Text.Json;
using Privevio.NicState.Contracts;
using Privevio.NicState.Json;
using Privevio.NicState.Storage;
using Privevio.NicState.Utilities;
using Privevio.NicState.Validation;

namespace Privevio.NicState.Coordination;

/// <summary>
/// 未解決事象(incident)の記録を開く・更新する・読む・解決して消す。
/// </summary>
public sealed class IncidentManager(IRecordStore store, IClock clock, IIdSource ids)
{
    public IncidentRecord Open(string pcId, string operationId, IReadOnlyList<string> nicIds, string cause, string reason,
        string restoreRef, string lastAction, string toolId, string toolVersion)
    {
        string now = UtcStamp.Format(clock.UtcNow);
        var incident = new IncidentRecord
        {
            SchemaVersion = ContractVersion.Current, RecordId = ids.NewId(), PcId = pcId, OperationId = operationId,
            Revision = 1, UpdatedAt = now, Kind = RecordKinds.Incident, IssueId = ids.NewId(), NicIds = [.. nicIds],
            OccurredAt = now, LastCheckedAt = now, Status = IncidentStatuses.Unresolved, Cause = cause, Reason = Fit(reason),
            RestoreRef = restoreRef, LastAction = lastAction, ToolId = toolId, ToolVersion = toolVersion,
        };
        // The first revision is checked with no previous-revision context before anything is
        // written.
        OperationCoordinator.Require(RecordValidator.Validate(incident), "不具合記録");
        // The path comes from the PC and IssueId, not RecordId, so TryRead and later writes find
        // the record by its issue.
        store.WriteNew(store.Layout.IncidentRef(pcId, incident.IssueId), StrictJson.SerializeToBytes(incident));
        return incident;
    }

    public IncidentRecord Update(IncidentRecord existing, string lastAction, string cause, string reason)
    {
        string now = UtcStamp.Format(clock.UtcNow);
        // Status, IssueId, NicIds and OccurredAt carry over unchanged; only the revision (for
        // example 1 to 2), the times, the action, the cause and the reason change.
        var next = existing with
        {
            Revision = existing.Revision + 1, UpdatedAt = now, LastCheckedAt = now, LastAction = lastAction, Cause = cause, Reason = Fit(reason),
        };
        Write(existing, next);
        return next;
    }

    /// <summary>保存済みの事象。無い・読めない・契約に合わないときは null。</summary>
    public IncidentRecord? TryRead(string pcId, string issueId)
    {
        try
        {
            // Beyond the schema rules, the record must belong to the requested PC; a record that
            // parses but fails validation also gives null.
            return StrictJson.ParseRecord(store.Read(store.Layout.IncidentRef(pcId, issueId))) is IncidentRecord incident
                && RecordValidator.Validate(incident, new ValidationContext { ExpectedPcId = pcId }).Count == 0 ? incident : null;
        }
        catch (Exception e) when (e is StorageException or JsonException or ArgumentException)
        {
            // Only storage, JSON and argument errors become null; any other exception still
            // reaches the caller.
            return null;
        }
    }

    /// <summary>
    /// 解決済み(削除待ち)の版を書いてから消す。書込みか削除に失敗したら false で、failed はその時点の事象。
    /// </summary>
    public bool ResolveAndDelete(IncidentRecord incident, string lastAction, out IncidentRecord failed)
    {
        // failed tracks what is on disk: it is the input until the resolved revision is written
        // and that revision afterwards, so a caller that retries after a failed delete holds the
        // current revision.
        failed = incident;
        string now = UtcStamp.Format(clock.UtcNow);
        var resolved = incident with
        {
            Revision = incident.Revision + 1, UpdatedAt = now, LastCheckedAt = now, Status = IncidentStatuses.ResolvedPendingDelete, LastAction = lastAction,
        };
        try
        {
            Write(incident, resolved);
            failed = resolved;
            var relativeRef = store.Layout.IncidentRef(incident.PcId, incident.IssueId);
            store.Delete(relativeRef);
            // A Delete that returns without error but leaves the file in place still counts as a
            // failure.
            return !store.Exists(relativeRef);
        }
        catch (Exception e) when (e is StorageException or IOException or UnauthorizedAccessException)
        {
            // I/O failures end as false; exceptions of other types are not caught here.
            return false;
        }
    }

    private void Write(IncidentRecord previous, IncidentRecord next)
    {
        // The validation context carries the previous revision, so the new record is checked
        // against it.
        OperationCoordinator.Require(RecordValidator.Validate(next, new ValidationContext { PreviousRevision = previous.Revision }), "不具合記録");
        // Replace overwrites the existing file, unlike the WriteNew that Open uses.
        store.Replace(store.Layout.IncidentRef(next.PcId, next.IssueId), StrictJson.SerializeToBytes(next));
    }

    // 照合の詳細はどんな長さでも渡されるため、上限に収まるよう切り詰める(サロゲート対は分けない)。
    private static string Fit(string reason)
        => reason.Length <= ContractLimits.MaxReasonLength ? reason
            : reason[..(char.IsHighSurrogate(reason[ContractLimits.MaxReasonLength - 1]) ? ContractLimits.MaxReasonLength - 1 : ContractLimits.MaxReasonLength)];
}
