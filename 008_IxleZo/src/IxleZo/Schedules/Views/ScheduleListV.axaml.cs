using Avalonia.Controls;
using IxleZo.Services.WindowOwner;

namespace IxleZo.Schedules.Views
{
    public partial class ScheduleListV : Window, IWindowOwner
    {
        public ScheduleListV()
        {
            // Must run before setting Icon so the XAML-defined window is built first.
            this.InitializeComponent();
            this.Icon = new WindowIcon(App.BrandProperties.AppIcon);
        }

        /// <summary>
        /// Lets services use this view as the owner window for dialogs they open.
        /// </summary>
        public Window GetWindow()
        {
            return this;
        }
    }
}
