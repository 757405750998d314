/*
 * Per-PC lock entered with a timeout; disposing the returned handle releases it.
 */
namespace Privevio.NicState.Coordination;

/// <summary>PC単位の排他。</summary>
public interface ILocalRegistrationLock
{
    IDisposable Enter(string pcId, TimeSpan timeout);
}
