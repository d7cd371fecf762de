using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace IxleZo.Controls.MapTasks.Views
{
    public partial class MapTasksV : Window
    {
        public MapTasksV()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
