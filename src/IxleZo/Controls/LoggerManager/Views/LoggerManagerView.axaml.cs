using Avalonia.Controls;

namespace IxleZo.Controls.LoggerManager.Views
{
    public partial class LoggerManagerView : Window
    {
        public LoggerManagerView()
        {
            InitializeComponent();
        }
    }
}
