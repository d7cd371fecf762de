using System.IO;

namespace IxleZo.Abstractions;

/// <summary>
/// The platform window the shell presents, and the services it offers to modules.
/// </summary>
public interface IDesktopShell
{
    /// <summary>The shell's branded title. Modules title their own windows from this so they
    /// carry the same identity as the shell instead of a separate name.</summary>
    string DisplayName { get; }

    /// <summary>Present the main window (from the tray or a module).</summary>
    void ShowMainWindow();

    /// <summary>Minimize the main window out to the tray.</summary>
    void HideMainWindow();

    /// <summary>Exit the application.</summary>
    void Exit();

    /// <summary>
    /// The branded app icon as a freshly-readable stream, for a module that owns
    /// its own window. <b>Caller owns and must dispose it.</b>
    /// Returns null when the icon is not configured, so the caller may skip rather than
    /// crash.
    ///
    /// The stream carries the icon itself, so no framework type and no path crosses
    /// the assemblies.
    /// </summary>
    Stream? OpenBrandingIcon();

    /// <summary>
    /// Shell-owned secure storage. Tokens live here so no module
    /// re-implements crypto or persists a secret in plaintext.
    /// </summary>
    ISecureStore SecureStore { get; }

    /// <summary>Open a URL in the default browser.</summary>
    void OpenBrowser(string url);

    /// <summary>
    /// Run an action on the platform UI thread. A framework window must only be touched
    /// by its own UI thread — this is how a module gets there from another thread.
    /// </summary>
    void PostToUi(Action action);

    /// <summary>
    /// Locate a shipped configuration file by name. Returns null when it is not found.
    /// </summary>
    string? FindConfigPath(string fileName);

    /// <summary>
    /// Post a toast-style notification. The shell owns how one is shown;
    /// <paramref name="url"/> opens when the notification is clicked.
    /// </summary>
    void ShowNotification(string title, string body, string? url);

    bool IsAuthenticated { get; }

    bool IsDictationEnabled { get; }

    bool IsListening { get; }

    string? AccountEmail { get; }

    /// <summary>Fires when any of the state above changes.</summary>
    event EventHandler? StateChanged;

    void SetDictationEnabled(bool enabled);

    void StopListening();

    void ShowSettings();

    void SignOut();

    void OpenAccountPage();
}
