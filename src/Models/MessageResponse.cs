namespace Melnoren.Models;

/// <summary>
/// The JSON error body of a service: <c>{"code": "...", "message": "..."}</c>.
/// </summary>
internal class MessageResponse
{
    public string? Code { get; set; }

    public string? Message { get; set; }

    /// <exception cref="UncaughtException">Always, with this code and message</exception>
    public void ThrowUncaughtException()
        => throw new UncaughtException(Code ?? string.Empty, Message ?? string.Empty);
}
