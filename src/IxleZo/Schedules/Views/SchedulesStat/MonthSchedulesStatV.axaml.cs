using Avalonia.Controls;

namespace IxleZo.Schedules.Views.SchedulesStat
{
    /// <summary>
    /// The monthly run-count calendar of the schedule list.
    /// </summary>
    public partial class MonthSchedulesStatV : UserControl
    {
        public MonthSchedulesStatV()
        {
            InitializeComponent();
        }
    }
}
