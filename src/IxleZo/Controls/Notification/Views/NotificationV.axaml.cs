using Avalonia.Controls;

namespace IxleZo.Controls.Notification.Views
{
    public partial class NotificationV : UserControl
    {
        public NotificationV()
        {
            InitializeComponent();
        }
    }
}
