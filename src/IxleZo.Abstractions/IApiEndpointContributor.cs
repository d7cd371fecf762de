namespace IxleZo.Abstractions;

/// <summary>
/// A module that has a base URL for its own API.
///
/// <see cref="BaseUrl"/> is the address the module is using right now.
/// <see cref="Changed"/> fires when that address changes.
/// </summary>
public interface IApiEndpointContributor
{
    string BaseUrl { get; }

    event EventHandler? Changed;
}
