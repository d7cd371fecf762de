using System.ComponentModel;

namespace IxleZo.Models.Enums
{
    /// <summary>
    /// Order of the task list; the description is the field name the task server sorts by.
    /// </summary>
    public enum SortType
    {
        [Description("update_date")]
        UpdateDate,
        [Description("task_date")]
        TaskDate,
        [Description("deadline")]
        Deadline,
        [Description("nomer")]
        Nomer,
        [Description("priority")]
        Priority,
        [Description("title")]
        Title
    }
}
