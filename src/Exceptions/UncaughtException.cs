namespace Melnoren.Exceptions;

/// <summary>
/// An error with a code and a message, raised by a misconfiguration or passed on from another service.
/// </summary>
public class UncaughtException : Exception
{
    /// <param name="code">Error code</param>
    /// <param name="message">Error message</param>
    public UncaughtException(string code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// Error code
    /// </summary>
    public string Code { get; }
}
