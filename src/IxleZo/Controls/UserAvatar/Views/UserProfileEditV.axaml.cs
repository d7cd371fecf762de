using Avalonia.Controls;

namespace IxleZo.Controls.UserAvatar.Views
{
    public partial class UserProfileEditV : Window
    {
        public UserProfileEditV()
        {
            InitializeComponent();
        }
    }
}
