using Avalonia.Controls;
using IxleZo.Services.WindowOwner;

namespace IxleZo.Views
{
    public partial class SettingsV : Window, IWindowOwner
    {
        public SettingsV()
        {
            InitializeComponent();
        }

        public Window GetWindow() => this;
    }
}
