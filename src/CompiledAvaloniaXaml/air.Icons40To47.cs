/*
 * Builds vector icons as Avalonia DrawingImage objects, one per Build_N method, from hard-coded
 * shapes, colours and transforms. Each method follows the same path: create a DrawingImage, create
 * a root DrawingGroup whose ClipGeometry is a rectangle from the origin to the icon's canvas size,
 * add filled or stroked GeometryDrawing children, sometimes inside nested or transformed groups,
 * then attach the root as the image's Drawing and return it typed as object. The methods share no
 * state and none reads its IServiceProvider argument, so they can be called in any order and each
 * call returns a new object graph. Within a group, children render in the order they are added, so
 * later shapes paint over earlier ones.
 */
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Data;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Media;
using global::Avalonia.Media.Immutable;
using global::Avalonia.Animation;
using global::Avalonia.Animation.Easings;
using global::System;
namespace CompiledAvaloniaXaml
{
    public partial class air
    {
        private partial class XamlClosure_55
        {
            /// <summary>
            /// Builds an 800 by 800 icon from two solid rectangles and a ring, all in one dark grey
            /// with full alpha; the Color constructor takes alpha first, then red, green and blue.
            /// </summary>
            public static object Build_40(global::System.IServiceProvider param)
            {
                var typedValue = new DrawingImage();

                // The clip rectangle runs from 0,0 to 800,800, the canvas size, so anything drawn
                // outside that square is cut off; every method here sets its clip the same way for
                // its own canvas.
                var _01 = new DrawingGroup { ClipGeometry = Geometry.Parse("M0,0 V800 H800 V0 H0 Z") };

                // Opacity 1 leaves the children fully opaque, so this group only gathers the three
                // drawings under the root.
                var _11 = new DrawingGroup
                {
                    Opacity = 1,
                };
                // Rect.Parse takes x,y,width,height, so this square spans 366.7 to 446.7 across
                // and 234 to 314 down.
                _11.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 91, 87, 87)),
                    Geometry = new RectangleGeometry
                    {
                        Rect = Rect.Parse("366.7,234,80,80"),
                    },
                });
                // This rectangle shares the square's x range and runs from 357 to 567.5 down,
                // leaving a 43-unit gap below the square.
                _11.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 91, 87, 87)),
                    Geometry = new RectangleGeometry
                    {
                        Rect = Rect.Parse("366.7,357,80,210.5"),
                    },
                });
                // F0 selects the even-odd fill rule. The path holds two circles centred on
                // 400,400, of radius about 333.3 and 266.7, traced in the same direction. Under
                // even-odd the inner disc is crossed twice and left unfilled, giving a ring about
                // 66.6 wide, whereas the nonzero rule would fill the whole outer disc. The leading
                // M800,800z and M0,0z figures have zero length and paint nothing.
                _11.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 91, 87, 87)),
                    Geometry = Geometry.Parse("F0 M800,800z M0,0z M400,733.3C584.1,733.3 733.3,584.1 733.3,400 733.3,215.9 584.1,66.6999999999999 400,66.6999999999999 215.9,66.7 66.7,215.9 66.7,400 66.7,584.1 215.9,733.3 400,733.3z M400,666.7C547.3,666.7 666.7,547.3 666.7,400 666.7,252.7 547.3,133.3 400,133.3 252.7,133.3 133.3,252.7 133.3,400 133.3,547.3 252.7,666.7 400,666.7z"),
                });

                _01.Children.Add(_11);

                typedValue.Drawing = _01;
                return typedValue;
            }
            /// <summary>
            /// Builds a 240.1 by 240.2 icon: two grey bars crossing on the diagonals, with four
            /// dark outlines painted over them near the corners.
            /// </summary>
            public static object Build_41(global::System.IServiceProvider param)
            {
                var typedValue = new DrawingImage();

                var _01 = new DrawingGroup { ClipGeometry = Geometry.Parse("M0,0 V240.2 H240.1 V0 H0 Z") };

                // The six numbers are m11, m12, m21, m22, offsetX and offsetY; 0.7071 is cos 45°,
                // so this rotates by −45 degrees and then shifts. For example, the bar's centre
                // 156.47,155.9 maps to about 0.7071×312.37−100.81 ≈ 120.07 across and
                // 0.7071×(−0.57)+120.5 ≈ 120.1 down, the middle of the canvas.
                var _11 = new DrawingGroup
                {
                    Transform = Transform.Parse("0.707106781186548,-0.707106781186547,0.707106781186547,0.707106781186548,-100.81,120.5"),
                };
                _11.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 185, 185, 185)),
                    Geometry = new RectangleGeometry
                    {
                        Rect = Rect.Parse("28.82,141.9,255.3,28"),
                    },
                });

                _01.Children.Add(_11);

                // The second bar is tall rather than wide, and its matrix is nearly the same −45°
                // rotation, differing from the first only in the fourth decimal place, so the two
                // bars cross near the canvas centre at right angles.
                var _121 = new DrawingGroup
                {
                    Transform = Transform.Parse("0.707723578936684,-0.706489444943837,0.706489444943837,0.707723578936684,-100.83,120.25"),
                };
                _121.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 185, 185, 185)),
                    Geometry = new RectangleGeometry
                    {
                        Rect = Rect.Parse("142.38,28.24,28,255.3"),
                    },
                });

                _01.Children.Add(_121);

                // The four dark F1 (nonzero rule) paths are added after both bar groups so they
                // paint over the bars. This one lies toward the top-right corner and the next
                // three toward the bottom-left, top-left and bottom-right corners. Each path
                // starts with a zero-length segment that adds no area.
                _01.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 46, 45, 45)),
                    Geometry = Geometry.Parse("F1 M240.1,240.2z M0,0z M230.2,29.8L230.2,29.8 210.4,10 200.4,0 190.5,10 110.1,90.3 120.1,100.3 200.4,19.9 220.2,39.7 139.8,120.1 149.8,130 240.1,39.7 230.2,29.8z"),
                });
                _01.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 46, 45, 45)),
                    Geometry = Geometry.Parse("F1 M240.1,240.2z M0,0z M9.9,210.4L9.9,210.4 29.7,230.2 39.6,240.2 49.6,230.2 130,149.8 120.1,139.9 39.7,220.3 19.9,200.5 100.3,120.1 90.3,110.1 0,200.5 9.9,210.4z"),
                });
                _01.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 46, 45, 45)),
                    Geometry = Geometry.Parse("F1 M240.1,240.2z M0,0z M29.7,10L29.7,10 10,29.7 0,39.7 10,49.6 90.3,130 100.3,120.1 19.9,39.7 39.7,19.9 120.1,100.3 130,90.3 39.7,0 29.7,10z"),
                });
                _01.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 46, 45, 45)),
                    Geometry = Geometry.Parse("F1 M240.1,240.2z M0,0z M210.4,230.2L210.4,230.2 230.2,210.4 240.1,200.4 230.2,190.5 149.8,110.1 139.8,120.1 220.2,200.4 200.4,220.2 120.1,139.8 110.1,149.8 200.4,240.1 210.4,230.2z"),
                });

                typedValue.Drawing = _01;
                return typedValue;
            }
            /// <summary>
            /// Uses the same clip, transforms and shapes as Build_41, but the two crossing bars are
            /// pure red 255,0,0 instead of grey, while the corner outlines keep the dark 46,45,45.
            /// A geometry edit made to only one of these two methods makes the icons differ in
            /// shape as well as colour.
            /// </summary>
            public static object Build_42(global::System.IServiceProvider param)
            {
                var typedValue = new DrawingImage();

                var _01 = new DrawingGroup { ClipGeometry = Geometry.Parse("M0,0 V240.2 H240.1 V0 H0 Z") };

                var _11 = new DrawingGroup
                {
                    Transform = Transform.Parse("0.707106781186548,-0.707106781186547,0.707106781186547,0.707106781186548,-100.81,120.5"),
                };
                _11.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 255, 0, 0)),
                    Geometry = new RectangleGeometry
                    {
                        Rect = Rect.Parse("28.82,141.9,255.3,28"),
                    },
                });

                _01.Children.Add(_11);

                var _121 = new DrawingGroup
                {
                    Transform = Transform.Parse("0.707723578936684,-0.706489444943837,0.706489444943837,0.707723578936684,-100.83,120.25"),
                };
                _121.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 255, 0, 0)),
                    Geometry = new RectangleGeometry
                    {
                        Rect = Rect.Parse("142.38,28.24,28,255.3"),
                    },
                });

                _01.Children.Add(_121);

                _01.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 46, 45, 45)),
                    Geometry = Geometry.Parse("F1 M240.1,240.2z M0,0z M230.2,29.8L230.2,29.8 210.4,10 200.4,0 190.5,10 110.1,90.3 120.1,100.3 200.4,19.9 220.2,39.7 139.8,120.1 149.8,130 240.1,39.7 230.2,29.8z"),
                });
                _01.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 46, 45, 45)),
                    Geometry = Geometry.Parse("F1 M240.1,240.2z M0,0z M9.9,210.4L9.9,210.4 29.7,230.2 39.6,240.2 49.6,230.2 130,149.8 120.1,139.9 39.7,220.3 19.9,200.5 100.3,120.1 90.3,110.1 0,200.5 9.9,210.4z"),
                });
                _01.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 46, 45, 45)),
                    Geometry = Geometry.Parse("F1 M240.1,240.2z M0,0z M29.7,10L29.7,10 10,29.7 0,39.7 10,49.6 90.3,130 100.3,120.1 19.9,39.7 39.7,19.9 120.1,100.3 130,90.3 39.7,0 29.7,10z"),
                });
                _01.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 46, 45, 45)),
                    Geometry = Geometry.Parse("F1 M240.1,240.2z M0,0z M210.4,230.2L210.4,230.2 230.2,210.4 240.1,200.4 230.2,190.5 149.8,110.1 139.8,120.1 220.2,200.4 200.4,220.2 120.1,139.8 110.1,149.8 200.4,240.1 210.4,230.2z"),
                });

                typedValue.Drawing = _01;
                return typedValue;
            }
            /// <summary>
            /// Builds a 650 by 450 outline icon; the drawing has a Pen but no Brush, so nothing is
            /// filled and only the stroke shows.
            /// </summary>
            public static object Build_43(global::System.IServiceProvider param)
            {
                var typedValue = new DrawingImage();

                var _01 = new DrawingGroup { ClipGeometry = Geometry.Parse("M0,0 V450 H650 V0 H0 Z") };

                // The translation moves every point by −75,−141.67 so that the path, written in
                // larger coordinates, lands inside the clip; for example, the start point
                // 100,466.67 becomes 25,325.
                var _11 = new DrawingGroup
                {
                    Opacity = 1,
                    Transform = Transform.Parse("1,0,0,1,-75,-141.67"),
                };
                // Several subpaths begin with M and are never closed, so they are stroked as open
                // lines; the last four meet at 233.33,266.67 and run 100 units up, down, left and
                // right. Square caps extend each end by half the 50 thickness: the top arm ends at
                // 233.33,166.67, which after translation is 158.33,25, and its cap reaches y 0,
                // exactly the clip's top edge.
                _11.Children.Add(new GeometryDrawing
                {
                    Geometry = Geometry.Parse("F1 M650,450z M0,0z M100,466.67L100,500A66.67,66.67,0,0,0,166.67,566.67L633.33,566.67A66.67,66.67,0,0,0,700,500L700,433.33A66.66,66.66,0,0,0,633.33,366.67L433.33,366.67 M333.33,266.67L233.33,266.67 M233.33,266.67L133.33,266.67 M233.33,266.67L233.33,166.67 M233.33,266.67L233.33,366.67"),
                    Pen = new Pen
                    {
                        Brush = new ImmutableSolidColorBrush(new Color(255, 91, 87, 87)),
                        Thickness = 50,
                        LineCap = PenLineCap.Square,
                        LineJoin = PenLineJoin.Round,
                    },
                });

                _01.Children.Add(_11);

                typedValue.Drawing = _01;
                return typedValue;
            }
            /// <summary>
            /// Builds a 588.33 by 574.53 outline icon that is stroked only, with a 55-wide pen and
            /// no fill.
            /// </summary>
            public static object Build_44(global::System.IServiceProvider param)
            {
                var typedValue = new DrawingImage();

                var _01 = new DrawingGroup { ClipGeometry = Geometry.Parse("M0,0 V574.53 H588.33 V0 H0 Z") };

                // The translation by −105.83,−119.64, together with square caps reaching 27.5 past
                // each end, fits the stroke to the clip. The corner 133.33,666.67 becomes
                // 27.5,547.03, and its cap reaches x 0 and y 574.53; the end at 666.67 becomes
                // 560.84, whose cap reaches 588.34, within rounding of the 588.33 width.
                var _11 = new DrawingGroup
                {
                    Opacity = 1,
                    Transform = Transform.Parse("1,0,0,1,-105.83,-119.64"),
                };
                // The path holds one open horizontal line and one closed outline whose rounded
                // corners come from A arc commands of radius about 33.3; Round joins soften the
                // corners where straight segments meet.
                _11.Children.Add(new GeometryDrawing
                {
                    Geometry = Geometry.Parse("F1 M588.33,574.53z M0,0z M133.33,666.67L666.67,666.67 M133.33,666.67L133.33,533.34 495.62,171.05 495.68,170.99C508.84,157.83,515.43,151.24,523.03,148.77A33.29,33.29,0,0,1,543.64,148.77C551.23,151.23,557.82,157.77,570.96,170.96L628.96,228.96C642.16,242.16,648.77,248.76,651.24,256.37A33.33,33.33,0,0,1,651.24,276.97C648.77,284.58,642.18,291.17,628.99,304.35L628.99,304.35 266.67,666.67z"),
                    Pen = new Pen
                    {
                        Brush = new ImmutableSolidColorBrush(new Color(255, 91, 87, 87)),
                        Thickness = 55,
                        LineCap = PenLineCap.Square,
                        LineJoin = PenLineJoin.Round,
                    },
                });

                _01.Children.Add(_11);

                typedValue.Drawing = _01;
                return typedValue;
            }
            /// <summary>
            /// Builds a small 23.5 by 21.5 icon from three dark filled outlines and one coloured
            /// rectangle, with no nested groups and no transforms.
            /// </summary>
            public static object Build_45(global::System.IServiceProvider param)
            {
                var typedValue = new DrawingImage();

                var _01 = new DrawingGroup { ClipGeometry = Geometry.Parse("M0,0 V21.5 H23.5 V0 H0 Z") };

                _01.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 91, 87, 87)),
                    Geometry = Geometry.Parse("F1 M23.5,21.5z M0,0z M21.5,1.5L21.5,1.5 21.5,0 12,0 12,1.5 16,1.5 16,20 12,20 12,21.5 21.5,21.5 21.5,20 17.5,20 17.5,1.5 21.5,1.5z"),
                });
                _01.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 91, 87, 87)),
                    Geometry = Geometry.Parse("F1 M23.5,21.5z M0,0z M12.5,5.5L12.5,5.5 12.5,4 0,4 0,17.5 12.5,17.5 12.5,16 1.5,16 1.5,5.5 12.5,5.5z"),
                });
                _01.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 91, 87, 87)),
                    Geometry = Geometry.Parse("F1 M23.5,21.5z M0,0z M21,16L21,16 21,17.5 23.5,17.5 23.5,4 21,4 21,5.5 22,5.5 22,16 21,16z"),
                });
                // Added last so it paints above the dark shapes. It spans 2.83 to 12.5 across and
                // 7.05 to 14.54 down, inside the region bounded by the second path, which runs
                // from x 0 to 12.5 and y 4 to 17.5.
                _01.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 249, 177, 56)),
                    Geometry = new RectangleGeometry
                    {
                        Rect = Rect.Parse("2.83,7.05,9.67,7.49"),
                    },
                });

                typedValue.Drawing = _01;
                return typedValue;
            }
            /// <summary>
            /// Builds a 784.6 by 573.6 icon from one closed polygon that is both filled grey and
            /// stroked dark.
            /// </summary>
            public static object Build_46(global::System.IServiceProvider param)
            {
                var typedValue = new DrawingImage();

                var _01 = new DrawingGroup { ClipGeometry = Geometry.Parse("M0,0 V573.6 H784.6 V0 H0 Z") };

                var _11 = new DrawingGroup
                {
                    Opacity = 1,
                };
                // The 40-wide pen is centred on the outline, so 20 units of stroke fall over the
                // grey fill and 20 outside it. Miter joins keep the polygon's corners sharp, and
                // at narrow angles the miter tip reaches farther than 20 units from the vertex.
                _11.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 185, 185, 185)),
                    Geometry = Geometry.Parse("F1 M784.6,573.6z M0,0z M340.3,492.3L340.3,492.3 41.4,193.4 112.1,122.7 342.8,353.4 676.6,42.9 744.7,116.1z"),
                    Pen = new Pen
                    {
                        Brush = new ImmutableSolidColorBrush(new Color(255, 46, 45, 45)),
                        Thickness = 40,
                        LineJoin = PenLineJoin.Miter,
                    },
                });

                _01.Children.Add(_11);

                typedValue.Drawing = _01;
                return typedValue;
            }
            /// <summary>
            /// Builds a 311.81 by 311.81 icon: a grey cross, four dark outlines around the ends of
            /// its arms, and a separately grouped square in the bottom-right corner.
            /// </summary>
            public static object Build_47(global::System.IServiceProvider param)
            {
                var typedValue = new DrawingImage();

                var _01 = new DrawingGroup { ClipGeometry = Geometry.Parse("M0,0 V311.81 H311.81 V0 H0 Z") };

                var _11 = new DrawingGroup
                {
                    Opacity = 1,
                };
                // This vertical bar spans x 142.45 to 170.43 and y 28.22 to 283.51.
                _11.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 185, 185, 185)),
                    Geometry = new RectangleGeometry
                    {
                        Rect = Rect.Parse("142.45,28.22,27.98,255.29"),
                    },
                });

                // This matrix rotates by about −90 degrees (m11 near 0, m12 near −1), mapping a
                // point x,y to roughly y+0.42, −x+312.2. The nested bar's x range 142.43 to 170.46
                // becomes y 169.77 to 141.74, and its y range 28.24 to 283.54 becomes x 28.66 to
                // 283.96. The bar therefore lies horizontally across the vertical one and forms a
                // cross.
                var _1121 = new DrawingGroup
                {
                    Transform = Transform.Parse("0.000872664515235157,-0.999999619228249,0.999999619228249,0.000872664515235157,0.42,312.2"),
                };
                _1121.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 185, 185, 185)),
                    Geometry = new RectangleGeometry
                    {
                        Rect = Rect.Parse("142.43,28.24,28.03,255.3"),
                    },
                });

                _11.Children.Add(_1121);

                // Painted after the cross so the four dark outlines sit on top. Each is a U shape
                // 14.07 thick around one arm end, in turn top, bottom, left and right; this first
                // one spans x 128.39 to 184.51 and encloses the vertical bar's top end.
                _11.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 91, 87, 87)),
                    Geometry = Geometry.Parse("F1 M311.81,311.81z M0,0z M170.44,14.14L170.44,14.14 142.46,14.14 128.39,14.14 128.39,28.22 128.39,141.88 142.46,141.88 142.46,28.22 170.44,28.22 170.44,141.88 184.51,141.88 184.51,14.14 170.44,14.14z"),
                });
                _11.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 91, 87, 87)),
                    Geometry = Geometry.Parse("F1 M311.81,311.81z M0,0z M142.45,297.64L142.45,297.64 170.43,297.64 184.5,297.64 184.5,283.55 184.5,169.85 170.43,169.85 170.43,283.55 142.45,283.55 142.45,169.85 128.38,169.85 128.38,297.64 142.45,297.64z"),
                });
                _11.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 91, 87, 87)),
                    Geometry = Geometry.Parse("F1 M311.81,311.81z M0,0z M14.71,141.87L14.71,141.87 14.71,169.84 14.71,183.92 28.79,183.92 142.45,183.92 142.45,169.84 28.79,169.84 28.79,141.87 142.45,141.87 142.45,127.8 14.71,127.8 14.71,141.87z"),
                });
                _11.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 91, 87, 87)),
                    Geometry = Geometry.Parse("F1 M311.81,311.81z M0,0z M298.17,169.84L298.17,169.84 298.17,141.87 298.17,127.8 284.09,127.8 170.43,127.8 170.43,141.87 284.09,141.87 284.09,169.84 170.43,169.84 170.43,183.92 298.17,183.92 298.17,169.84z"),
                });

                _01.Children.Add(_11);

                // A separate group added to the root after _11, so this square paints over
                // anything beneath it in the bottom-right corner.
                var _1161 = new DrawingGroup
                {
                    Opacity = 1,
                };
                // Holds two subpaths: an outer square spanning x 241.62 to 298.17 and y 241.09 to
                // 297.64, and an inner one spanning x 255.69 to 284.1 and y 255.16 to 283.57. They
                // are traced in opposite directions, so under the nonzero rule F1 the inner square
                // stays unfilled.
                _1161.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 249, 177, 56)),
                    Geometry = Geometry.Parse("F1 M311.81,311.81z M0,0z M284.1,241.09L241.62,241.09 241.62,297.64 298.17,297.64 298.17,241.09z M284.1,283.57L255.69,283.57 255.69,255.16 284.1,255.16z"),
                });
                // Since 255.69+28.41 = 284.1 and 255.16+28.41 = 283.57, this white rectangle
                // exactly fills the hole left by the previous path, giving a white square framed
                // by the coloured border.
                _1161.Children.Add(new GeometryDrawing
                {
                    Brush = new ImmutableSolidColorBrush(new Color(255, 255, 255, 255)),
                    Geometry = new RectangleGeometry
                    {
                        Rect = Rect.Parse("255.69,255.16,28.41,28.41"),
                    },
                });

                _01.Children.Add(_1161);

                typedValue.Drawing = _01;
                return typedValue;
            }
        }
    }
}
