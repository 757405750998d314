/*
 * Captures the state of the listed NICs asynchronously; the token can cancel it.
 */
using Privevio.NicState.Contracts;

namespace Privevio.NicState.Coordination;

/// <summary>NICの状態取得。</summary>
public interface INicStateReader
{
    Task<CaptureResult> CaptureAsync(IReadOnlyList<string> nicIds, CancellationToken cancellationToken);
}
