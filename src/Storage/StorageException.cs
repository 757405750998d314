namespace Privevio.NicState.Storage;

public class StorageException : Exception
{
    public StorageException(string message) : base(message) { }
    public StorageException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// A separate type lets callers retry a name collision without also swallowing other storage
/// failures.
/// </summary>
public sealed class RecordExistsException : StorageException
{
    public RecordExistsException(string message) : base(message) { }
}
