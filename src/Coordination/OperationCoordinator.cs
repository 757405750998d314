/*
 * Drives a change to one or more network adapters through a guarded lifecycle. PrepareAsync
 * captures and publishes the original state and writes a prepared operation record. ApplyAsync
 * runs the planned changes, and RestoreAsync, RecoverFinalizationAsync and Complete move the
 * record toward a verified end state and then delete it. Every state change goes through
 * Transition or Attention, which bump the revision and replace the stored record only if storage
 * still holds the bytes the caller's handle was built from. Each public step holds the per-PC
 * registration lock, and no verified state is recorded until two consecutive captures agree and
 * match the expected snapshots.
 */
using System.Diagnostics;
using Privevio.NicState.Storage;
using Privevio.NicState.Comparison;
using Privevio.NicState.Contracts;
using Privevio.NicState.Json;
using Privevio.NicState.Utilities;
using Privevio.NicState.Validation;

namespace Privevio.NicState.Coordination;

/// <summary>
/// 調整操作の開始・適用・復元・整理の制御本体(仕様書 §9〜§13)。
/// 保存→変更→再取得照合→状態記録を直列化する。状態記録は照合が成立した時だけ進める。
/// </summary>
public sealed class OperationCoordinator
{
    private readonly IRecordStore _store;
    private readonly INicStateReader _reader;
    private readonly IMutationExecutor _executor;
    private readonly IStateComparer _comparer;
    private readonly ILocalRegistrationLock _lock;
    private readonly IClock _clock;
    private readonly IIdSource _ids;
    private readonly ILocalIdentityProvider _identity;
    /// <summary>
    /// Built in the constructor from the same store, clock and id source, so incident records share
    /// storage, timestamps and id generation with the operation records.
    /// </summary>
    private readonly IncidentManager _incidents;
    /// <summary>
    /// Checked against ToolIds in the constructor and stamped into the restore, current and
    /// incident records written here.
    /// </summary>
    private readonly string _toolId;
    private readonly string _toolVersion;
    /// <summary>
    /// Optional. When it is null, RequireTerminationAsync rejects every call, so RestoreAsync from
    /// a non-active state and RecoverFinalizationAsync cannot proceed.
    /// </summary>
    private readonly IOperationTerminationVerifier? _terminationVerifier;

    public OperationCoordinator(IRecordStore store, INicStateReader reader, IMutationExecutor executor,
        IStateComparer comparer, ILocalRegistrationLock registrationLock, IClock clock, IIdSource ids,
        ILocalIdentityProvider identity, string toolId, string toolVersion,
        IOperationTerminationVerifier? terminationVerifier = null)
    {
        // The tool id is rejected before any field is assigned, so no coordinator exists with an
        // id ToolIds does not allow.
        if (!ToolIds.IsAllowed(toolId)) throw new ArgumentException("許可されていないツール識別子", nameof(toolId));
        _store = store; _reader = reader; _executor = executor; _comparer = comparer; _lock = registrationLock;
        _clock = clock; _ids = ids; _identity = identity; _toolId = toolId; _toolVersion = toolVersion;
        _incidents = new IncidentManager(store, clock, ids);
        _terminationVerifier = terminationVerifier;
    }

    public IncidentManager Incidents => _incidents;

    /// <summary>
    /// How long each public step waits to enter the per-PC registration lock.
    /// </summary>
    public TimeSpan RegistrationTimeout { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Passed to the executor with every mutation plan as the time allowed for its process to end.
    /// </summary>
    public TimeSpan TerminationGrace { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Total budget for VerifyAsync, covering both the captures and the pauses between them.
    /// </summary>
    public TimeSpan VerifyWindow { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Pause between captures while VerifyAsync waits for two consecutive captures to agree.
    /// </summary>
    public TimeSpan VerifyInterval { get; init; } = TimeSpan.FromMilliseconds(500);

    // ---------- 起動時判定 ----------

    /// <summary>このPCの未完の操作記録を列挙する(利用者が選べるよう単一にしない)。</summary>
    public (List<(string Ref, OperationRecord Op)> Unfinished, List<string> Unreadable) DetectUnfinished()
    {
        // Only this PC's operations directory is listed, and validation also requires each record
        // to carry this PC id.
        string pc = _identity.PcId;
        var unfinished = new List<(string, OperationRecord)>();
        var unreadable = new List<string>();
        foreach (string rel in _store.List(_store.Layout.OperationsDirRef(pc)))
        {
            // Each file is handled in its own try block, so one corrupt file is reported with its
            // path and reason while the rest are still examined.
            try
            {
                if (StrictJson.ParseRecord(_store.Read(rel)) is not OperationRecord op)
                { unreadable.Add(rel + ": 操作記録ではない"); continue; }
                var errors = RecordValidator.Validate(op, new ValidationContext { ExpectedPcId = pc });
                if (errors.Count > 0) { unreadable.Add(rel + ": " + string.Join("; ", errors)); continue; }
                // Valid records in a finished state are skipped and appear in neither list.
                if (OperationStates.IsUnfinished(op.State)) unfinished.Add((rel, op));
            }
            catch (Exception ex) { unreadable.Add(rel + ": " + ex.Message); }
        }
        return (unfinished, unreadable);
    }

    /// <summary>未完の操作を、元の記録を変更せず再開ハンドルへ復元する。</summary>
    public OperationHandle Reopen(string operationRef)
    {
        // Both records are parsed and validated together, with the operation checked against its
        // restore record, before a handle is built; any mismatch throws rather than returning a
        // partial handle.
        var op = StrictJson.ParseRecord(_store.Read(operationRef)) as OperationRecord
            ?? throw new OperationRejectedException("操作記録ではありません");
        var restore = StrictJson.ParseRecord(_store.Read(op.RestoreRef)) as RestoreRecord
            ?? throw new OperationRejectedException("復元記録ではありません");
        var errors = RecordValidator.Validate(op, new ValidationContext { ExpectedPcId = _identity.PcId, Restore = restore });
        errors = errors.Concat(RecordValidator.Validate(restore, new ValidationContext { ExpectedPcId = _identity.PcId })).ToList();
        if (errors.Count > 0) throw new OperationRejectedException("未完作業の記録が契約に合いません: " + string.Join("; ", errors));

        // Incident ids that TryRead cannot find are dropped, so the handle may carry fewer
        // incidents than IssueIds names.
        var incidents = op.IssueIds.Select(id => _incidents.TryRead(op.PcId, id))
            .Where(i => i is not null).Select(i => i!).ToList();
        return new OperationHandle { Operation = op, Restore = restore, OperationRef = operationRef, RestoreRef = op.RestoreRef, Incidents = incidents };
    }

    // ---------- 開始 ----------

    /// <summary>
    /// 対象NICの保存（復元用・現状）を完成させ、操作を開始する。
    /// 保存に失敗したら記録を残さずに止める。
    /// </summary>
    public async Task<OperationHandle> PrepareAsync(OperationRequest request, CancellationToken cancellationToken)
    {
        // Request checks need neither the lock nor storage; keep is the only intent that also
        // requires a purpose key.
        if (!FinalIntents.IsValid(request.FinalIntent)) throw new OperationRejectedException("最終意図が不正です");
        // Both an empty list and more than ContractLimits.MaxTargetNics targets are refused.
        if (request.NicIds.Count == 0 || request.NicIds.Count > ContractLimits.MaxTargetNics) throw new OperationRejectedException("対象NICの数が不正です");
        if (request.NicIds.Any(id => !RecordValidator.IsUuid(id))) throw new OperationRejectedException("対象NICは小文字UUIDで指定してください");
        if (request.FinalIntent == "keep" && string.IsNullOrEmpty(request.KeepPurposeKey))
            throw new OperationRejectedException("keep には用途キーが必要です");

        string pc = _identity.PcId;
        // The lock is held for the whole preparation, so the unfinished check and the new writes
        // cannot interleave with another start on this PC.
        using var _ = _lock.Enter(pc, RegistrationTimeout);

        // 記録化の前に未完記録を確認し、読めない記録があれば開始しない。
        var (unfinished, unfinishedFailures) = DetectUnfinished();
        // Any unreadable operation record blocks a start, because its state and target adapters
        // cannot be known.
        if (unfinishedFailures.Count > 0)
            throw new OperationRejectedException("読めない未完記録があるため開始しません: " + string.Join("; ", unfinishedFailures));
        // Overlap is a plain intersection of adapter ids, so one shared adapter is enough to
        // refuse; unfinished work on other adapters does not block.
        var overlapping = unfinished.Where(u => u.Op.TargetNicIds.Intersect(request.NicIds).Any()).ToList();
        if (overlapping.Count > 0)
            throw new OperationRejectedException("同じNICに未完の作業があります: "
                + string.Join(", ", overlapping.Select(c => c.Op.OperationId + "/" + c.Op.State)));

        // The user's token applies here because nothing has been written or changed yet.
        var capture = await _reader.CaptureAsync(request.NicIds, cancellationToken).ConfigureAwait(false);
        if (capture.MissingNicIds.Count > 0)
            throw new OperationRejectedException("対象NICが見つかりません: " + string.Join(", ", capture.MissingNicIds));
        // ToDictionary throws if the capture returns the same adapter id twice.
        var byId = capture.Snapshots.ToDictionary(s => s.NicId, StringComparer.Ordinal);
        foreach (string id in request.NicIds)
        {
            if (!byId.TryGetValue(id, out var actual)) throw new OperationRejectedException("対象NIC " + id + " の取得結果がありません");
            if (!request.ComparisonScope.TryGetValue(id, out var scope)) throw new OperationRejectedException("対象NIC " + id + " の比較項目がありません");
            // Every field in the adapter's comparison scope must have been read, since those
            // values become the original state used for restoring and comparing later.
            var missing = scope.Where(field => !SnapshotFields.IsKnown(actual, field)).ToList();
            if (missing.Count > 0)
                throw new OperationRejectedException("対象NIC " + id + " の必要項目が未取得のため開始しません: " + string.Join(", ", missing));
        }

        // This operation id ties the restore record, the recovery context and the operation record
        // together.
        string opId = _ids.NewId();
        string now = UtcStamp.Format(_clock.UtcNow);

        var restore = new RestoreRecord
        {
            SchemaVersion = ContractVersion.Current, RecordId = _ids.NewId(), PcId = pc, OperationId = opId,
            Revision = 1, UpdatedAt = now, Kind = "restore", ToolId = _toolId, ToolVersion = _toolVersion,
            CapturedAt = UtcStamp.Format(capture.CapturedAt),
            Snapshots = request.NicIds.Select(id => byId[id]).ToList(),
        };
        Require(RecordValidator.Validate(restore), "復元記録");
        var namer = new RestoreFileNamer(_store, _clock);
        // The restore file is published and read back before any operation record exists, so a
        // failure here leaves no operation record to resume.
        string restoreRef = namer.Publish(pc, _toolId,
            _ => StrictJson.SerializeToBytes(restore)).RelativeRef;
        // 公開後に読み戻して記録内容を照合する。
        var back = StrictJson.ParseRecord(_store.Read(restoreRef)) as RestoreRecord
            ?? throw new StorageException("復元記録の読戻しに失敗");
        // Only the record id is compared on read-back, which is enough to show that the file at
        // the returned reference is this publish.
        if (back.RecordId != restore.RecordId)
            throw new StorageException("復元記録の読戻し内容が一致しません");

        // BuildExpected derives each target snapshot from the captured original; ApplyAsync plans
        // toward these and verifies against them.
        var expected = request.NicIds.Select(id => request.BuildExpected(byId[id])).ToList();
        var operation = new OperationRecord
        {
            SchemaVersion = ContractVersion.Current, RecordId = _ids.NewId(), PcId = pc, OperationId = opId,
            Revision = 1, UpdatedAt = now, Kind = "operation", State = "prepared",
            TargetNicIds = new List<string>(request.NicIds), RestoreRef = restoreRef, FinalIntent = request.FinalIntent,
            CreatedAt = now, IssueIds = new List<string>(), ExpectedSnapshots = expected,
            ComparisonScope = request.NicIds.Select(id => new ComparisonScopeEntry { NicId = id, Fields = new List<string>(request.ComparisonScope[id]) }).ToList(),
        };
        // ReadyToApply validation runs against the restore record just built, before the context
        // or operation record is written.
        Require(RecordValidator.Validate(operation, new ValidationContext { ExpectedPcId = pc, Restore = restore, ReadyToApply = true }), "操作記録");

        // 未完操作の復旧文脈だけを記録する。RestoreRecord は仕様上の追加キー禁止を維持する。
        string contextRef = ContextRef(operation);
        // Version keeps its default of 1, which KeepPurposeKeyFor later requires.
        var recovery = new RecoveryContext
        {
            PcId = pc, OperationId = opId,
            KeepPurposeKey = request.KeepPurposeKey,
        };
        // The path is built with the first target adapter only so the layout can check the purpose
        // key before anything else is written; the returned path is not used here.
        if (request.FinalIntent == "keep")
            _store.Layout.KeepRef(pc, request.NicIds[0], request.KeepPurposeKey!);
        // The context is written before the operation record, so an operation record is written
        // only once its context exists.
        _store.WriteNew(contextRef, StrictJson.SerializeToBytes(recovery));
        string opRef = _store.Layout.OperationRef(pc, opId);
        _store.WriteNew(opRef, StrictJson.SerializeToBytes(operation));
        // Only a verifier that also implements IOperationProcessRegistration is told which
        // adapters the new operation targets.
        if (_terminationVerifier is IOperationProcessRegistration registration)
            registration.RegisterOperation(opId, operation.TargetNicIds);
        // The handle holds the operation exactly as written, which RequireCurrent later compares
        // with storage.
        return new OperationHandle { Operation = operation, Restore = restore, OperationRef = opRef, RestoreRef = restoreRef };
    }

    // -------- 状態遷移の共通中核(設計書 §6〜§7 / §9〜§12) --------

    /// <summary>
    /// 変更ファイルを適用し状態を記録する。
    /// 適用前の再取得照合が失敗したら、変更ファイルを実行せずに止める。
    /// </summary>
    public async Task<StepReport> ApplyAsync(OperationHandle handle, CancellationToken userCancel)
    {
        using var _ = _lock.Enter(handle.Operation.PcId, RegistrationTimeout);
        // A stale handle is refused before any capture or change.
        RequireCurrent(handle);
        var before = await _reader.CaptureAsync(handle.Operation.TargetNicIds, userCancel).ConfigureAwait(false);
        // The live state is compared with the original snapshots, not the targets; if anything
        // changed since PrepareAsync, no mutation runs and the record stays prepared.
        RequireExpected(handle, handle.Restore.Snapshots, before, "適用前に実状態が変わっています");
        // The record moves to applying before the first mutation, so a stop mid-change leaves a
        // state that RestoreAsync and RecoverFinalizationAsync accept.
        var current = Transition(handle, "prepared", "applying");

        var outcomes = new List<MutationOutcome>();
        foreach (var target in current.Operation.ExpectedSnapshots)
        {
            // Each plan runs from the captured original to the expected snapshot, limited to that
            // adapter's scope fields.
            var original = current.Restore.Snapshots.First(s => s.NicId == target.NicId);
            var plan = MutationPlanner.Plan(current.Operation.OperationId, original, target, Scope(current, target.NicId));
            var outcome = await _executor.ExecuteAsync(plan, userCancel, TerminationGrace).ConfigureAwait(false);
            outcomes.Add(outcome);
            // The loop stops at the first adapter whose process end is not confirmed; later
            // adapters are not changed and the record goes to attention with cause
            // processNotStopped.
            if (!outcome.TerminationConfirmed)
                return Attention(current, "processNotStopped", "変更処理の終了を確認できません: " + outcome.Message,
                    lastAction: "終了確認待ち。復元・解放へ進めない", outcome);
        }

        // Verification uses CancellationToken.None, so once changes have been made a user cancel
        // cannot leave them unchecked.
        var (verified, comparisons, actuals, detail) = await VerifyAsync(current, current.Operation.ExpectedSnapshots, CancellationToken.None).ConfigureAwait(false);
        // The cause is unknownState when any comparison reports an unread field, and mismatch
        // otherwise.
        if (!verified)
            return Attention(current, comparisons.Any(c => c.AnyUnknown) ? "unknownState" : "mismatch", detail,
                lastAction: "変更後の照合が不一致。元状態は保持", outcomes.LastOrDefault(), comparisons);

        // A restore intent is temporary work: the record becomes active and no current state is
        // written. Any other intent goes on to FinalizeKeep.
        if (current.Operation.FinalIntent == "restore")
        {
            var applied = Transition(current, "applying", "active");
            return new StepReport { Handle = applied, Succeeded = true,
                Message = "変更を適用し、照合が一致しました(一時作業中)。", Comparisons = comparisons, Outcome = outcomes.LastOrDefault() };
        }
        return FinalizeKeep(current, actuals, comparisons, outcomes.LastOrDefault());
    }

    /// <summary>
    /// 未完または一時作業中の operation を照合のうえ元の状態へ復元し、verifiedRestore まで確定する。
    /// </summary>
    public async Task<StepReport> RestoreAsync(OperationHandle handle, CancellationToken userCancel)
    {
        using var _ = _lock.Enter(handle.Operation.PcId, RegistrationTimeout);
        RequireCurrent(handle);
        // Restore is allowed only from active, attention, applying or restoring.
        if (handle.Operation.State is not ("active" or "attention" or "applying" or "restoring"))
            throw new OperationRejectedException("状態 " + handle.Operation.State + " からは復元できません");
        // Outside active an earlier write may still be running, so its end must be confirmed
        // first; with no verifier configured this throws.
        if (handle.Operation.State != "active") await RequireTerminationAsync(handle, userCancel).ConfigureAwait(false);
        // The capture and the mutations below use CancellationToken.None, so a user cancel cannot
        // stop a restore halfway.
        var capture = await _reader.CaptureAsync(handle.Operation.TargetNicIds, CancellationToken.None).ConfigureAwait(false);
        // An active record must still match its targets exactly; other states may accept partial
        // states, as decided in RequireRecoveryState.
        RequireRecoveryState(handle, capture);
        // From restoring this keeps the state and only bumps the revision, so an interrupted
        // restore can be run again.
        var current = Transition(handle, handle.Operation.State, "restoring");

        var outcomes = new List<MutationOutcome>();
        foreach (var original in current.Restore.Snapshots)
        {
            var actualBefore = capture.Snapshots.FirstOrDefault(s => s.NicId == original.NicId);
            // A missing adapter or an unread scope field stops before that adapter is changed;
            // adapters earlier in the list have already been restored.
            if (actualBefore is null)
                return Attention(current, "unknownState", "対象NIC " + original.NicId + " を再取得できません", "復元前の取得失敗");
            var scope = Scope(current, original.NicId);
            var unknownBefore = scope.Where(f => !SnapshotFields.IsKnown(actualBefore, f)).ToList();
            if (unknownBefore.Count > 0)
                return Attention(current, "unknownState", "対象NIC " + original.NicId + " の現在値が未取得: " + string.Join(", ", unknownBefore), "復元前の取得失敗");
            // The plan starts from what is on the adapter now rather than from the expected
            // target, so a partly applied change is undone from where it stopped.
            var plan = MutationPlanner.Plan(current.Operation.OperationId, actualBefore, original, scope);
            var outcome = await _executor.ExecuteAsync(plan, CancellationToken.None, TerminationGrace).ConfigureAwait(false);
            outcomes.Add(outcome);
            if (!outcome.TerminationConfirmed)
                return Attention(current, "processNotStopped", "復元処理の終了を確認できません: " + outcome.Message, "終了確認待ち", outcome);
        }

        // Success is judged against the original snapshots saved by PrepareAsync.
        var (verified, comparisons, actuals, detail) = await VerifyAsync(current, current.Restore.Snapshots, CancellationToken.None).ConfigureAwait(false);
        if (!verified)
            return Attention(current, comparisons.Any(c => c.AnyUnknown) ? "unknownState" : "mismatch", detail,
                lastAction: "復元後の照合が不一致。元状態は保持", outcomes.LastOrDefault(), comparisons);

        // The current state is written from the verified capture before incidents are resolved and
        // before the record reaches verifiedRestore.
        WriteCurrentLatest(current, actuals);
        var resolved = ResolveIncidents(current, "復元を照合済み");
        resolved = Transition(resolved, "restoring", "verifiedRestore");
        return new StepReport { Handle = resolved, Succeeded = true,
            Message = "元の状態へ復元し、照合が一致しました。復元用ファイルの削除/保持は利用者の選択です。",
            Comparisons = comparisons, Outcome = outcomes.LastOrDefault() };
    }

    /// <summary>照合済み(verifiedRestore / verifiedKeep)の作業記録を、現在状態を確かめたうえで整理する。</summary>
    public void Complete(OperationHandle handle)
    {
        using var _ = _lock.Enter(handle.Operation.PcId, RegistrationTimeout);
        RequireCurrent(handle);
        // Only operations in a verified state can be tidied.
        if (handle.Operation.State is not ("verifiedRestore" or "verifiedKeep"))
            throw new OperationRejectedException("状態 " + handle.Operation.State + " の作業は整理できません");
        // Each target adapter's latest current record must name this operation and intent; if it
        // is absent or names another operation, the records are kept.
        foreach (var nic in handle.Operation.TargetNicIds)
        {
            string currentRef = _store.Layout.CurrentLatestRef(handle.Operation.PcId, nic);
            if (!_store.Exists(currentRef) || StrictJson.ParseRecord(_store.Read(currentRef)) is not CurrentRecord cur
                || cur.OperationId != handle.Operation.OperationId || cur.FinalIntent != handle.Operation.FinalIntent)
                throw new OperationRejectedException("この操作の現在状態が未確定のため作業記録を整理しません: " + nic);
        }
        // Only incidents on the handle are checked; after ResolveIncidents these are just the ones
        // that failed to resolve.
        if (handle.Incidents.Any(i => i.Status == "unresolved"))
            throw new OperationRejectedException("未解決の事象が残っているため作業記録を整理しません");
        // The operation record is deleted before its context, and the restore file is left in
        // place.
        _store.Delete(handle.OperationRef);
        _store.Delete(ContextRef(handle.Operation));
    }

    // ---------- 適用の最後段: 維持/リセットの記録 ----------

    private StepReport FinalizeKeep(OperationHandle h, List<NicSnapshot> actuals,
        IReadOnlyList<ComparisonResult> comparisons, MutationOutcome? outcome)
    {
        // Current records are written for every intent that reaches here; keep also writes a copy
        // under the purpose-key path.
        WriteCurrentLatest(h, actuals);
        if (h.Operation.FinalIntent == "keep")
        {
            // 維持は NIC ごとに用途キー別の現在状態として保存する。
            string purposeKey = KeepPurposeKeyFor(h);
            // Each keep record comes from its own CurrentFor call, so its record id differs from
            // the matching current record.
            foreach (var actual in actuals)
            {
                var record = CurrentFor(h, actual);
                _store.Replace(_store.Layout.KeepRef(h.Operation.PcId, actual.NicId, purposeKey), StrictJson.SerializeToBytes(record));
            }
        }
        var resolved = ResolveIncidents(h, "維持/リセットを照合済み");
        // The transition starts from whatever state the record holds, so this serves ApplyAsync
        // from applying and RecoverFinalizationAsync from applying, restoring or attention.
        h = Transition(resolved, resolved.Operation.State, "verifiedKeep");
        // Any intent other than reset is described as keeping the settings.
        string mode = h.Operation.FinalIntent == "reset" ? "標準状態へのリセット" : "設定の維持";
        return new StepReport { Handle = h, Succeeded = true,
            Message = mode + "を適用し、照合が一致しました(元の状態へ戻したわけではありません)。",
            Comparisons = comparisons, Outcome = outcome };
    }

    /// <summary>keep の用途キーは開始時に保存済みで、再開時はその値だけを使う。</summary>
    public void RegisterKeepPurposeKey(OperationHandle handle, string purposeKey)
    {
        // Only compares; nothing is written, and a missing or mismatched context throws from
        // KeepPurposeKeyFor.
        if (KeepPurposeKeyFor(handle) != purposeKey) throw new OperationRejectedException("永続化した用途キーは変更できません");
    }

    private string KeepPurposeKeyFor(OperationHandle h)
    {
        // The purpose key comes from the stored recovery context, not from the caller.
        var recovery = StrictJson.Parse<RecoveryContext>(_store.Read(ContextRef(h.Operation)));
        // Version, PC id and operation id must all match and the key must be non-empty; any
        // difference throws.
        if (recovery.Version != 1 || recovery.PcId != h.Operation.PcId || recovery.OperationId != h.Operation.OperationId
            || string.IsNullOrEmpty(recovery.KeepPurposeKey)) throw new OperationRejectedException("keep の用途キー記録が不一致です");
        _store.Layout.KeepRef(recovery.PcId, h.Operation.TargetNicIds[0], recovery.KeepPurposeKey); // 不正な値をここで遮断
        return recovery.KeepPurposeKey;
    }

    /// <summary>途中で止まった復元後の保存、または照合済み keep/reset の current/keep だけを再実行可能にする。</summary>
    public async Task<StepReport> RecoverFinalizationAsync(OperationHandle handle, bool restoreOriginal,
        CancellationToken ct)
    {
        using var _ = _lock.Enter(handle.Operation.PcId, RegistrationTimeout);
        RequireCurrent(handle);
        // The end of earlier writes is required before the state is even checked, so this throws
        // whenever no verifier is configured.
        await RequireTerminationAsync(handle, ct).ConfigureAwait(false);
        // Only interrupted states qualify; prepared, active and verified records are refused.
        if (handle.Operation.State is not ("applying" or "restoring" or "attention"))
            throw new OperationRejectedException("保存・整理の再開対象ではありません");
        // A restore intent can only be finished by restoring the original; with restoreOriginal
        // set, any intent is finished as a restore.
        if (!restoreOriginal && handle.Operation.FinalIntent == "restore")
            throw new OperationRejectedException("一時作業を維持確定へ読み替えません");
        var expected = restoreOriginal ? handle.Restore.Snapshots : handle.Operation.ExpectedSnapshots;
        // No mutation runs in this method, so the caller's token is passed through.
        var (verified, comparisons, actuals, detail) = await VerifyAsync(handle, expected, ct).ConfigureAwait(false);
        // Any verification failure here, including unread fields, is recorded with cause mismatch.
        if (!verified) return Attention(handle, "mismatch", detail, "保存・整理再開前の照合不一致", comparisons: comparisons);
        if (!restoreOriginal) return FinalizeKeep(handle, actuals, comparisons, null);
        WriteCurrentLatest(handle, actuals);
        var resolved = ResolveIncidents(handle, "再起動後の復元保存・整理を照合済み");
        resolved = Transition(resolved, resolved.Operation.State, "verifiedRestore");
        return new StepReport { Handle = resolved, Succeeded = true, Message = "復元後の保存・整理を完了しました", Comparisons = comparisons };
    }

    /// <summary>旧書込み処理の終了を確認できない限り、復元・解放へ進めない。</summary>
    private async Task RequireTerminationAsync(OperationHandle h, CancellationToken ct)
    {
        // A null verifier counts as unconfirmed.
        if (_terminationVerifier is null || !await _terminationVerifier.ConfirmTerminationAsync(h.Operation.OperationId, h.Operation.TargetNicIds, ct).ConfigureAwait(false))
            throw new OperationRejectedException("旧書込み処理の終了を確認できません。復元・解放は開始しません");
    }

    // ---------- 共通部 ----------

    private void RequireExpected(OperationHandle h, IReadOnlyList<NicSnapshot> expected, CaptureResult capture, string message)
    {
        foreach (var target in expected)
        {
            // SingleOrDefault throws if the capture holds the adapter twice; a missing adapter or
            // any scope field not matching rejects with the caller's message.
            var actual = capture.Snapshots.SingleOrDefault(s => s.NicId == target.NicId);
            if (actual is null || !_comparer.Compare(target, actual, Scope(h, target.NicId)).AllMatch)
                throw new OperationRejectedException(message);
        }
    }

    private void RequireRecoveryState(OperationHandle h, CaptureResult capture)
    {
        // An active record was fully applied and verified, so anything other than the targets
        // counts as an outside change.
        if (h.Operation.State == "active") { RequireExpected(h, h.Operation.ExpectedSnapshots, capture, "一時適用後に外部変更があり、復元を中断しました"); return; }
        foreach (var target in h.Operation.ExpectedSnapshots)
        {
            var actual = capture.Snapshots.SingleOrDefault(s => s.NicId == target.NicId);
            // Single throws if the restore record has no snapshot for the adapter.
            var originalSnapshot = h.Restore.Snapshots.Single(s => s.NicId == target.NicId);
            if (actual is null) throw new OperationRejectedException("復旧対象NICを取得できません");
            foreach (string field in Scope(h, target.NicId))
            {
                // For each scope field the live value may equal the planned target, the original,
                // or for address and route lists a mix of the two. Example: original addresses
                // {A}, target {B}, live {A,B} or {} is accepted as mid-change; live {C} is
                // refused.
                var plannedOwned = _comparer.Compare(target, actual, new[] { field }).AllMatch;
                var snapshotOwned = _comparer.Compare(originalSnapshot, actual, new[] { field }).AllMatch;
                if (!plannedOwned && !snapshotOwned && !IsPlannedIntermediateSet(originalSnapshot, target, actual, field))
                    throw new OperationRejectedException("外部変更または識別できない部分状態です。復旧範囲の再確認が必要です: " + field);
            }
        }
    }

    /// <summary>原状態と変更後状態の中間集合になっている項目だけを復旧扱いにする。</summary>
    private static bool IsPlannedIntermediateSet(NicSnapshot original, NicSnapshot target, NicSnapshot actual, string field)
    {
        // Each list entry becomes a key string, with addresses passed through
        // StateComparer.Normalize, so set membership compares normalized forms; route keys include
        // every listed route field.
        string Address(AddressSetting a) => $"{StateComparer.Normalize(a.Address)}/{a.PrefixLength}/{a.SkipAsSource}";
        string Route(RouteSetting r) => $"{StateComparer.Normalize(r.Destination)}/{r.PrefixLength}/{StateComparer.Normalize(r.NextHop)}/{r.Store}/{r.Metric}/{r.Publish}/{r.ValidLifetimeSeconds}/{r.PreferredLifetimeSeconds}";
        // Only the four manual address and route list fields can be intermediate; any other field
        // returns false.
        return field switch
        {
            "ipv4/ip/manualAddresses" => SetBounded(original.Ipv4.Ip.ManualAddresses, target.Ipv4.Ip.ManualAddresses, actual.Ipv4.Ip.ManualAddresses, Address),
            "ipv6/ip/manualAddresses" => SetBounded(original.Ipv6.Ip.ManualAddresses, target.Ipv6.Ip.ManualAddresses, actual.Ipv6.Ip.ManualAddresses, Address),
            "ipv4/ip/manualRoutes" => SetBounded(original.Ipv4.Ip.ManualRoutes, target.Ipv4.Ip.ManualRoutes, actual.Ipv4.Ip.ManualRoutes, Route),
            "ipv6/ip/manualRoutes" => SetBounded(original.Ipv6.Ip.ManualRoutes, target.Ipv6.Ip.ManualRoutes, actual.Ipv6.Ip.ManualRoutes, Route),
            _ => false,
        };
    }

    internal static bool SetBounded<T>(Item<List<T>> before, Item<List<T>> after, Item<List<T>> current, Func<T, string> key)
    {
        // If any of the three lists is unread, the field is not accepted.
        if (!before.IsKnown || !after.IsKnown || !current.IsKnown) return false;
        var b = before.Value.Select(key).ToHashSet(StringComparer.Ordinal);
        var a = after.Value.Select(key).ToHashSet(StringComparer.Ordinal);
        var c = current.Value.Select(key).ToHashSet(StringComparer.Ordinal);
        // The current set must lie within before ∪ after and keep every entry both share. Example:
        // before {A,B}, after {B,C}: {B}, {A,B} and {A,B,C} pass; {A} fails because shared B is
        // missing, and {B,D} fails because D is in neither.
        return c.IsSubsetOf(b.Union(a)) && b.Intersect(a).All(c.Contains);
    }

    /// <summary>
    /// Stored at ContextRef beside the operation record and carries the keep purpose key, which the
    /// operation record itself does not hold.
    /// </summary>
    public sealed record RecoveryContext
    {
        public int Version { get; init; } = 1;
        public required string PcId { get; init; }
        public required string OperationId { get; init; }
        public string? KeepPurposeKey { get; init; }
    }

    /// <summary>
    /// Returns the raw bytes read so callers can hand them to ReplaceIfUnchanged as the expected
    /// content. The handle is stale when the stored record, parsed and serialized again, differs
    /// from the handle's operation serialized the same way.
    /// </summary>
    private byte[] RequireCurrent(OperationHandle h)
    {
        // A handle from another PC is refused before storage is read.
        if (h.Operation.PcId != _identity.PcId) throw new OperationRejectedException("別PCの操作です");
        byte[] current = _store.Read(h.OperationRef);
        var parsed = StrictJson.ParseRecord(current) as OperationRecord;
        if (parsed is null || !StrictJson.SerializeToBytes(parsed).AsSpan().SequenceEqual(StrictJson.SerializeToBytes(h.Operation)))
            throw new OperationRejectedException("操作記録が更新されています。古いハンドルでは実行できません");
        return current;
    }

    /// <summary>
    /// Keyed by PC id and operation id, so each operation has exactly one context path.
    /// </summary>
    private static string ContextRef(OperationRecord op) => $"現在状態/{op.PcId}/再開用/{op.OperationId}.json";

    /// <summary>
    /// Two consecutive captures must agree on every target adapter before the later one is compared
    /// with the expected snapshots; a single capture is never judged on its own.
    /// </summary>
    private async Task<(bool Ok, IReadOnlyList<ComparisonResult> Comparisons, List<NicSnapshot> Actuals, string Detail)>
        VerifyAsync(OperationHandle h, IReadOnlyList<NicSnapshot> expected, CancellationToken ct)
    {
        // 期限枠には再取得の待ちも含める。
        var overall = Stopwatch.StartNew();
        CaptureResult? previous = null;
        while (true)
        {
            // Each attempt gets only what is left of VerifyWindow. Example: with 30 s and 500 ms,
            // the first capture ends at 0.2 s and sets previous, the second starts near 0.7 s with
            // about 29.3 s left, and if it agrees the result is decided there.
            var window = VerifyWindow - overall.Elapsed;
            if (window <= TimeSpan.Zero) return (false, Array.Empty<ComparisonResult>(), new(), "照合期限を超えました");
            // The linked source cancels the capture when the window ends or the caller cancels.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(window);
            CaptureResult current;
            try
            {
                // WaitAsync throws TimeoutException if the capture task has not finished within
                // the window, whether or not the reader honors its token.
                current = await _reader.CaptureAsync(h.Operation.TargetNicIds, deadline.Token).WaitAsync(window, ct).ConfigureAwait(false);
            }
            catch (TimeoutException) { return (false, Array.Empty<ComparisonResult>(), new(), "取得が照合期限内に完了しません"); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return (false, Array.Empty<ComparisonResult>(), new(), "取得が照合期限内に完了しません"); }
            if (previous is not null && StableEquals(h, previous, current))
            {
                var results = new List<ComparisonResult>();
                var actuals = new List<NicSnapshot>();
                foreach (var target in expected)
                {
                    // An expected adapter missing from the agreed capture fails at once with the
                    // results gathered so far.
                    var actual = current.Snapshots.FirstOrDefault(s => s.NicId == target.NicId);
                    if (actual is null) return (false, results, actuals, "対象NIC " + target.NicId + " を再取得できません");
                    actuals.Add(actual);
                    results.Add(_comparer.Compare(target, actual, Scope(h, target.NicId)));
                }
                var problems = results.SelectMany(c => c.Problems.Select(p => $"{c.NicId}:{p.Field}={p.Outcome}({p.Detail})")).ToList();
                // Detail lists each problem as adapter:field=outcome(detail), joined by
                // semicolons, and is empty on success.
                return (problems.Count == 0, results, actuals, problems.Count == 0 ? "" : string.Join("; ", problems));
            }
            previous = current;
            // This check catches a window that ran out during the capture; the check at the top of
            // the loop catches one that ran out during the delay.
            if (overall.Elapsed >= VerifyWindow) return (false, Array.Empty<ComparisonResult>(), new(), "再取得が安定しないため照合できません");
            // Task.Delay throws if the caller cancels.
            await Task.Delay(VerifyInterval, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Two captures agree when every target adapter is in both and no scope field differs where at
    /// least one capture read it.
    /// </summary>
    private bool StableEquals(OperationHandle h, CaptureResult a, CaptureResult b)
    {
        foreach (string nic in h.Operation.TargetNicIds)
        {
            var x = a.Snapshots.FirstOrDefault(s => s.NicId == nic);
            var y = b.Snapshots.FirstOrDefault(s => s.NicId == nic);
            // A field that neither capture could read also agrees, so the comparison can report it
            // as unknown instead of waiting out the window.
            if (x is null || y is null || _comparer.Compare(x, y, Scope(h, nic)).Problems
                .Any(p => SnapshotFields.IsKnown(x, p.Field) || SnapshotFields.IsKnown(y, p.Field))) return false;
        }
        return true;
    }

    /// <summary>
    /// First throws if the operation has no scope entry for the adapter.
    /// </summary>
    private static IReadOnlyList<string> Scope(OperationHandle h, string nicId)
        => h.Operation.ComparisonScope.First(s => s.NicId == nicId).Fields;

    /// <summary>
    /// Checks the from-state, bumps the revision by one, validates against the previous revision
    /// and writes only if storage still holds the handle's bytes; the returned handle keeps its
    /// incidents and restore record.
    /// </summary>
    private OperationHandle Transition(OperationHandle h, string from, string to)
    {
        if (h.Operation.State != from) throw new OperationRejectedException($"状態 {h.Operation.State} から {to} へは遷移できません(期待 {from})");
        var next = h.Operation with { State = to, Revision = h.Operation.Revision + 1, UpdatedAt = UtcStamp.Format(_clock.UtcNow) };
        var errors = RecordValidator.Validate(next, new ValidationContext { PreviousRevision = h.Operation.Revision });
        Require(errors, "操作記録");
        // RequireCurrent runs again here, so a record changed by another writer since the step
        // began is refused rather than overwritten.
        _store.ReplaceIfUnchanged(h.OperationRef, RequireCurrent(h), StrictJson.SerializeToBytes(next));
        return h with { Operation = next };
    }

    /// <summary>
    /// Unlike Transition there is no from-state check, so any state can move to attention.
    /// </summary>
    private StepReport Attention(OperationHandle h, string cause, string reason, string lastAction,
        MutationOutcome? outcome = null, IReadOnlyList<ComparisonResult>? comparisons = null)
    {
        // 事象として記録する。reason は利用者に見える具体文。
        var existing = h.Incidents.FirstOrDefault(i => i.Status == "unresolved" && i.Cause == cause);
        var incident = existing is null
            ? _incidents.Open(h.Operation.PcId, h.Operation.OperationId, h.Operation.TargetNicIds, cause, reason, h.RestoreRef, lastAction, _toolId, _toolVersion)
            : _incidents.Update(existing, lastAction, cause, reason);

        var op = h.Operation with
        {
            State = "attention", Revision = h.Operation.Revision + 1,
            UpdatedAt = UtcStamp.Format(_clock.UtcNow),
            IssueIds = h.Operation.IssueIds.Append(incident.IssueId).Distinct().ToList(),
        };
        var errors = RecordValidator.Validate(op, new ValidationContext { PreviousRevision = h.Operation.Revision });
        Require(errors, "操作記録");
        _store.ReplaceIfUnchanged(h.OperationRef, RequireCurrent(h), StrictJson.SerializeToBytes(op));
        // The handle's copy of the incident is replaced by the returned one, placed at the end.
        var handle = h with { Operation = op, Incidents = h.Incidents.Where(i => i.IssueId != incident.IssueId).Append(incident).ToList() };
        return new StepReport { Handle = handle, Succeeded = false, Message = reason, Comparisons = comparisons ?? Array.Empty<ComparisonResult>(), Outcome = outcome };
    }

    /// <summary>
    /// Each adapter's latest current record is replaced, then read back and compared by record id
    /// before the next adapter.
    /// </summary>
    private void WriteCurrentLatest(OperationHandle h, List<NicSnapshot> actuals)
    {
        foreach (var actual in actuals)
        {
            var record = CurrentFor(h, actual);
            Require(RecordValidator.Validate(record), "現在状態");
            string currentRef = _store.Layout.CurrentLatestRef(h.Operation.PcId, actual.NicId);
            _store.Replace(currentRef, StrictJson.SerializeToBytes(record));
            // 書込み後に読み戻して記録内容を確認する。
            if (StrictJson.ParseRecord(_store.Read(currentRef)) is not CurrentRecord back || back.RecordId != record.RecordId)
                throw new StorageException("現在状態の読戻しが一致しません");
        }
    }

    /// <summary>
    /// Each call takes a new record id and stamps UpdatedAt and VerifiedAt with the same time;
    /// Revision is 1.
    /// </summary>
    private CurrentRecord CurrentFor(OperationHandle h, NicSnapshot actual)
    {
        string now = UtcStamp.Format(_clock.UtcNow);
        return new CurrentRecord
        {
            SchemaVersion = ContractVersion.Current, RecordId = _ids.NewId(), PcId = h.Operation.PcId,
            OperationId = h.Operation.OperationId, Revision = 1, UpdatedAt = now, Kind = "current",
            FinalIntent = h.Operation.FinalIntent, VerifiedAt = now, Snapshot = actual,
            ToolId = _toolId, ToolVersion = _toolVersion,
        };
    }

    /// <summary>
    /// Incidents that resolve and delete leave the handle, ones that fail stay in the form
    /// ResolveAndDelete returns, and incidents not in unresolved status are dropped from the handle
    /// as well.
    /// </summary>
    private OperationHandle ResolveIncidents(OperationHandle h, string lastAction)
    {
        var remaining = new List<IncidentRecord>();
        foreach (var incident in h.Incidents.Where(i => i.Status == "unresolved"))
        {
            if (!_incidents.ResolveAndDelete(incident, lastAction, out var failed)) remaining.Add(failed);
        }
        return h with { Incidents = remaining };
    }

    /// <summary>
    /// Gathers all validation messages into one rejection that names the record kind.
    /// </summary>
    internal static void Require(IReadOnlyList<string> errors, string what)
    {
        if (errors.Count > 0) throw new OperationRejectedException(what + "が契約に合いません: " + string.Join("; ", errors));
    }
}
