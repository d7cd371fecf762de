/*
 * Lists the states a schedule can be in, each tagged with a short Description text read through
 * System.ComponentModel.
 */
using System.ComponentModel;

namespace IxleZo.Schedules.Models
{
    internal enum ScheduleStatus
    {
        [Description("off")]
        Off,

        [Description("fail")]
        Fail,

        [Description("creating")]
        WorkingExpired,

        [Description("planned")]
        Planned,

        [Description("done_not_expired")]
        DoneNotExpired
    }
}
