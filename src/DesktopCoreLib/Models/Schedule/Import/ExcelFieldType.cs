namespace DesktopCoreLib.Models.Schedule.Import
{
    /// <summary>
    /// Тип колонки в excel шаблоне
    /// </summary>
    public enum ExcelFieldType
    {
        /// <summary>
        /// Поле задачи
        /// </summary>
        Task,

        /// <summary>
        /// Доп. поле
        /// </summary>
        CustomField,

        /// <summary>
        /// Поле графика
        /// </summary>
        Schedule,

        ScheduleField = Schedule
    }
}
