/*
 * Builds the Settings screen state once, in the constructor: it copies the app identity, derives a
 * storage label from an optional capability, and wraps each module that is an
 * ISettingsFieldContributor in a SettingsFieldItem. Only the items change after that.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using IxleZo.Abstractions;
using IxleZo.Services;

namespace IxleZo.ViewModels;

/// <summary>
/// Backs the Settings view: app identity (read-only), the secure storage status
/// and the settings contributed by modules.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    public SettingsViewModel(AppIdentity identity, SecureStoreCapability? capability = null,
        IEnumerable<IAppModule>? modules = null)
    {
        AppId = identity.AppId;
        DisplayName = identity.DisplayName;
        // A null capability counts as unavailable, so the label reads "Secure storage:
        // unavailable" and the provider is never shown.
        var available = capability?.IsAvailable ?? false;
        var provider = capability?.Provider ?? "unavailable";
        SecureStorageLabel = available ? $"Secure storage: {provider}" : "Secure storage: unavailable";
        // Module-contributed settings live in the shared Settings form. Wrap each
        // one so the item owns its value; the view binds display + input from the item.
        ExtraFields = (modules ?? [])
            .OfType<ISettingsFieldContributor>()
            .Select(field =>
            {
                var item = new SettingsFieldItem(field);
                // The handler captures the item, so the field keeps it alive.
                field.Changed += (_, _) => item.Refresh();
                return item;
            })
            .ToList();
    }

    public string DisplayName { get; }
    public string AppId { get; }
    public string SecureStorageLabel { get; }

    /// <summary>Module-contributed settings, bound as a list in the Settings form.</summary>
    public IReadOnlyList<SettingsFieldItem> ExtraFields { get; }

    /// <summary>
    /// ExtraFields never changes after construction, so this needs no change notification.
    /// </summary>
    public bool HasExtraFields => ExtraFields.Count > 0;
}
