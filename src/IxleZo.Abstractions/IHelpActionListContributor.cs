namespace IxleZo.Abstractions;

/// <summary>
/// A module that brings its own whole list.
///
/// Distinct from <see cref="IHomeActionContributor"/> on purpose: that one is one
/// button, this is a section. Every entry is still a plain contributor; this is the
/// same button list, just with a heading over it.
/// </summary>
public interface IHelpActionListContributor
{
    IReadOnlyList<IHomeActionContributor> HelpActions { get; }
}
