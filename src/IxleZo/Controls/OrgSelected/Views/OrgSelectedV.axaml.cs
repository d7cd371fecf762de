using Avalonia.Controls;

namespace IxleZo.Controls.OrgSelected.Views
{
    public partial class OrgSelectedV : Window
    {
        public OrgSelectedV()
        {
            InitializeComponent();
        }
    }
}
