using System.Collections.Generic;
using CerebellumRestLib.Models.JSON.Entities.V2;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.LocalizationService;

namespace IxleZo.Models.TaskModels.CustomFields;

/// <summary>
/// Поле типа число с плавающей запятой
/// </summary>
public class FloatCustomFieldValueM : CustomFieldValueM {
    /// <summary>
    /// Поле типа число с плавающей запятой
    /// </summary>
    /// <param name="customField">Данные поля</param>
    public FloatCustomFieldValueM(CustomFieldM customField) : base(customField) {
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
                        // In a filter an empty required field is not an error, since the filter
                        // simply does not use it.
                        if (!InFilter) {
                            errorMessage += LocalizationService.Current["ConstraintFieldNotEmpty"] + System.Environment.NewLine;
                            return errorMessage;
                        } else {
                            return null;
                        }
                    }
                } else {
                    // An empty optional field needs no further checks and reports no error.
                    if (string.IsNullOrEmpty(str)) {
                        return null;
                    }
                }
                try {
                    // Validation parses as float, but CustomEntry converts to double, so a value
                    // within double's range but beyond float's is reported as invalid here.
                    if (!float.TryParse(StrToDouble(str), out _)) {
                        errorMessage += LocalizationService.Current.Localize("ConstraintDouble",
                            CustomField.NameRus) + System.Environment.NewLine;
                    }
                } catch (System.Exception ex) {
                    errorMessage += LocalizationService.Current.Localize("ConstraintError",
                        CustomField.NameRus, ex.Message) + System.Environment.NewLine;
                }
            }
            // An empty string means no errors; each message found ends with a line break so
            // several can be shown together.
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
    public override string StringValue => Value?.ToString().Replace(',', '.');

    /// <summary>
    /// Представление класса в виде пары ключ-значение пользовательского поля
    /// </summary>
    public override KeyValuePair<string, CustomFieldValue> CustomEntry {
        get {
            double? value = null;
            // A value already held as a double is sent as it is, without going through text.
            if (Value is double d) {
                return new KeyValuePair<string, CustomFieldValue>(CustomField.NameTranslit,
                    new CustomFieldValue(CustomField.Id, Value));
            }

            if (Value is string str && !string.IsNullOrWhiteSpace(str)) {
                try {
                    // Converts with the current culture after swapping both separators into it,
                    // matching the rule used in validation. Any conversion failure sends null
                    // instead of throwing.
                    value = System.Convert.ToDouble(str
                        .Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                        .Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                    return new KeyValuePair<string, CustomFieldValue>(CustomField.NameTranslit,
                        new CustomFieldValue(CustomField.Id, value));
                } catch {
                    return new KeyValuePair<string, CustomFieldValue>(CustomField.NameTranslit,
                        new CustomFieldValue(CustomField.Id, null));
                }
            }
            else {
                return new KeyValuePair<string, CustomFieldValue>(CustomField.NameTranslit,
                    new CustomFieldValue(CustomField.Id, null));
            }
        }
    }

    /// <summary>
    /// Преобразует вводимые символы в float
    /// </summary>
    /// <param name="value">Вводимые символы</param>
    /// <returns>Если в системной локали десятичный разделитель точка: заменяет запятые на точки
    ///          Если в системной локали десятичный разделитель запятая: заменяет точки на запятые</returns>
    private string StrToDouble(string value) {
        var result = value;
        if (string.IsNullOrEmpty(value))
            return value;

        // Both separators become the current culture's one, so "1,5" and "1.5" both parse as 1.5
        // under either a comma or a point culture. A value with thousands groups such as "1,000.5"
        // ends up with two separators and fails to parse.
        result = result.Replace(",", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator)
            .Replace(".", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        return result;
    }
}
