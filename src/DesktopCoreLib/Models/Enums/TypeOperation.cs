namespace DesktopCoreLib.Models.Enums
{
    /// <summary>
    /// Тип операции над задачей
    /// </summary>
    public enum TypeOperation
    {
        /// <summary>
        /// Создание 
        /// </summary>
        Add = 1,
        /// <summary>
        /// Изменение
        /// </summary>
        Edit
    }

}
