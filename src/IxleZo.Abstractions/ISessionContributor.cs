namespace IxleZo.Abstractions;

/// <summary>
/// A module that shows its own state in the footer, without the footer knowing about the
/// module.
/// </summary>
public interface ISessionContributor
{
    /// <summary>The footer's text, already worded — nothing here decides copy.</summary>
    string StatusText { get; }

    /// <summary>Fires when <see cref="StatusText"/> changes, so the footer redraws
    /// without anything asking.</summary>
    event EventHandler? Changed;
}
