/*
 * Runs a mutation plan asynchronously, given user cancellation and a termination grace period.
 */
using Privevio.NicState.Contracts;

namespace Privevio.NicState.Coordination;

/// <summary>変更計画の実行。</summary>
public interface IMutationExecutor
{
    Task<MutationOutcome> ExecuteAsync(MutationPlan plan, CancellationToken userCancel, TimeSpan terminationGrace);
}
