using System.ComponentModel;

namespace IxleZo.Models.Enums
{
    public enum SortDirection
    {
        [Description("desc")]
        Desc,
        [Description("asc")]
        Asc
    }
}
