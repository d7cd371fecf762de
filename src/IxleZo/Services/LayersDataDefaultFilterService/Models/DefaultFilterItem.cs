/*
 * Describes one node of a default layer filter; ChildItems nests further items, and the tree is
 * serialized as JSON.
 */
using System.Collections.Generic;

namespace IxleZo.Services.LayersDataDefaultFilterService.Models
{
    class DefaultFilterItem
    {
        public int FieldId { get; set; }
        public string OperatorName { get; set; }
        public int Condition { get; set; }
        public IEnumerable<DefaultFilterItem> ChildItems { get; set; }
    }
}
