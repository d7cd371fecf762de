using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace IxleZo.Controls.RelatedTasks.Views
{
    public partial class RelatedTasksV : UserControl
    {
        public RelatedTasksV()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
