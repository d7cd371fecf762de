using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CerebellumRestLib.Models.JSON.Entities.V2;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.LocalizationService;
using DynamicData;

namespace IxleZo.Models.TaskModels.CustomFields;

/// <summary>
/// Поле типа список
/// </summary>
public class ListCustomFieldValueM : CustomFieldValueM {
    /// <summary>
    /// Значения из списка
    /// </summary>
    private ObservableCollection<string> _values;

    /// <summary>
    /// Поле типа список
    /// </summary>
    /// <param name="customField">Данные поля</param>
    public ListCustomFieldValueM(CustomFieldM customField) : base(customField) {
    }

    /// <summary>
    /// Значения из списка
    /// </summary>
    public ObservableCollection<string> Values {
        get => _values;
        set => OnPropertyChanged(ref _values, value, () => Values);
    }

    /// <summary>
    /// Устанавливает значение свойства Value полю и полю EditValue
    /// </summary>
    /// <param name="initValue">Значение свойст</param>
    /// <param name="taskM">Заявка,содержащая данное поле</param>
    public override async Task SetInitValue(object initValue, TaskM taskM) {
        
        // The choices are rebuilt on each init. A saved value that is no longer among the field's
        // allowed values is put first, so the current selection stays visible and selectable.
        Values = new();
        if (initValue != null
            && !string.IsNullOrWhiteSpace(initValue.ToString())
            && !CustomField.Values.Contains(initValue.ToString()))
        {
            Values.Add(initValue.ToString());
        }
        Values.AddRange(CustomField.Values);
        // The base call runs after Values is filled, so the list already holds the choices when
        // Value is set.
        await base.SetInitValue(initValue, taskM);
    }

    /// <summary>
    /// Возвращает строку ошибок, которая относится к полю columnName, если ошибки есть
    /// </summary>
    /// <param name="columnName">Название поля</param>
    /// <returns>Возвращает строку ошибок, которая относится к полю columnName, если ошибки есть</returns>
    public override string this[string columnName] {
        get {
            if (!IsVisible) {
                return null;
            }
            var errorMessage = "";
            if (columnName == "Value") {
                var str = Value != null ? Value.ToString() : "";

                if (CustomField.IsRequired) {
                    if (string.IsNullOrEmpty(str)) {
                        if (!InFilter) {
                            errorMessage += LocalizationService.Current["ConstraintFieldNotEmpty"] + System.Environment.NewLine;
                        } else {
                            return null;
                        }
                    }
                } else {
                    if (string.IsNullOrEmpty(str)) {
                        return null;
                    }
                }
                // A limit of zero means that limit is not set. Lengths are counted in UTF-16
                // characters of the text form.
                if (CustomField.MaxLength != 0 && CustomField.MaxLength < str.Length) {
                    errorMessage += LocalizationService.Current.Localize("ConstraintMaxLength",
                        CustomField.NameRus, CustomField.MaxLength) + System.Environment.NewLine;
                }
                if (CustomField.MinLength != 0 && CustomField.MinLength > str.Length) {
                    errorMessage += LocalizationService.Current.Localize("ConstraintMinLength",
                            CustomField.NameRus, CustomField.MinLength) + System.Environment.NewLine;
                }
            }
            return errorMessage;
        }
    }

    /// <summary>
    /// Значение в формате String
    /// </summary>
    public override string StringValue => "\"" + Value?.ToString().Replace('\\', '/').Replace("\"", "\\\"").Replace(System.Environment.NewLine, "<br>") + "\"";

    /// <summary>
    /// Ошибки
    /// </summary>
    public override string Error => this["Value"];
}
