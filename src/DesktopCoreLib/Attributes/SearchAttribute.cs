using System;

namespace DesktopCoreLib.Attributes
{
    /// <summary>
    /// Атрибут для пометки свойств, участвующих в поиске
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SearchAttribute : Attribute
    {
        /// <summary>
        /// A marker with no data; only its presence on a property matters.
        /// </summary>
        public SearchAttribute()
        {
        }
    }
}
