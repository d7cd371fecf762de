using Avalonia.Controls;

namespace IxleZo.Controls.ErrorsControl.Views
{
    public partial class ErrorsV : Window
    {
        public ErrorsV()
        {
            InitializeComponent();
        }
    }
}
