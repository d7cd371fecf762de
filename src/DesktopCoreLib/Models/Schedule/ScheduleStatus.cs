using System.ComponentModel;

namespace DesktopCoreLib.Models.Schedule
{
    /// <summary>
    /// Статус графика
    /// </summary>
    public enum ScheduleStatus
    {
        /// <summary>
        /// Выключен
        /// </summary>
        [Description("off")]
        Off,
        /// <summary>
        /// Провален
        /// </summary>
        [Description("fail")]
        Fail,
        /// <summary>
        /// В работе, просрочен
        /// </summary>
        [Description("creating")]
        WorkingExpired,
        /// <summary>
        /// Запланирован
        /// </summary>
        [Description("planned")]
        Planned,
        /// <summary>
        /// Выполнен, не просрочен
        /// </summary>
        [Description("done_not_expired")]
        DoneNotExpired,
        /// <summary>
        /// Не создан (запуск без задачи)
        /// </summary>
        [Description("new")]
        New,
        /// <summary>
        /// Ожидает создания задачи
        /// </summary>
        [Description("pending")]
        Pending,
        /// <summary>
        /// Задача создана, в работе
        /// </summary>
        [Description("started")]
        Started,
        /// <summary>
        /// Задача проверена
        /// </summary>
        [Description("checked")]
        Checked,
        /// <summary>
        /// В работе (фильтр)
        /// </summary>
        [Description("in_work")]
        InWork,
        /// <summary>
        /// Выполнен (фильтр)
        /// </summary>
        [Description("completed")]
        Completed,
        /// <summary>
        /// Не создан (фильтр)
        /// </summary>
        [Description("not_created")]
        NotCreated
    }
}
