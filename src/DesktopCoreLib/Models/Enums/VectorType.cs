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
        MultiLineString,

        // The names the client uses for the same kinds; ToString gives the names above.
        POINT = MultiPoint,
        LINE = LineString,
        POLYGON = Polygon,
        MULTILINE = MultiLineString,
        point = MultiPoint,
        line = LineString,
        polygon = Polygon,
        LINE_MULTI = MultiLineString
    }
}
