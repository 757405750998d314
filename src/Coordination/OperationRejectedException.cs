namespace Privevio.NicState.Coordination;

/// <summary>
/// Rejection of an operation before it begins.
/// </summary>
public sealed class OperationRejectedException : Exception
{
    /// <summary>
    /// Takes only a message; no inner exception is attached.
    /// </summary>
    public OperationRejectedException(string message) : base(message) { }
}
