/*
 * Drives OperationCoordinator end to end against a Rig that holds a file store and
 * SimulatedNicHost, and checks both the operation states and which record files exist. The cases
 * follow the lifecycle: prepare writes the restore, context and operation records; apply moves to
 * Active for a temporary change or straight to VerifiedKeep for keep and reset; restore returns to
 * VerifiedRestore; and Complete removes the working records. Further cases cover start-up
 * detection, rejected requests, outside changes, failed verification and its incidents, recovery
 * of interrupted keeps, and refused outdated handles.
 */
using Privevio.NicState.Contracts;
using Privevio.NicState.Coordination;
using Privevio.NicState.Json;
using Privevio.NicState.Storage;
using Privevio.NicState.Stubs;

namespace Privevio.NicState.Tests;

public class CoordinatorTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own rig and store.
    /// </summary>
    private readonly Rig _rig = new();
    private readonly OperationCoordinator _coordinator;
    private static readonly CancellationToken None = CancellationToken.None;

    public CoordinatorTests() => _coordinator = _rig.Coordinator();

    private StorageLayout Layout => _rig.Store.Layout;
    /// <summary>
    /// Built by hand from folder names rather than through StorageLayout, so the tests also pin
    /// down the context file's path.
    /// </summary>
    private string ContextRef(OperationHandle h) => $"現在状態/{_rig.PcId}/再開用/{h.Operation.OperationId}.json";
    /// <summary>
    /// Reads the host's live state on every access, not a copy taken earlier.
    /// </summary>
    private Ip4Of Ipv4 => new(_rig.Host.Snapshot(_rig.NicId).Ipv4);
    private sealed record Ip4Of(SnapshotFamily4 Family)
    {
        public bool Dhcp => Family.Ip.Dhcp.Value;
        /// <summary>
        /// Only the address strings are kept, so prefix lengths are not checked.
        /// </summary>
        public string[] Addresses => [.. Family.Ip.ManualAddresses.Value!.Select(a => a.Address)];
    }

    [Fact]
    public async Task Prepare_saves_the_restore_point_context_and_prepared_operation()
    {
        var handle = await _coordinator.PrepareAsync(_rig.Request(FinalIntents.Restore), None);

        Assert.Equal(OperationStates.Prepared, handle.Operation.State);
        Assert.IsType<RestoreRecord>(StrictJson.ParseRecord(_rig.Store.Read(handle.RestoreRef)));
        Assert.True(_rig.Store.Exists(ContextRef(handle)));
        // Reopening from the saved operation file gives byte-identical JSON, which relies on
        // StrictJson writing the same bytes for the same record.
        Assert.Equal(StrictJson.SerializeToBytes(handle.Operation), StrictJson.SerializeToBytes(_coordinator.Reopen(handle.OperationRef).Operation));
        Assert.Contains(handle.Operation.OperationId, _rig.Host.RegisteredOperations.Keys);
        // Preparing registers the operation with the host but leaves the NIC itself unchanged.
        Assert.True(Ipv4.Dhcp);
    }

    [Fact]
    public async Task Temporary_change_applies_restores_and_completes()
    {
        var handle = await _coordinator.PrepareAsync(_rig.Request(FinalIntents.Restore), None);

        // Apply switches the NIC to the request's static address, and the operation stays Active
        // while the change is temporary.
        var applied = await _coordinator.ApplyAsync(handle, None);
        Assert.True(applied.Succeeded, applied.Message);
        Assert.Equal(OperationStates.Active, applied.Handle.Operation.State);
        Assert.False(Ipv4.Dhcp);
        Assert.Equal(["192.0.2.10"], Ipv4.Addresses);

        // Restore brings DHCP back with no manual address and records Restore as the final intent
        // in the latest current record.
        var restored = await _coordinator.RestoreAsync(applied.Handle, None);
        Assert.True(restored.Succeeded, restored.Message);
        Assert.Equal(OperationStates.VerifiedRestore, restored.Handle.Operation.State);
        Assert.True(Ipv4.Dhcp);
        Assert.Empty(Ipv4.Addresses);
        var current = Assert.IsType<CurrentRecord>(StrictJson.ParseRecord(_rig.Store.Read(Layout.CurrentLatestRef(_rig.PcId, _rig.NicId))));
        Assert.Equal(FinalIntents.Restore, current.FinalIntent);

        // Complete deletes the operation and its resume context but keeps the restore point.
        _coordinator.Complete(restored.Handle);
        Assert.False(_rig.Store.Exists(handle.OperationRef));
        Assert.False(_rig.Store.Exists(ContextRef(handle)));
        Assert.True(_rig.Store.Exists(handle.RestoreRef));
    }

    [Fact]
    public async Task Keep_writes_keep_records_under_its_purpose_key_and_reset_writes_none()
    {
        // A keep is final at apply time: it reaches VerifiedKeep and writes a keep record under
        // the purpose key.
        var keep = await _coordinator.ApplyAsync(await _coordinator.PrepareAsync(_rig.Request(FinalIntents.Keep, key: "office"), None), None);
        Assert.Equal(OperationStates.VerifiedKeep, keep.Handle.Operation.State);
        Assert.True(_rig.Store.Exists(Layout.KeepRef(_rig.PcId, _rig.NicId, "office")));
        // Registering the same key again is accepted, and a different key is refused.
        _coordinator.RegisterKeepPurposeKey(keep.Handle, "office");
        Assert.Throws<OperationRejectedException>(() => _coordinator.RegisterKeepPurposeKey(keep.Handle, "other"));
        _coordinator.Complete(keep.Handle);

        // Reset targets the state of a newly added adapter and ends as VerifiedKeep like keep, but
        // it takes no purpose key.
        var reset = await _coordinator.ApplyAsync(await _coordinator.PrepareAsync(_rig.Request(FinalIntents.Reset, build: s => Rig.Fresh(s.NicId)), None), None);
        Assert.Equal(OperationStates.VerifiedKeep, reset.Handle.Operation.State);
        Assert.Throws<OperationRejectedException>(() => _coordinator.RegisterKeepPurposeKey(reset.Handle, "x"));
        // The keep folder still holds only the office record, so reset wrote no keep record of its
        // own.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(_rig.Store.Layout.ResolveInside(Layout.KeepRef(_rig.PcId, _rig.NicId, "office")))!));
        Assert.Equal(FinalIntents.Reset, Assert.IsType<CurrentRecord>(StrictJson.ParseRecord(_rig.Store.Read(Layout.CurrentLatestRef(_rig.PcId, _rig.NicId)))).FinalIntent);
    }

    [Fact]
    public async Task Start_up_finds_unfinished_work_and_unreadable_records_and_reopens()
    {
        var handle = await _coordinator.PrepareAsync(_rig.Request(FinalIntents.Restore), None);
        // A second prepare for the same NIC is refused while the first one is unfinished.
        await Assert.ThrowsAsync<OperationRejectedException>(() => _coordinator.PrepareAsync(_rig.Request(FinalIntents.Restore), None));
        // A truncated JSON file placed in the operation folder must be reported, not hidden and
        // not thrown on.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(_rig.Store.Layout.ResolveInside(handle.OperationRef))!, "broken.json"), "{");

        // A new coordinator over the same store plays the part of a restart.
        var restarted = _rig.Coordinator();
        // Detection returns the prepared operation as unfinished and the broken file as
        // unreadable.
        var (unfinished, unreadable) = restarted.DetectUnfinished();

        Assert.Equal(handle.OperationRef, Assert.Single(unfinished).Ref);
        Assert.Contains("broken.json", Assert.Single(unreadable));
        var other = _rig.Host.AddAdapter(Guid.NewGuid().ToString(), "別のNIC").NicId;
        var otherRequest = _rig.Request(FinalIntents.Restore) with { NicIds = [other], ComparisonScope = new Dictionary<string, IReadOnlyList<string>> { [other] = Rig.Scope } };
        // After the restart, even a different NIC is refused while unfinished work is pending.
        await Assert.ThrowsAsync<OperationRejectedException>(() => restarted.PrepareAsync(otherRequest, None));
        // The unfinished operation is picked up again by reopening its reference and applying it.
        var applied = await restarted.ApplyAsync(restarted.Reopen(unfinished[0].Ref), None);
        Assert.Equal(OperationStates.Active, applied.Handle.Operation.State);
    }

    [Fact]
    public async Task Prepare_refuses_bad_requests()
    {
        var good = _rig.Request(FinalIntents.Restore);
        // Each request breaks one rule: an unknown intent, no NIC, 33 NICs, the known ID in upper
        // case, a keep built without a key, an unregistered NIC, or an empty scope.
        OperationRequest[] bad =
        [
            good with { FinalIntent = "forever" },
            good with { NicIds = [] },
            good with { NicIds = [.. Enumerable.Range(0, 33).Select(_ => Guid.NewGuid().ToString())] },
            good with { NicIds = [_rig.NicId.ToUpperInvariant()] },
            _rig.Request(FinalIntents.Keep),
            good with { NicIds = [Guid.NewGuid().ToString()] },
            good with { ComparisonScope = new Dictionary<string, IReadOnlyList<string>>() },
        ];
        foreach (var request in bad)
            await Assert.ThrowsAsync<OperationRejectedException>(() => _coordinator.PrepareAsync(request, None));
        // A purpose key containing a slash fails with ArgumentException instead of
        // OperationRejectedException.
        await Assert.ThrowsAsync<ArgumentException>(() => _coordinator.PrepareAsync(_rig.Request(FinalIntents.Keep, key: "bad/key"), None));

        // An Unknown DHCP item within the scope blocks prepare, the error names the field, and no
        // operation is left behind.
        _rig.Host.Replace(Rig.WithIp4(_rig.Host.Snapshot(_rig.NicId), ip => ip with { Dhcp = Item<bool>.Unknown("取得失敗") }));
        var error = await Assert.ThrowsAsync<OperationRejectedException>(() => _coordinator.PrepareAsync(good, None));
        Assert.Contains(ComparisonFields.Ipv4Dhcp, error.Message);
        Assert.Empty(_coordinator.DetectUnfinished().Unfinished);
    }

    [Fact]
    public async Task Outside_change_after_prepare_refuses_the_apply()
    {
        var handle = await _coordinator.PrepareAsync(_rig.Request(FinalIntents.Restore), None);
        // An address added outside the library after prepare makes apply refuse, and the stored
        // operation stays Prepared.
        _rig.Host.Replace(Rig.WithIp4(_rig.Host.Snapshot(_rig.NicId), ip => ip with { ManualAddresses = Item<List<AddressSetting>>.Known([Rig.Address("192.0.2.99")]) }));

        await Assert.ThrowsAsync<OperationRejectedException>(() => _coordinator.ApplyAsync(handle, None));
        Assert.Equal(OperationStates.Prepared, _coordinator.Reopen(handle.OperationRef).Operation.State);
    }

    [Fact]
    public async Task Failed_verification_opens_an_incident_that_restore_resolves()
    {
        // The expected state includes a bridge that the simulated host never creates, so
        // verification after apply must fail.
        var handle = await _coordinator.PrepareAsync(_rig.Request(FinalIntents.Restore, build: Rig.Bridged, scope: Rig.BridgeScope), None);

        var applied = await _coordinator.ApplyAsync(handle, None);

        Assert.False(applied.Succeeded);
        Assert.Equal(OperationStates.Attention, applied.Handle.Operation.State);
        // The failure opens exactly one unresolved Mismatch incident whose reason mentions the
        // bridge.
        var incident = Assert.Single(_coordinator.Reopen(handle.OperationRef).Incidents);
        Assert.Equal((IncidentStatuses.Unresolved, IncidentCauses.Mismatch), (incident.Status, incident.Cause));
        Assert.Contains("bridge", incident.Reason);

        // Restore is refused by a coordinator built with withVerifier false and by the handle from
        // before apply; a handle reopened from the store is accepted.
        await Assert.ThrowsAsync<OperationRejectedException>(() => _rig.Coordinator(withVerifier: false).RestoreAsync(applied.Handle, None));
        await Assert.ThrowsAsync<OperationRejectedException>(() => _coordinator.RestoreAsync(handle, None));
        var restored = await _coordinator.RestoreAsync(_coordinator.Reopen(handle.OperationRef), None);

        // Restoring resolves and deletes the incident and turns DHCP back on.
        Assert.Equal(OperationStates.VerifiedRestore, restored.Handle.Operation.State);
        Assert.Empty(restored.Handle.Incidents);
        Assert.False(_rig.Store.Exists(Layout.IncidentRef(_rig.PcId, incident.IssueId)));
        Assert.True(Ipv4.Dhcp);
    }

    [Fact]
    public async Task A_field_unreadable_after_the_change_is_recorded_as_unknown_state()
    {
        // Swaps in an executor that leaves IPv4 DHCP Unknown after applying, so the check after
        // the change cannot read it.
        var coordinator = _rig.Coordinator(executor: new LeavesDhcpUnreadable(_rig.Host));
        var applied = await coordinator.ApplyAsync(await coordinator.PrepareAsync(_rig.Request(FinalIntents.Restore), None), None);

        Assert.Equal(OperationStates.Attention, applied.Handle.Operation.State);
        // An unreadable field opens an UnknownState incident rather than a Mismatch, and the
        // message names the field.
        Assert.Equal(IncidentCauses.UnknownState, Assert.Single(applied.Handle.Incidents).Cause);
        Assert.Contains(ComparisonFields.Ipv4Dhcp, applied.Message);
    }

    /// <summary>変更を当てたあと、IPv4 の DHCP を読めない状態にする実行役。</summary>
    private sealed class LeavesDhcpUnreadable(SimulatedNicHost host) : IMutationExecutor
    {
        public async Task<MutationOutcome> ExecuteAsync(MutationPlan plan, CancellationToken userCancel, TimeSpan terminationGrace)
        {
            // The plan runs on the host first, and the host's outcome is returned unchanged, so
            // only the later check sees the unreadable item.
            var outcome = await host.ExecuteAsync(plan, userCancel, terminationGrace);
            host.Replace(Rig.WithIp4(host.Snapshot(plan.NicId), ip => ip with { Dhcp = Item<bool>.Unknown("読めない") }));
            return outcome;
        }
    }

    [Fact]
    public async Task Interrupted_keep_is_finalized_once_the_live_state_matches()
    {
        // A keep whose bridge never appears stops in Attention.
        var keep = await _coordinator.ApplyAsync(await _coordinator.PrepareAsync(_rig.Request(FinalIntents.Keep, "office", Rig.Bridged, Rig.BridgeScope), None), None);
        Assert.Equal(OperationStates.Attention, keep.Handle.Operation.State);

        // Recovery without restoring checks the live state again and fails while it still differs.
        var stillWrong = await _coordinator.RecoverFinalizationAsync(keep.Handle, restoreOriginal: false, None);
        Assert.False(stillWrong.Succeeded);
        _rig.Host.Replace(Rig.Bridged(_rig.Host.Snapshot(_rig.NicId)));
        // Once the live NIC is made bridged outside the library, recovery finalizes the keep,
        // writes its record and clears the incidents.
        var recovered = await _coordinator.RecoverFinalizationAsync(stillWrong.Handle, restoreOriginal: false, None);

        Assert.Equal(OperationStates.VerifiedKeep, recovered.Handle.Operation.State);
        Assert.True(_rig.Store.Exists(Layout.KeepRef(_rig.PcId, _rig.NicId, "office")));
        Assert.Empty(_rig.Store.List(Layout.IncidentsDirRef(_rig.PcId)));
        _coordinator.Complete(recovered.Handle);
    }

    [Fact]
    public async Task Recovery_never_keeps_a_temporary_change_and_stale_handles_are_refused()
    {
        var handle = await _coordinator.PrepareAsync(_rig.Request(FinalIntents.Restore, build: Rig.Bridged, scope: Rig.BridgeScope), None);
        var attention = await _coordinator.ApplyAsync(handle, None);

        // A restore-intent operation in Attention cannot be finalized by keeping its current
        // state.
        await Assert.ThrowsAsync<OperationRejectedException>(() => _coordinator.RecoverFinalizationAsync(attention.Handle, restoreOriginal: false, None));
        // The handle from before apply is refused, and Complete is refused while the operation is
        // in Attention.
        await Assert.ThrowsAsync<OperationRejectedException>(() => _coordinator.ApplyAsync(handle, None));
        Assert.Throws<OperationRejectedException>(() => _coordinator.Complete(attention.Handle));
    }

    [Fact]
    public async Task Incidents_open_update_read_resolve_and_delete()
    {
        var handle = await _coordinator.PrepareAsync(_rig.Request(FinalIntents.Restore), None);
        var incidents = _coordinator.Incidents;

        // A 300-character reason is cut to exactly MaxReasonLength.
        var opened = incidents.Open(_rig.PcId, handle.Operation.OperationId, [_rig.NicId], IncidentCauses.Mismatch, new string('差', 300),
            handle.RestoreRef, "記録", ToolIds.HikariDenwaNicManager, "1.0.0");
        Assert.Equal(ContractLimits.MaxReasonLength, opened.Reason.Length);
        // Update raises the revision to 2, and TryRead then returns that revision from the store.
        var updated = incidents.Update(opened, "再確認", IncidentCauses.UnknownState, "未取得");
        var read = incidents.TryRead(_rig.PcId, opened.IssueId);

        Assert.Equal((2L, IncidentCauses.UnknownState), (read!.Revision, read.Cause));
        // An unknown issue ID reads as null rather than throwing.
        Assert.Null(incidents.TryRead(_rig.PcId, Guid.NewGuid().ToString()));
        // Resolving writes revision 3 with pending-delete status and then removes the file, so the
        // next read is null.
        Assert.True(incidents.ResolveAndDelete(updated, "解決", out var resolved));
        Assert.Equal((IncidentStatuses.ResolvedPendingDelete, 3L), (resolved.Status, resolved.Revision));
        Assert.Null(incidents.TryRead(_rig.PcId, opened.IssueId));
    }
}
