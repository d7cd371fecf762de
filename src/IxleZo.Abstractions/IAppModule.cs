namespace IxleZo.Abstractions;

/// <summary>
/// A launchable application hosted inside the shell.
/// </summary>
public interface IAppModule
{
    /// <summary>Menu label.</summary>
    string Name { get; }
}
