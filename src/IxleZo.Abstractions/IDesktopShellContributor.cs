namespace IxleZo.Abstractions;

/// <summary>
/// Houses a band of the window and owns it; the window is just where that band
/// gets drawn.
/// </summary>
public interface IDesktopShellContributor
{
    /// <summary>
    /// True for a band that holds the window open for whatever it hosts. Closing the
    /// window hides it instead of exiting. A band with no such requirement leaves this
    /// false and the window closes as normal.
    /// </summary>
    bool HideMainWindowOnClose { get; }

    void Start(IDesktopShell shell);
}

/// <summary>
/// A field on the shell's settings screen.
/// </summary>
public interface ISettingsFieldContributor
{
    /// <summary>The label beside the field.</summary>
    string Label { get; }

    /// <summary>Its current value.</summary>
    string Value { get; }

    /// <summary>
    /// Fires when the value changes, so an open window can show the change
    /// straight away rather than holding a copy of what the value was.
    /// </summary>
    event EventHandler? Changed;
}
