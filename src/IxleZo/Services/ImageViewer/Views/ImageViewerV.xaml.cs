/*
 * Defines an Avalonia window whose controls are built from its paired XAML markup when it is
 * constructed.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using IxleZo.Services.ImageViewer.View;
using IxleZo.Services.ImageViewer.ViewModels;

namespace IxleZo.Services.ImageViewer.Views
{
    public partial class ImageViewerV : Window
    {
        public ImageViewerV()
        {
            // Loads the XAML layout; named controls exist only after this call.
            InitializeComponent();
        }
    }
}
