using Avalonia.Controls;
using IxleZo.Services.WindowOwner;

namespace IxleZo.Schedules.Views.SchedulesStat
{
    /// <summary>
    /// The runs of one day of the run-count calendar; owner of the dialogs its commands open.
    /// </summary>
    public partial class ScheduleStatListV : Window, IWindowOwner
    {
        public ScheduleStatListV()
        {
            InitializeComponent();
        }

        public Window GetWindow()
        {
            return this;
        }
    }
}
