using DesktopCoreLib.Services.LayersDataServices.Models;

namespace DesktopCoreLib.Domain.Layers.Models
{
    /// <summary>
    /// A filter condition (AND / OR) with its localized name for display.
    /// </summary>
    public class FilterConditionValue
    {
        public FilterConditionValue(FilterCondition filterCondition, string name)
        {
            FilterCondition = filterCondition;
            Name = name;
        }

        public FilterCondition FilterCondition { get; }

        public string Name { get; }

        public override string ToString() => Name;
    }
}
