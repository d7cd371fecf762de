/*
 * Sealed exception type holding a message and, optionally, the underlying cause.
 */
namespace LorveTor.Core.Hotkeys;

public sealed class HotkeyRegistrationException : global::System.Exception
{
    public HotkeyRegistrationException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the original failure reachable through InnerException.
    /// </summary>
    public HotkeyRegistrationException(string message, global::System.Exception innerException)
        : base(message, innerException)
    {
    }
}
