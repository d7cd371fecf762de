using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace IxleZo.Services.EnterTaskLocationService.Views
{
    public partial class EnterTaskLocationV : Window
    {
        public EnterTaskLocationV()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
