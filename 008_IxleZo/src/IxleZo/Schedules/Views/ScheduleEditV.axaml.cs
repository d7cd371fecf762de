using Avalonia.Controls;
using IxleZo.Services.WindowOwner;

namespace IxleZo.Schedules.Views
{

    public partial class ScheduleEditV : Window, IWindowOwner
    {
        public ScheduleEditV()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hands back this window itself, so it can be used as the owner for dialogs.
        /// </summary>
        public Window GetWindow()
        {
            return this;
        }
    }

}
