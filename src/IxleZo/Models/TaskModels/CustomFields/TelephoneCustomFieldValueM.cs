/*
 * Validates a telephone custom field and formats it as quoted text. The indexer checks the "Value"
 * column against the required flag, the length bounds and an optional regular expression. It
 * appends one localized message for each rule that fails, and Error returns that text. StringValue
 * wraps the value in double quotes, turns backslashes into slashes, escapes quotes and replaces
 * newlines with <br>.
 */
using System.Text.RegularExpressions;
using CerebellumRestLib.Models.JSON.Entities.V2;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.LocalizationService;

namespace IxleZo.Models.TaskModels.CustomFields;

/// <summary>
/// Поле типа телефон
/// </summary>
public class TelephoneCustomFieldValueM : CustomFieldValueM {
    /// <summary>
    /// The indexer reassigns this on each validation, so messages come from the current
    /// localization service.
    /// </summary>
    private ILocalizationService _ls = LocalizationService.Current;
    /// <summary>
    /// Поле типа телефон
    /// </summary>
    /// <param name="customField">Данные поля</param>
    public TelephoneCustomFieldValueM(CustomFieldM customField) : base(customField) {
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
                // In filter mode the value is never validated.
                if (InFilter) {
                    return null;
                }
                // A null Value becomes "", which the required check treats as empty.
                var str = Value?.ToString() ?? "";
                _ls = LocalizationService.Current;
                if (CustomField.IsRequired) {
                    // A required empty value does not return early here, so the MinLength and
                    // pattern checks still run on "" and can add more messages.
                    if (string.IsNullOrEmpty(str)) {
                        errorMessage += _ls["ConstraintFieldNotEmpty"] + System.Environment.NewLine;
                    }
                }
                else {
                    if (string.IsNullOrEmpty(str)) {
                        return null;
                    }
                }
                // A bound of 0 turns that check off. For example, MaxLength 10 with a 12-character
                // value adds ConstraintMaxLength.
                if (CustomField.MaxLength != 0 && CustomField.MaxLength < str.Length) {
                    errorMessage += _ls.Localize("ConstraintMaxLength",
                        CustomField.NameRus, CustomField.MaxLength) + System.Environment.NewLine;
                }
                if (CustomField.MinLength != 0 && CustomField.MinLength > str.Length) {
                    errorMessage += _ls.Localize("ConstraintMinLength",
                            CustomField.NameRus, CustomField.MinLength) + System.Environment.NewLine;
                }
                if (!string.IsNullOrEmpty(CustomField.Regexp)) {
                    // Trim removes every leading and trailing slash, so "/^\d+$/" becomes "^\d+$".
                    var r = new Regex(CustomField.Regexp.Trim('/'));
                    if (!r.IsMatch(str)) {
                        errorMessage += _ls.Localize("ConstraintRegEx",
                            CustomField.NameRus) + System.Environment.NewLine;
                    } else {
                        // The first match must cover the whole text. With "\d+", the value
                        // "123-45" matches only "123" and is rejected.
                        var m = r.Match(str).Value;
                        if (m != str) {
                            errorMessage += _ls.Localize("ConstraintRegEx",
                            CustomField.NameRus) + System.Environment.NewLine;
                        }
                    }
                }
            }
            // This is empty when no rule failed.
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
