namespace DesktopCoreLib.Models.Enums
{
    /// <summary>
    /// Item Режим групповой обработки элемента в таблце выбранных задач
    /// </summary>
    public enum SelectedCommand
    {
        /// <summary>
        /// Выделить только эту строчку
        /// </summary>
        SelectOnlyThisLine,

        /// <summary>
        /// Выделить все, кроме этой строчки
        /// </summary>
        SelectEverythingExceptThisLine,

        /// <summary>
        /// Выделить все
        /// </summary>
        SelectAll,

        /// <summary>
        /// Сбросить выделение всего
        /// </summary>
        ResetAllSelected
    }
}
