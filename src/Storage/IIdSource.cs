/*
 * Produces a new identifier string on each call.
 */
namespace Privevio.NicState.Storage;

/// <summary>ID生成。</summary>
public interface IIdSource
{
    string NewId();
}
