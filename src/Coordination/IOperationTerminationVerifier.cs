/*
 * Asynchronously reports whether an operation on the given NICs is confirmed as terminated.
 */
namespace Privevio.NicState.Coordination;

/// <summary>操作の終了確認。</summary>
public interface IOperationTerminationVerifier
{
    Task<bool> ConfirmTerminationAsync(string operationId, IReadOnlyList<string> targetNicIds, CancellationToken cancellationToken);
}
