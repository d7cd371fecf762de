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
        MultiPoint, 
        
        /// <summary>
        /// Линия
        /// </summary>
        LineString, 
        
        /// <summary>
        /// Область
        /// </summary>
        Polygon, 
        
        /// <summary>
        /// Маршрут
        /// </summary>
        MultiLineString
    }
}
