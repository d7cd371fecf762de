// Stand-in for Avalonia.Controls.PanAndZoom (not served by any registry): a small pan/zoom
// decorator. The mouse wheel zooms about the pointer, dragging with the pan button moves the child,
// ResetMatrix returns to the unzoomed view.
using System;
using Avalonia.Input;
using Avalonia.Media;

namespace Avalonia.Controls.PanAndZoom
{
    public enum StretchMode
    {
        None,
        Fill,
        Uniform,
        UniformToFill,
    }

    public enum ButtonName
    {
        Left,
        Right,
        Middle,
    }

    public class ZoomBorder : Border
    {
        private Matrix _matrix = Matrix.Identity;
        private Point? _panStart;

        public ZoomBorder()
        {
            Background = Brushes.Transparent;
        }

        public StretchMode Stretch { get; set; } = StretchMode.Uniform;

        public ButtonName PanButton { get; set; } = ButtonName.Left;

        /// <summary>Zoom factor of one wheel step.</summary>
        public double ZoomSpeed { get; set; } = 1.2;

        public void ResetMatrix() => SetMatrix(Matrix.Identity);

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            var factor = e.Delta.Y > 0 ? ZoomSpeed : 1 / ZoomSpeed;
            var p = e.GetPosition(this);
            SetMatrix(_matrix * Matrix.CreateTranslation(-p.X, -p.Y) * Matrix.CreateScale(factor, factor) * Matrix.CreateTranslation(p.X, p.Y));
            e.Handled = true;
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            var properties = e.GetCurrentPoint(this).Properties;
            var pressed = PanButton switch
            {
                ButtonName.Right => properties.IsRightButtonPressed,
                ButtonName.Middle => properties.IsMiddleButtonPressed,
                _ => properties.IsLeftButtonPressed,
            };
            if (!pressed)
                return;
            _panStart = e.GetPosition(this);
            e.Pointer.Capture(this);
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_panStart is not { } start)
                return;
            var p = e.GetPosition(this);
            SetMatrix(_matrix * Matrix.CreateTranslation(p.X - start.X, p.Y - start.Y));
            _panStart = p;
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            _panStart = null;
            e.Pointer.Capture(null);
        }

        private void SetMatrix(Matrix matrix)
        {
            _matrix = matrix;
            if (Child != null)
            {
                Child.RenderTransformOrigin = RelativePoint.TopLeft;
                // As the real decorator does: the child's transform is a TransformOperations (the photo viewer looks for one after ResetMatrix).
                var operations = Avalonia.Media.Transformation.TransformOperations.CreateBuilder(1);
                operations.AppendMatrix(_matrix);
                Child.RenderTransform = operations.Build();
            }
        }
    }
}
