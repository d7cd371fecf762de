/*
 * A filter item that also carries a System.Drawing colour, fixed at construction. All other
 * behaviour, including check handling and the counted Name, comes from FilterItemM.
 */
using DesktopCoreLib.Models.Enums;
using DesktopCoreLib.Models.Abstract;
using System.Drawing;

namespace DesktopCoreLib.Domain.TaskFilter.Models
{
    public class StageFilterItemM: FilterItemM
    {
        public Color BackgroundBrush { get; }

        public StageFilterItemM(int id, string name, EFilterType typeFilter, object data, IFilterChangeable filterChangeable, Color backgroundBrush) : base(id, name, typeFilter, data, filterChangeable)
        {
            BackgroundBrush = backgroundBrush;
        }
    }
}
