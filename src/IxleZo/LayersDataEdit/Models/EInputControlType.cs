/*
 * Lists the kinds of input control used to edit a field; each member carries a short Description
 * text that System.ComponentModel can read back.
 */
using System.ComponentModel;

namespace IxleZo.LayersDataEdit.Models
{
    internal enum EInputControlType
    {
        [Description("none")]
        None,
        [Description("text")]
        TextBox,
        [Description("bool")]
        CheckBox,
        [Description("list")]
        ComboBox,
        [Description("datetime")]
        DateTime,
        [Description("dataTable")]
        DataTable,
    }
}
