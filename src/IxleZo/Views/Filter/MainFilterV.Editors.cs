using Avalonia.Controls;
using Avalonia.Controls.Templates;
using DesktopCoreLib.Domain.TaskFilter.Models;

namespace IxleZo.Views.Filter;

/// <summary>
/// The value editors that BuildCustomFieldFilterRow names, one per custom-field kind: they are
/// the text box, list, check box and date pickers of the other MainFilterV pieces.
/// </summary>
public partial class MainFilterV
{
    private static Control CreateBarcodeValueEditor() => CreateValueTextBox();
    private static Control CreateTelephoneValueEditor() => CreateValueTextBox();
    private static Control CreateFloatValueEditor() => CreateValueTextBox();
    private static Control CreateStringValueEditor() => CreateValueTextBox();
    private static Control CreateIntValueEditor() => CreateValueTextBox();
    private static Control CreateTextValueEditor() => CreateValueTextBox();
    private static Control CreateListValueEditor() => CreateValueComboBox();
    private static Control CreateBoolValueEditor() => CreateValueCheckBox();
    private static Control CreateDateValueEditor() => (Control)XamlClosure_68.Build_24(null);
    private static Control CreateDateOnlyValueEditor() => (Control)XamlClosure_68.Build_25(null);

    /// <summary>
    /// Gives the lists of MainFilterV.axaml their item templates.
    /// </summary>
    private void SetTemplates()
    {
        this.FindControl<ItemsControl>("StagesList").ItemTemplate = CreateColoredCheckItemTemplate();
        this.FindControl<ItemsControl>("PrioritiesList").ItemTemplate = CreateCheckItemTemplate();
        this.FindControl<ItemsControl>("OrgsList").ItemTemplate = CreateNamedCheckItemTemplate();
        this.FindControl<ItemsControl>("PerformersList").ItemTemplate = CreateNamedCheckItemTemplate();
        this.FindControl<ItemsControl>("ContractsList").ItemTemplate = CreateNamedCheckItemTemplate();
        this.FindControl<ItemsControl>("WorkTypesList").DataTemplates.Add(
            new FuncDataTemplate<FilterItemM>((_, _) => (Control)XamlClosure_68.Build_26(null)));
        this.FindControl<ItemsControl>("CustomFieldsList").ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildCustomFieldFilterRow());
        this.FindControl<ItemsControl>("SchedulesList").ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)XamlClosure_68.Build_31(null));
    }
}
