using Avalonia.Controls;

namespace IxleZo.Schedules.Views
{
    /// <summary>
    /// The filter panel of the schedule list.
    /// </summary>
    public partial class ScheduleFilterV : UserControl
    {
        public ScheduleFilterV()
        {
            InitializeComponent();
        }
    }
}
