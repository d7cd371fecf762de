/*
 * One module-contributed field on the Settings screen: it shows the field's label and re-reads its
 * value when Refresh is called (SettingsViewModel calls it on the field's Changed).
 */
using CommunityToolkit.Mvvm.ComponentModel;
using IxleZo.Abstractions;

namespace IxleZo.ViewModels;

public sealed partial class SettingsFieldItem : ObservableObject
{
    private readonly ISettingsFieldContributor _field;

    [ObservableProperty]
    private string _value;

    public SettingsFieldItem(ISettingsFieldContributor field)
    {
        _field = field;
        _value = field.Value;
    }

    public string Label => _field.Label;

    public void Refresh() => Value = _field.Value;
}
