namespace DesktopCoreLib.Models.Enums
{
    /// <summary>
    /// Типы векторов
    /// </summary>
    public enum VectorType
    {
        /// <summary>
        /// Точка
        /// </summary>
        POINT,
        
        /// <summary>
        /// Линия
        /// </summary>
        LINE,
        
        /// <summary>
        /// Область
        /// </summary>
        POLYGON,
        
        /// <summary>
        /// Маршрут
        /// </summary>
        MULTILINE,
        point = POINT,
        line = LINE,
        polygon = POLYGON,
        LINE_MULTI = MULTILINE
    }
}
