/*
 * Pairs one custom field value with the operation a filter applies to it. Both properties raise
 * change notifications through ReactiveUI, so bound views refresh when either one is replaced.
 */
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.ViewModels;
using DesktopCoreLib.Domain.CustomFields.Models;
using ReactiveUI;

namespace IxleZo.Models.TaskModels.Filter;
internal class CustomFieldFilterM : ViewModelBase
{
    public CustomFieldFilterM()
    {
    }

    private CustomFieldValueM _custom_field_value;
    public CustomFieldValueM CustomFieldValue
    {
        get => _custom_field_value;
        set => this.RaiseAndSetIfChanged(ref _custom_field_value, value);
    }

    private CustomFieldFilterTypeOperationM _operation_type;
    public CustomFieldFilterTypeOperationM OperationType
    {
        get => _operation_type;
        set => this.RaiseAndSetIfChanged(ref _operation_type, value);
    }
}
