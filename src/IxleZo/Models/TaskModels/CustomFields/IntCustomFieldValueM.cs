/*
 * Validates and serializes an integer custom field. The indexer builds an error text for the
 * "Value" column, and Error reads it. CustomEntry turns Value into a key-value pair keyed by the
 * field's transliterated name, holding the field id and either the number or null.
 */
using System.Collections.Generic;
using CerebellumRestLib.Models.JSON.Entities.V2;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.LocalizationService;

namespace IxleZo.Models.TaskModels.CustomFields;

/// <summary>
/// Поле типа целое число
/// </summary>
public class IntCustomFieldValueM : CustomFieldValueM {
    /// <summary>
    /// Поле типа целое число
    /// </summary>
    /// <param name="customField">Данные поля</param>
    public IntCustomFieldValueM(CustomFieldM customField) : base(customField) {
    }

    /// <summary>
    /// Возвращает строку ошибок, которая относится к полю columnName, если ошибки есть
    /// </summary>
    /// <param name="columnName">Название поля</param>
    /// <returns>Возвращает строку ошибок, которая относится к полю columnName, если ошибки есть</returns>
    public override string this[string columnName] {
        get {
            // Hidden fields are not validated and report null instead of text.
            if (!IsVisible) {
                return null;
            }
            var errorMessage = "";
            if (columnName == "Value") {
                // Value is read through ToString, so a long, an int or a string all get the same
                // check.
                var str = Value != null ? Value.ToString() : "";
                if (CustomField.IsRequired) {
                    if (string.IsNullOrEmpty(str) && string.IsNullOrEmpty(str)) {
                        // An empty required value is an error only outside filter mode. In a
                        // filter it passes with null.
                        if (!InFilter) {
                            errorMessage += LocalizationService.Current["ConstraintFieldNotEmpty"] + System.Environment.NewLine;
                            return errorMessage;
                        } else {
                            return null;
                        }
                    }
                }
                else {
                    if (string.IsNullOrEmpty(str)) {
                        return null;
                    }
                }
                try {
                    // With default integer parsing, a sign and surrounding spaces are accepted, as
                    // in "-7" or " 42 ". Decimals and out-of-range text, as in "12.5" or
                    // "9223372036854775808", add the ConstraintInt message.
                    if (!long.TryParse(str, out _)) {
                        errorMessage += LocalizationService.Current.Localize("ConstraintInt",
                            CustomField.NameRus) + System.Environment.NewLine;
                    }
                }
                catch (System.Exception ex) {
                    errorMessage += LocalizationService.Current.Localize("ConstraintError",
                            CustomField.NameRus, ex.Message) + System.Environment.NewLine;
                }
            }
            // This is an empty string when every check passed, and also when the column is not
            // "Value".
            return errorMessage;
        }
    }

    /// <summary>
    /// Ошибки
    /// </summary>
    public override string Error => this["Value"];

    /// <summary>
    /// Представление класса в виде пары ключ-значение пользовательского поля
    /// </summary>
    public override KeyValuePair<string, CustomFieldValue> CustomEntry {
        get {
            long? value = null;
            // int and long values are passed on unchanged.
            if (Value is long || Value is int)
                return new KeyValuePair<string, CustomFieldValue>(CustomField.NameTranslit,
                    new CustomFieldValue(CustomField.Id, Value));
            if (Value is string str && !string.IsNullOrWhiteSpace(str)) {
                // This getter has no catch, so Convert.ToInt64 throws on text such as "abc" or
                // "12.5".
                value = System.Convert.ToInt64(str);
                return new KeyValuePair<string, CustomFieldValue>(CustomField.NameTranslit,
                    new CustomFieldValue(CustomField.Id, value));
            } else {
                // Null, whitespace or any other type, such as a double, gives a null value with
                // the field id.
                return new KeyValuePair<string, CustomFieldValue>(CustomField.NameTranslit,
                    new CustomFieldValue(CustomField.Id, null));
            }
        }
    }
}
