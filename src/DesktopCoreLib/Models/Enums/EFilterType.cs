namespace DesktopCoreLib.Models.Enums
{
    /// <summary>
    /// Тип пользовательского фильтра
    /// </summary>
    public enum EFilterType
    {
        /// <summary>
        /// Заказчик
        /// </summary>
        Org = 1,
        /// <summary>
        /// Исполнитель
        /// </summary>
        Performer,
        /// <summary>
        /// Статус
        /// </summary>
        Stages,
        /// <summary>
        /// Приоритет
        /// </summary>
        Priority,
        /// <summary>
        /// Тип работ
        /// </summary>
        WorkType,
        /// <summary>
        /// Постановщик
        /// </summary>
        CreaterUser,
        /// <summary>
        /// Договор
        /// </summary>
        Contract,
        /// <summary>
        /// Организация (фильтр расписаний)
        /// </summary>
        Organization,
        /// <summary>
        /// Пользователь (фильтр расписаний)
        /// </summary>
        User,
        /// <summary>
        /// Задание (фильтр расписаний)
        /// </summary>
        Task,
        /// <summary>
        /// Статус (фильтр расписаний)
        /// </summary>
        Status,
        /// <summary>
        /// Тип работ (фильтр расписаний)
        /// </summary>
        TaskType,
        /// <summary>
        /// Тип работ, статус системы, причина удаления: имя без счётчика
        /// </summary>
        WorkTypes,
        StatusSystems,
        TypeDeleteReasons
    }
}
