/*
 * Code-behind for a maximized image viewer window that reacts to its ImageViewerVM. It listens to
 * the view model's property changes and, when RotateAngle changes, clears the pan-and-zoom state
 * and rotates the image about its centre. A tap on the border runs the view model's
 * ReturnOldCurrentImageCmd. A list selection is copied into SelectedChildPhotos only when none is
 * set yet and selection is allowed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using IxleZo.Models.TaskModels;
using IxleZo.Services.ImageViewer.ViewModels;
using System.ComponentModel;
using Avalonia.Controls.PanAndZoom;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.VisualTree;


namespace IxleZo.Services.ImageViewer.Views
{
    public partial class ImageViewerV : Window
    {
        public ImageViewerV()
        {
            InitializeComponent();
            WindowState = WindowState.Maximized;
            DataContextChanged += ImageViewerV_DataContextChanged;
        }

        private void ImageViewerV_DataContextChanged(object? sender, EventArgs e)
        {
            if (DataContext is ImageViewerVM vm)
            {
                // Removing before adding keeps one subscription when the same view model is
                // assigned again.
                vm.PropertyChanged -= DataContext_PropertyChanged;
                vm.PropertyChanged += DataContext_PropertyChanged;
            }
        }

        private void DataContext_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "RotateAngle")
            {
                // Zoom and pan are reset first, so the new rotation is not combined with an
                // earlier zoom matrix.
                zoom.ResetMatrix();

                if (DataContext is ImageViewerVM vm)
                {

                    // Only TransformOperations or RotateTransform get replaced; any other
                    // transform, including none, is left as it is.
                    if (CurrentImage.RenderTransform is TransformOperations)
                    {
                        var Bounds = CurrentImage.GetTransformedBounds();
                        // The pivot is half the transformed size: bounds of 800×600 rotate about
                        // (400, 300).
                        CurrentImage.RenderTransform = new RotateTransform(vm.RotateAngle, Bounds!.Value.Bounds.Width / 2, Bounds.Value.Bounds.Height / 2);
                    }
                    else if (CurrentImage.RenderTransform is RotateTransform)
                    {
                        var Bounds = CurrentImage.GetTransformedBounds();
                        CurrentImage.RenderTransform = new RotateTransform(vm.RotateAngle, Bounds!.Value.Bounds.Width / 2, Bounds.Value.Bounds.Height / 2);
                    }
                }
            }
        }

        private void BorderTapped(object? sender, TappedEventArgs e)
        {
            if (DataContext is ImageViewerVM vm)
            {
                vm.ReturnOldCurrentImageCmd.Execute(null);
            }
        }

        private void ListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (DataContext is ImageViewerVM vm)
            {
                // If something is already selected, or nothing was added, the selection change is
                // ignored.
                if (vm.SelectedChildPhotos == null && e.AddedItems.Count > 0)
                {
                    var photoFile = e.AddedItems[0] as PhotoFileM;
                    if (vm.Selectable)
                    {
                        vm.SelectedChildPhotos = photoFile;
                    }
                }
            }
        }
    }
}
