using System.ComponentModel;

namespace DesktopCoreLib.Models.Enums
{
    /// <summary>
    /// Тип поля ввода задачи
    /// </summary>
    public enum EInputControlType
    {
        /// <summary>
        /// Нет
        /// </summary>
        [Description("none")]
        None,
        /// <summary>
        /// Текстовое поле
        /// </summary>
        [Description("text")]
        TextBox,
        /// <summary>
        /// Чекбокс
        /// </summary>
        [Description("bool")]
        CheckBox,
        /// <summary>
        /// Комбобокс
        /// </summary>
        [Description("list")]
        ComboBox,
        /// <summary>
        /// Календарь
        /// </summary>
        [Description("datetime")]
        DateTime,
        /// <summary>
        /// Табличка
        /// </summary>
        [Description("dataTable")]
        DataTable
    }
}
