/*
 * Builds four Avalonia vector images. Each is a DrawingImage whose Drawing is a DrawingGroup tree
 * of filled or stroked geometries, clipped to a fixed canvas. Each Build_ method passes its
 * IServiceProvider to CreateContext, then constructs a fresh object tree and returns it as object,
 * with no state shared between calls. Within a group, children paint in the order they are added,
 * so later shapes cover earlier ones; the builders rely on this to lay white squares or a white
 * bar over coloured shapes. Build_48 and Build_49 share a 311.81-unit square canvas and a
 * plus-shaped base layer, while Build_50 and Build_51 add their shapes directly to the root group.
 */
namespace CompiledAvaloniaXaml
{
public partial class air
{
    private partial class XamlClosure_55
    {
        /// <summary>
        /// Returns a new DrawingImage on a 311.81-unit square canvas with two layers: a plus-shaped
        /// base, and over it three outlined boxes joined by bars into an L. Every brush and
        /// geometry is created inside the call, so two images built by separate calls share no
        /// drawing objects.
        /// </summary>
        public static object Build_48(System.IServiceProvider prov)
        {
            var c = CreateContext(prov);
            // @__that is the value returned; @__that_0 refers to the same instance and is used at
            // the end to attach the finished drawing.
            var @__that = new Avalonia.Media.DrawingImage();
            var @__that_0 = @__that;
            // The clip limits every child to 0..311.81 on both axes, so any part of a shape past
            // that edge is cut off. The right-hand boxes below reach 311.83 and lose their last
            // 0.02 units.
            var @__that_1 = new Avalonia.Media.DrawingGroup()
            {
                ClipGeometry = Avalonia.Media.Geometry.Parse("M0,0 V311.81 H311.81 V0 H0 Z")
            };
            var @__that_2 = @__that_1;
            // @__that_3 holds the root's Children so the first layer can be appended once it is
            // filled.
            var @__that_3 = @__that_2.Children;
            // First layer: a filled vertical bar, a nearly rotated copy that forms the horizontal
            // bar, and four outlined arms drawn over them. It is added to the root only after all
            // its children are in place.
            var @__that_4 = new Avalonia.Media.DrawingGroup()
            {
                Opacity = 1.0d
            };
            var @__that_5 = @__that_4;
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_5.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Vertical bar spanning x 142.45..170.43 and y 28.22..283.51.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4290361785u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("142.45,28.22,27.98,255.29")
                }
            });
            var @__that_6 = @__that_5.Children;
            // The six numbers are m11, m12, m21, m22, offsetX, offsetY, so x' = m11·x + m21·y +
            // 0.42 and y' = m12·x + m22·y + 312.2: a turn just short of a quarter. For the
            // rectangle below, corner (142.43, 28.24) maps to about (28.8, 169.8) and corner
            // (170.46, 283.54) to about (284.1, 142.0). The result is the horizontal bar that
            // crosses the vertical one.
            var @__that_7 = new Avalonia.Media.DrawingGroup()
            {
                Transform = Avalonia.Media.Transform.Parse("0.000872664515235157,-0.999999619228249,0.999999619228249,0.000872664515235157,0.42,312.2")
            };
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_7.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4290361785u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("142.43,28.24,28.03,255.3")
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_6).Add((Avalonia.Media.Drawing)@__that_7);
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_5.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // The four outline arms use fill rule F1 (nonzero). Each path starts with
                // "M311.81,311.81z M0,0z", two single-point figures with no area, so they paint
                // nothing. This arm traces a U-shaped frame around the top arm from y 14.14 to
                // 141.88, open at the end facing the centre.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4284176215u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M311.81,311.81z M0,0z M170.44,14.14L170.44,14.14 142.46,14.14 128.39,14.14 128.39,28.22 128.39,141.88 142.46,141.88 142.46,28.22 170.44,28.22 170.44,141.88 184.51,141.88 184.51,14.14 170.44,14.14z")
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_5.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // The same frame mirrored for the bottom arm, y 169.85..297.64, open upward toward
                // the centre.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4284176215u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M311.81,311.81z M0,0z M142.45,297.64L142.45,297.64 170.43,297.64 184.5,297.64 184.5,283.55 184.5,169.85 170.43,169.85 170.43,283.55 142.45,283.55 142.45,169.85 128.38,169.85 128.38,297.64 142.45,297.64z")
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_5.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Frame around the left arm, x 14.71..142.45, open on its right side.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4284176215u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M311.81,311.81z M0,0z M14.71,141.87L14.71,141.87 14.71,169.84 14.71,183.92 28.79,183.92 142.45,183.92 142.45,169.84 28.79,169.84 28.79,141.87 142.45,141.87 142.45,127.8 14.71,127.8 14.71,141.87z")
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_5.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Frame around the right arm, x 170.43..298.17, open on its left side.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4284176215u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M311.81,311.81z M0,0z M298.17,169.84L298.17,169.84 298.17,141.87 298.17,127.8 284.09,127.8 170.43,127.8 170.43,141.87 284.09,141.87 284.09,169.84 170.43,169.84 170.43,183.92 298.17,183.92 298.17,169.84z")
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_3).Add((Avalonia.Media.Drawing)@__that_4);
            // The second layer is appended to the root after the first, so it paints over the plus
            // wherever they overlap.
            var @__that_8 = @__that_2.Children;
            var @__that_9 = new Avalonia.Media.DrawingGroup()
            {
                Opacity = 1.0d
            };
            var @__that_10 = @__that_9;
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // A box with a square hole. The outer square (x 184.5..226.83, y 183.92..226.25)
                // winds opposite to the inner one (x 198.57..212.76, y 198..212.18), so the
                // nonzero rule leaves the inner square unfilled. A white square added later fills
                // that hole.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M311.81,311.81z M0,0z M184.5,183.92L184.5,226.25 226.83,226.25 226.83,183.92z M212.76,212.18L198.57,212.18 198.57,198 212.76,198z")
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // The same box moved down to y 269.48..311.81; its outer edge sits on the bottom
                // of the clip.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M311.81,311.81z M0,0z M184.5,269.48L184.5,311.81 226.83,311.81 226.83,269.48z M212.76,297.74L198.57,297.74 198.57,283.55 212.76,283.55z")
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Box at x 269.5..311.83, y 269.48..311.81; the clip trims 0.02 off its right
                // edge.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M311.81,311.81z M0,0z M269.5,269.48L269.5,311.81 311.83,311.81 311.83,269.48z M297.76,297.74L283.57,297.74 283.57,283.55 297.76,283.55z")
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Vertical bar x 198.59..212.62, y 226.25..269.48, joining the top box to the one
                // below it.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("198.59,226.25,14.03,43.23")
                }
            });
            var @__that_11 = @__that_10.Children;
            // The 6.12303176911189E-17 entries are effectively zero, so the matrix is a quarter
            // turn with x' = y − 42.76 and y' = −x + 538.53. For the rectangle below, corner
            // (240.87, 269.03) maps to (226.27, 297.66) and corner (254.90, 312.26) to (269.50,
            // 283.63). This gives a horizontal bar that links the two bottom boxes.
            var @__that_12 = new Avalonia.Media.DrawingGroup()
            {
                Transform = Avalonia.Media.Transform.Parse("6.12303176911189E-17,-1,1,6.12303176911189E-17,-42.76,538.53")
            };
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_12.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("240.87,269.03,14.03,43.23")
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_11).Add((Avalonia.Media.Drawing)@__that_12);
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // uint.MaxValue sets every ARGB channel to 255, giving opaque white. These squares
                // come after the boxes so they paint into each box's hole. This one covers x
                // 198.57..212.77, y 197.98..212.18, matching the top box's hole to within 0.02.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(uint.MaxValue),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("198.57,197.98,14.2,14.2")
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Fills the bottom-left box's hole. It starts at x 198.5, 0.07 left of the hole,
                // so it overlaps the box outline slightly.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(uint.MaxValue),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("198.5,283.55,14.26,14.2")
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Fills the bottom-right box's hole at x 283.57..297.77.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(uint.MaxValue),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("283.57,283.55,14.2,14.2")
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_8).Add((Avalonia.Media.Drawing)@__that_9);
            // The image receives the root group only after both layers are complete; @__that_2 is
            // the same object as @__that_1.
            @__that_0.Drawing = (Avalonia.Media.Drawing)@__that_2;
            return @__that;
        }
        
        /// <summary>
        /// Uses the same canvas, clip and plus-shaped base as Build_48; only the top layer differs.
        /// Four boxes sit at the corners of a square whose left column starts at x 156.5, and bars
        /// on all four sides join them into a closed loop.
        /// </summary>
        public static object Build_49(System.IServiceProvider prov)
        {
            var c = CreateContext(prov);
            var @__that = new Avalonia.Media.DrawingImage();
            var @__that_0 = @__that;
            var @__that_1 = new Avalonia.Media.DrawingGroup()
            {
                ClipGeometry = Avalonia.Media.Geometry.Parse("M0,0 V311.81 H311.81 V0 H0 Z")
            };
            var @__that_2 = @__that_1;
            var @__that_3 = @__that_2.Children;
            // Base layer identical to Build_48's, built in the same order so the outline arms
            // cover both bars.
            var @__that_4 = new Avalonia.Media.DrawingGroup()
            {
                Opacity = 1.0d
            };
            var @__that_5 = @__that_4;
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_5.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4290361785u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("142.45,28.22,27.98,255.29")
                }
            });
            var @__that_6 = @__that_5.Children;
            var @__that_7 = new Avalonia.Media.DrawingGroup()
            {
                Transform = Avalonia.Media.Transform.Parse("0.000872664515235157,-0.999999619228249,0.999999619228249,0.000872664515235157,0.42,312.2")
            };
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_7.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4290361785u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("142.43,28.24,28.03,255.3")
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_6).Add((Avalonia.Media.Drawing)@__that_7);
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_5.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4284176215u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M311.81,311.81z M0,0z M170.44,14.14L170.44,14.14 142.46,14.14 128.39,14.14 128.39,28.22 128.39,141.88 142.46,141.88 142.46,28.22 170.44,28.22 170.44,141.88 184.51,141.88 184.51,14.14 170.44,14.14z")
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_5.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4284176215u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M311.81,311.81z M0,0z M142.45,297.64L142.45,297.64 170.43,297.64 184.5,297.64 184.5,283.55 184.5,169.85 170.43,169.85 170.43,283.55 142.45,283.55 142.45,169.85 128.38,169.85 128.38,297.64 142.45,297.64z")
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_5.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4284176215u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M311.81,311.81z M0,0z M14.71,141.87L14.71,141.87 14.71,169.84 14.71,183.92 28.79,183.92 142.45,183.92 142.45,169.84 28.79,169.84 28.79,141.87 142.45,141.87 142.45,127.8 14.71,127.8 14.71,141.87z")
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_5.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4284176215u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M311.81,311.81z M0,0z M298.17,169.84L298.17,169.84 298.17,141.87 298.17,127.8 284.09,127.8 170.43,127.8 170.43,141.87 284.09,141.87 284.09,169.84 170.43,169.84 170.43,183.92 298.17,183.92 298.17,169.84z")
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_3).Add((Avalonia.Media.Drawing)@__that_4);
            var @__that_8 = @__that_2.Children;
            // Top layer: boxes at the corners of x 156.5..311.83 by y 183.92..311.81, each with a
            // nonzero-rule hole that a white square fills later.
            var @__that_9 = new Avalonia.Media.DrawingGroup()
            {
                Opacity = 1.0d
            };
            var @__that_10 = @__that_9;
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Top-left box: outer x 156.5..198.83, hole x 170.57..184.76 by y 198..212.18.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M311.81,311.81z M0,0z M156.5,183.92L156.5,226.25 198.83,226.25 198.83,183.92z M184.76,212.18L170.57,212.18 170.57,198 184.76,198z")
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M311.81,311.81z M0,0z M156.5,269.48L156.5,311.81 198.83,311.81 198.83,269.48z M184.76,297.74L170.57,297.74 170.57,283.55 184.76,283.55z")
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Bottom-right box, at the same coordinates as in Build_48, so the clip again
                // trims 0.02 from its right edge.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M311.81,311.81z M0,0z M269.5,269.48L269.5,311.81 311.83,311.81 311.83,269.48z M297.76,297.74L283.57,297.74 283.57,283.55 297.76,283.55z")
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Left vertical bar x 170.59..184.62, joining the top-left and bottom-left boxes.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("170.59,226.25,14.03,43.23")
                }
            });
            var @__that_11 = @__that_10.Children;
            // Quarter turn with x' = y − 56.76 and y' = −x + 524.53. Corners (226.87, 255.03) and
            // (240.90, 326.26) map to (198.27, 297.66) and (269.50, 283.63). The bar therefore
            // runs along the bottom row, from just inside the left box's outline at 198.83 to the
            // right box at 269.5.
            var @__that_12 = new Avalonia.Media.DrawingGroup()
            {
                Transform = Avalonia.Media.Transform.Parse("6.12303176911189E-17,-1,1,6.12303176911189E-17,-56.76,524.53")
            };
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_12.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("226.87,255.03,14.03,71.23")
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_11).Add((Avalonia.Media.Drawing)@__that_12);
            var @__that_13 = @__that_10.Children;
            // The same turn with offsets 28.8 and 438.97 maps (226.87, 169.47) to (198.27, 212.10)
            // and (240.90, 240.70) to (269.50, 198.07). This gives the matching bar along the top
            // row.
            var @__that_14 = new Avalonia.Media.DrawingGroup()
            {
                Transform = Avalonia.Media.Transform.Parse("6.12303176911189E-17,-1,1,6.12303176911189E-17,28.8,438.97")
            };
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_14.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("226.87,169.47,14.03,71.23")
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_13).Add((Avalonia.Media.Drawing)@__that_14);
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Top-right box: outer x 269.5..311.83 by y 183.92..226.25.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M311.81,311.81z M0,0z M269.5,183.92L269.5,226.25 311.83,226.25 311.83,183.92z M297.76,212.18L283.57,212.18 283.57,198 297.76,198z")
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Right vertical bar x 283.65..297.68, joining the two right-hand boxes.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("283.65,226.25,14.03,43.23")
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // The white squares come after every box and bar in this group, so nothing later
                // paints over them. This one fills the bottom-left hole.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(uint.MaxValue),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("170.57,283.55,14.2,14.2")
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(uint.MaxValue),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("283.57,283.55,14.2,14.2")
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(uint.MaxValue),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("283.57,197.98,14.2,14.2")
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_10.Children).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(uint.MaxValue),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("170.57,197.98,14.2,14.2")
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_8).Add((Avalonia.Media.Drawing)@__that_9);
            // Attaches the finished root group to the image, as in Build_48.
            @__that_0.Drawing = (Avalonia.Media.Drawing)@__that_2;
            return @__that;
        }
        
        /// <summary>
        /// Returns an image on a 663.4 by 544.1 canvas: a curved band, four filled circles and a
        /// white bar. All are added directly to the clipped root with no inner groups, so paint
        /// order is simply call order.
        /// </summary>
        public static object Build_50(System.IServiceProvider prov)
        {
            var c = CreateContext(prov);
            var @__that = new Avalonia.Media.DrawingImage();
            var @__that_0 = @__that;
            var @__that_1 = new Avalonia.Media.DrawingGroup()
            {
                ClipGeometry = Avalonia.Media.Geometry.Parse("M0,0 V544.1 H663.4 V0 H0 Z")
            };
            var @__that_2 = @__that_1;
            var @__that_3 = @__that_2.Children;
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_3).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // The band is bounded by two curves that run from the left edge (x 0, y
                // 10.3..44.4) to the bottom edge (y 544.1, x 629..663.5). Its last point at x
                // 663.5 lies 0.1 past the clip, which cuts that sliver.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M663.4,544.1z M0,0z M620.7,391.5C589.2,317 543.6,249.4 486.4,192.3 369,74.6 209.5,8.6 43.3,8.8 28.8,8.8 14.3,9.3 0,10.3L0,44.4C14.3,43.4 28.7,42.8 43.3,42.8 339,42.8 584.9,260.5 629,544.1L663.5,544.1C655.7,491.6,641.4,440.4,620.7,391.5z")
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_3).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Three circles share radius 57.9 and one colour; each is a separate drawing, so
                // overlaps between them paint twice in the same colour.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4289741116u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.EllipseGeometry()
                {
                    RadiusX = 57.9d,
                    RadiusY = 57.9d,
                    Center = new Avalonia.Point(423.5d, 159.0d)
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_3).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4289741116u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.EllipseGeometry()
                {
                    RadiusX = 57.9d,
                    RadiusY = 57.9d,
                    Center = new Avalonia.Point(575.0d, 350.4d)
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_3).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Centred at (205.9, 57.9) with radius 57.9, so its top touches y 0 exactly.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4289741116u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.EllipseGeometry()
                {
                    RadiusX = 57.9d,
                    RadiusY = 57.9d,
                    Center = new Avalonia.Point(205.9d, 57.9d)
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_3).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // The largest circle, radius 131.2 at (212.7, 400.5), spans x 81.5..343.9 and y
                // 269.3..531.7.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4289741116u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.EllipseGeometry()
                {
                    RadiusX = 131.2d,
                    RadiusY = 131.2d,
                    Center = new Avalonia.Point(212.7d, 400.5d)
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_3).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Added last so it paints over the large circle. The bar covers x 132.3..293.2 and
                // y 378.1..423.0, centred at (212.75, 400.55), within 0.05 of the circle's centre.
                // Its farthest corner is about 83.5 from that centre, well under the radius 131.2,
                // so the bar stays entirely inside the circle.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(uint.MaxValue),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.RectangleGeometry()
                {
                    Rect = Avalonia.Rect.Parse("132.3,378.1,160.9,44.9")
                }
            });
            // Attaches the completed root group to the image.
            @__that_0.Drawing = (Avalonia.Media.Drawing)@__that_2;
            return @__that;
        }
        
        /// <summary>
        /// Returns an image on a 697-unit square canvas: a stroked ring, three filled circles and a
        /// four-point filled shape, all in the same colour and appended to the clipped root in
        /// order.
        /// </summary>
        public static object Build_51(System.IServiceProvider prov)
        {
            var c = CreateContext(prov);
            var @__that = new Avalonia.Media.DrawingImage();
            var @__that_0 = @__that;
            var @__that_1 = new Avalonia.Media.DrawingGroup()
            {
                ClipGeometry = Avalonia.Media.Geometry.Parse("M0,0 V697 H697 V0 H0 Z")
            };
            var @__that_2 = @__that_1;
            var @__that_3 = @__that_2.Children;
            // This drawing is built step by step. It gets a Pen but no Brush, so only the circle's
            // outline is painted and its interior stays empty.
            var @__that_4 = new Avalonia.Media.GeometryDrawing();
            var @__that_5 = @__that_4;
            // The stroke is centred on the geometry, extending 24.395 units to each side.
            @__that_5.Pen = (Avalonia.Media.IPen)new Avalonia.Media.Pen()
            {
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u),
                Thickness = 48.79d,
                LineJoin = Avalonia.Media.PenLineJoin.Round
            };
            // With the stroke, the ring covers radii 279.405..328.195 around (328.2, 368.8). Its
            // left edge lands at x 0.005 and its bottom at y 696.995, just inside the clip.
            @__that_5.Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.EllipseGeometry()
            {
                RadiusX = 303.8d,
                RadiusY = 303.8d,
                Center = new Avalonia.Point(328.2d, 368.8d)
            };
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_3).Add((Avalonia.Media.Drawing)@__that_4);
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_3).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Filled circles of radius 64.9; this one's top touches y 0.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.EllipseGeometry()
                {
                    RadiusX = 64.9d,
                    RadiusY = 64.9d,
                    Center = new Avalonia.Point(340.0d, 64.9d)
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_3).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Centred at (543.6, 153.4), clear of every edge of the canvas.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.EllipseGeometry()
                {
                    RadiusX = 64.9d,
                    RadiusY = 64.9d,
                    Center = new Avalonia.Point(543.6d, 153.4d)
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_3).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // Its right edge reaches x 697.0, exactly the clip boundary.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u),
                Geometry = (Avalonia.Media.Geometry)new Avalonia.Media.EllipseGeometry()
                {
                    RadiusX = 64.9d,
                    RadiusY = 64.9d,
                    Center = new Avalonia.Point(632.1d, 351.3d)
                }
            });
            ((Avalonia.Collections.AvaloniaList<Avalonia.Media.Drawing>)@__that_3).Add((Avalonia.Media.Drawing)new Avalonia.Media.GeometryDrawing()
            {
                // A filled shape through (167.9, 364.2), (404.9, 274.6), (382.7, 523) and (286.4,
                // 435.5) under the nonzero rule. Repeating the start point after L adds only a
                // zero-length segment, and the leading "M697,697z M0,0z" figures have no area.
                Brush = (Avalonia.Media.IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u),
                Geometry = Avalonia.Media.Geometry.Parse("F1 M697,697z M0,0z M167.9,364.2L167.9,364.2 404.9,274.6 382.7,523 286.4,435.5z")
            });
            // Attaches the completed root group to the image before returning it.
            @__that_0.Drawing = (Avalonia.Media.Drawing)@__that_2;
            return @__that;
        }
    }
}
}
