namespace DesktopCoreLib.Models.Import
{
    /// <summary>
    /// Тип примера импорта
    /// </summary>
    public enum ETypeExample
    {
        /// <summary>
        /// Пример примера с координатами
        /// </summary>
        WithCoordinate,
        /// <summary>
        /// Пример примера с адресами
        /// </summary>
        WithAddress,
        /// <summary>
        /// Пример с не заполненой колонкой нотификации и постановщика
        /// </summary>
        WithoutCoordinateAndUser,
        /// <summary>
        /// Пример по умолчанию
        /// </summary>
        Default,

        // The names the export services use for the same rows.
        Green = WithCoordinate,
        Yellow = WithAddress,
        Red = WithoutCoordinateAndUser,
        CorrectFull = WithCoordinate,
        CorrectRequired = WithAddress,
        Empty = WithoutCoordinateAndUser,
        AllEqual = Default
    }
}
