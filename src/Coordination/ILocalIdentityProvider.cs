/*
 * Supplies this machine's identifier as a single read-only string.
 */
namespace Privevio.NicState.Coordination;

/// <summary>このPCの識別子。</summary>
public interface ILocalIdentityProvider
{
    string PcId { get; }
}
