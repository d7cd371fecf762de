namespace IxleZo.Abstractions;

/// <summary>
/// A module that gives Home something to show on it, without Home knowing the module
/// is there — the same inversion <see cref="IHomeActionContributor"/> is, for
/// something that shows rather than does.
/// </summary>
public interface IHomeStatusContributor
{
    /// <summary>What the value is.</summary>
    string Label { get; }

    /// <summary>
    /// What it shows right now.
    /// </summary>
    string Value { get; }

    /// <summary>Fires when <see cref="Value"/> changes.</summary>
    event EventHandler? Changed;
}
