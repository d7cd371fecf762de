using System.Text.RegularExpressions;
using CerebellumRestLib.Models.JSON.Entities.V2;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.LocalizationService;

namespace IxleZo.Models.TaskModels.CustomFields;

/// <summary>
/// Поле типа строка
/// </summary>
public class StringCustomFieldValueM : CustomFieldValueM {
    /// <summary>
    /// Поле типа строка
    /// </summary>
    /// <param name="customField">Данные поля</param>
    public StringCustomFieldValueM(CustomFieldM customField) : base(customField) {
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
                // Text fields are not validated at all inside a filter.
                if (InFilter) {
                    return null;
                }
                var str = Value != null ? Value.ToString() : "";
                if (CustomField.IsRequired) {
                    if (string.IsNullOrEmpty(str)) {
                        errorMessage += LocalizationService.Current["ConstraintFieldNotEmpty"] + System.Environment.NewLine;
                    }
                }
                else {
                    if (string.IsNullOrEmpty(str)) {
                        return null;
                    }
                }
                if (CustomField.MaxLength != 0 && CustomField.MaxLength < str.Length) {
                    errorMessage += LocalizationService.Current.Localize("ConstraintMaxLength",
                        CustomField.NameRus, CustomField.MaxLength) + System.Environment.NewLine;
                }
                if (CustomField.MinLength != 0 && CustomField.MinLength > str.Length) {
                    errorMessage += LocalizationService.Current.Localize("ConstraintMinLength",
                            CustomField.NameRus, CustomField.MinLength) + System.Environment.NewLine;
                }
                if (!string.IsNullOrEmpty(CustomField.Regexp)) {
                    // Slashes around the pattern, as in "/\d+/", are stripped so it can be given
                    // in that style. The regex is rebuilt on every check.
                    var r = new Regex(CustomField.Regexp.Trim('/'));
                    if (!r.IsMatch(str)) {
                        errorMessage += LocalizationService.Current.Localize("ConstraintRegEx",
                            CustomField.NameRus) + System.Environment.NewLine;
                    } else {
                        // IsMatch is enough to find the pattern anywhere in the text, so the
                        // pattern must also match the whole text. With "\d+", "12a" matches only
                        // "12" and is rejected.
                        var m = Regex.IsMatch(str, @"\A(?:" + CustomField.Regexp.Trim('/') + @")\z");
                        if (!m) {
                            errorMessage += LocalizationService.Current.Localize("ConstraintRegEx",
                            CustomField.NameRus) + System.Environment.NewLine;
                        }
                    }
                }
                
            }
            return errorMessage;
        }
    }

    /// <summary>
    /// Ошибки
    /// </summary>
    public override string Error => this["Value"];

    /// <summary>
    /// Значение в формате String
    /// </summary>
    public override string StringValue => "\"" + Value?.ToString().Replace('\\', '/').Replace("\"", "\\\"").Replace(System.Environment.NewLine, "<br>") + "\"";
}
