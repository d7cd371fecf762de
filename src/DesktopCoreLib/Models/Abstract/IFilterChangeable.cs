/*
 * Lets filter items such as StageFilterItemM ask their owner to recompute the filter.
 */
using DesktopCoreLib.Models.Enums;

namespace DesktopCoreLib.Models.Abstract
{
    public interface IFilterChangeable
    {
        void FilterChange();
        bool GetAnyOtherSelectedFilterItem(int id, EFilterType eFilterType);
    }
}
