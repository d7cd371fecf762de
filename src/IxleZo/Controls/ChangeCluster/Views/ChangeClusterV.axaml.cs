using Avalonia.Controls;

namespace IxleZo.Controls.ChangeCluster.Views
{
    public partial class ChangeClusterV : Window
    {
        public ChangeClusterV()
        {
            InitializeComponent();
        }
    }
}
