namespace ExamSystem.Contracts;

/// <summary>
/// Every read failure surfaces as this type with a message meant for the user. The underlying
/// exception, if there is one, is kept as the inner exception.
/// </summary>
public sealed class ServerInfoFileException(string message, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>True when the file is there and intact but locked with a
    /// password and none (or the wrong one) was supplied.</summary>
    public bool NeedsPassphrase { get; init; }
}
