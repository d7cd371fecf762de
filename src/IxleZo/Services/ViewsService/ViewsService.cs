using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace IxleZo.Services.ViewsService
{
    /// <summary>
    /// The window dialogs are opened over: the active window of the program, else its main window.
    /// </summary>
    class ViewsService : IViewsService
    {
        public Window GetCurrentOwner(bool needActivate = true)
        {
            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
                return null;

            var owner = desktop.Windows.LastOrDefault(w => w.IsActive && w.IsVisible) ?? desktop.MainWindow;
            if (needActivate)
                owner?.Activate();
            return owner;
        }
    }
}
