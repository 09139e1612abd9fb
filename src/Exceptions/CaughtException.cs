namespace Melnoren.Exceptions;

/// <summary>
/// An expected error with a code and a message that can be shown to the user.
/// </summary>
public class CaughtException : Exception
{
    /// <param name="code">Error code</param>
    /// <param name="message">Error message</param>
    public CaughtException(string code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// Error code
    /// </summary>
    public string Code { get; }
}
