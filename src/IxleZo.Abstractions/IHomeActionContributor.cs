namespace IxleZo.Abstractions;

/// <summary>
/// A module that brings the Home screen something to do, without Home knowing
/// about the module.
/// </summary>
public interface IHomeActionContributor
{
    string Title { get; }

    /// <summary>
    /// Which built-in icon to draw, by kind name rather than an asset path.
    /// Null draws the default instead, so no module has to give one.
    /// </summary>
    string? IconKind => null;

    /// <summary>
    /// Whether the action can run right now. Home does not second-guess this.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Do it. Failure is the contributor's own to report.
    /// </summary>
    void Invoke();
}
