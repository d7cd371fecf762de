using CerebellumRestLib.Models.JSON.Entities.V2;

namespace IxleZo.Models.TaskModels.CustomFields;

/// <summary>
/// Группа полей
/// </summary>
public class GroupCustomFieldValueM : CustomFieldValueM {
    /// <summary>
    /// A group header carries no field data; the base gets null, so members that read CustomField
    /// must not be used on this type.
    /// </summary>
    public string GroupName;

    /// <summary>
    /// Группа полей
    /// </summary>
    /// <param name="groupName">Название группы</param>
    public GroupCustomFieldValueM(string groupName) : base(null) {
        GroupName = groupName;
    }

    public string NameGroup => GroupName;

    /// <summary>
    /// Возвращает строку ошибок, которая относится к полю columnName, если ошибки есть
    /// </summary>
    /// <param name="columnName">Название поля</param>
    /// <returns>Возвращает строку ошибок, которая относится к полю columnName, если ошибки есть</returns>
    public override string this[string columnName] {
        get {
            // A header has no value to check, so it never reports an error.
            return null;
        }
    }

    /// <summary>
    /// Ошибки
    /// </summary>
    public override string Error => this["Value"];
}
