using System.ComponentModel;

namespace DesktopCoreLib.Models.Schedule
{
    /// <summary>
    /// Статус графика
    /// </summary>
    public enum ScheduleStatus
    {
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
        DoneNotExpired
    }
}
