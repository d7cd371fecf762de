using System.ComponentModel;

namespace DesktopCoreLib.Models.Enums
{
    /// <summary>
    /// Тип просроченности задачи
    /// </summary>
    public enum OverdueType
    {
        /// <summary>
        /// Задачи без просроченных
        /// </summary>
        [Description("false")]
        Normal,

        /// <summary>
        /// Задачи выполненые в срок
        /// </summary>
        [Description("true")]
        Overdue,

        /// <summary>
        /// Не определенно (нет даты плана для проверки)
        /// </summary>
        [Description("undefined")]
        Undefined
    }
}
