/*
 * Supplies the current time as a UTC DateTimeOffset.
 */
namespace Privevio.NicState.Storage;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
