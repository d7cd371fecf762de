using System.Collections.Generic;
using CerebellumRestLib.Models.JSON.Entities.V2;
using IxleZo.Models.CustomFields;
using DesktopCoreLib.Models.TaskModels;

namespace IxleZo.Models.TaskModels.CustomFields;

/// <summary>
/// Поле типа геометрия
/// </summary>
public class GeometryCustomFieldValueM : CustomFieldValueM {
    /// <summary>
    /// Поле типа геометрия
    /// </summary>
    /// <param name="customField">Данные поля</param>
    public GeometryCustomFieldValueM(CustomFieldM customField) : base(customField) {
    }

    /// <summary>
    /// Возвращает строку ошибок, которая относится к полю columnName, если ошибки есть
    /// </summary>
    /// <param name="columnName">Название поля</param>
    /// <returns>Возвращает строку ошибок, которая относится к полю columnName, если ошибки есть</returns>
    public override string this[string columnName] {
        get {
            // Geometry input is never validated here, so this field never reports an error.
            return null;
        }
    }

    /// <summary>
    /// Ошибки
    /// </summary>
    public override string Error => this["Value"];

    /// <summary>
    /// Представление класса в виде пары ключ-значение пользовательского поля
    /// </summary>
    public override KeyValuePair<string, CustomFieldValue> CustomEntry =>
        new KeyValuePair<string, CustomFieldValue>(CustomField.NameTranslit,
            Value == null || string.IsNullOrEmpty(Value.ToString()) || !(Value is GeometryCustomField)
                ? new CustomFieldValue(CustomField.Id, null)
                : new CustomFieldValue(CustomField.Id, Value as GeometryCustomField));

    /// <summary>
    /// Преобразует значение в тип, который соответствует полю, в котором храняться данные
    /// </summary>
    /// <param name="value">Значение</param>
    /// <returns>Преобразует значение в тип, который соответствует полю, в котором храняться данные</returns>
    public override object ConvertValue(object value) {
        try {
            if (value == null || string.IsNullOrEmpty(value.ToString()))
                return null;
            var val = value.ToString();
            // The checks run in this order because "MULTILINE" contains "LINE": testing for LINE
            // first would deserialize a multiline as a single line. Any text that mentions none of
            // the four kinds, or fails to deserialize, gives null.
            if (System.Convert.ToString(val).Contains(nameof(DesktopCoreLib.Models.Enums.VectorType.POLYGON))) {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<GeometryCustomFieldPolygon>(val);
            }
            if (System.Convert.ToString(val).Contains(nameof(DesktopCoreLib.Models.Enums.VectorType.MULTILINE))) {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<GeometryCustomFieldMultiLine>(val);
            }
            if (System.Convert.ToString(val).Contains(nameof(DesktopCoreLib.Models.Enums.VectorType.LINE))) {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<GeometryCustomFieldLine>(val);
            }
            if (System.Convert.ToString(val).Contains(nameof(DesktopCoreLib.Models.Enums.VectorType.POINT))) {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<GeometryCustomFieldPoint>(val);
            }

            return null;
        }
        catch {
            return null;
        }
    }
}
