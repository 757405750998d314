/*
 * Records an operation ID together with the NIC IDs it targets.
 */
namespace Privevio.NicState.Coordination;

/// <summary>操作の登録。</summary>
public interface IOperationProcessRegistration
{
    void RegisterOperation(string operationId, IReadOnlyList<string> targetNicIds);
}
