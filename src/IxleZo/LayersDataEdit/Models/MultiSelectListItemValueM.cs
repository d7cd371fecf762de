/*
 * Pairs a list item value with a selection flag; its display text is the item's Title.
 */
using DesktopCoreLib.Services.LayersDataServices.Models;

namespace IxleZo.LayersDataEdit.Models
{
    public class MultiSelectListItemValueM
    {
        public ListItemValueM ListItemValue { get; set; }
        public bool IsSelected { get; set; }
        public override string ToString()
        {
            return ListItemValue.Title;
        }
    }
}
