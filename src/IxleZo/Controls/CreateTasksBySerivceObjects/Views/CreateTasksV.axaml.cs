using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace IxleZo.Controls.CreateTasksBySerivceObjects.Views
{
    public partial class CreateTasksV : Window
    {
        public CreateTasksV()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
