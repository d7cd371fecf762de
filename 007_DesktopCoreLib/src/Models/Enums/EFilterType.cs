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
        Contract
    }
}
