using Avalonia.Controls;

namespace IxleZo.AboutBox.Views
{
    public partial class AboutBoxV : Window
    {
        public AboutBoxV()
        {
            InitializeComponent();
        }
    }
}
