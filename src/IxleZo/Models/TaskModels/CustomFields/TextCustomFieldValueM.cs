using DesktopCoreLib.Models.TaskModels;

namespace IxleZo.Models.TaskModels.CustomFields;

/// <summary>
/// Поле типа многострочный текст: the string field's rules, shown in a multi-line box.
/// </summary>
public class TextCustomFieldValueM : StringCustomFieldValueM {
    public TextCustomFieldValueM(CustomFieldM customField) : base(customField) {
    }
}
