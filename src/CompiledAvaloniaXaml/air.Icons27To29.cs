/*
 * Builds three vector images, each a DrawingImage whose Drawing is a clipped DrawingGroup tree of
 * filled geometries, returned as a plain object from a static method that takes an
 * IServiceProvider. Each method first calls CreateContext with the provider, then constructs a
 * fresh image on every call, so no state is shared between calls or methods. A DrawingGroup paints
 * its children in list order, so in each image the first child group forms the lower layer and
 * later groups are painted over it. Colours are packed 32-bit ARGB values given to immutable
 * brushes, and shapes come from parsed path markup, ellipses or rectangles.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class air
    {
        private partial class XamlClosure_55
        {
            /// <summary>
            /// Builds the first image in a 757.8 by 800 coordinate space: a lower group of two
            /// shapes in one fill and an upper group of six outline shapes in a second fill. The
            /// prov argument is only handed to CreateContext; nothing else in the method reads it.
            /// </summary>
            public static global::System.Object  Build_27(global::System.IServiceProvider prov)
            {
                var newServices = CreateContext(prov);
                var root = new DrawingImage();
                // The clip path traces a rectangle: from the origin, V800 goes down to y 800,
                // H757.8 goes across to x 757.8, and the path then returns up and left, so
                // anything drawn outside 0 to 757.8 by 0 to 800 is cut off.
                root.Drawing = new DrawingGroup {
                    ClipGeometry = Avalonia.Media.Geometry.Parse("M0,0 V800 H757.8 V0 H0 Z"), 
                    Children = 
                    {
                        new DrawingGroup {
                            // This group is the first child, so its circle and polygon are painted
                            // before, and therefore under, the outline group that follows; Opacity
                            // 1 leaves them at their brushes' own alpha.
                            Opacity = 1, 
                            Children = 
                            {
                                new GeometryDrawing {
                                    // The uint is an ARGB colour packed into 32 bits with alpha in
                                    // the top byte, and every shape in this lower group uses the
                                    // same value. The circle is centred at (379, 83.3) with radius
                                    // 69.3, so it spans x 309.7 to 448.3 and y 14 to 152.6.
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u), 
                                    Geometry = new EllipseGeometry {
                                        RadiusX = 69.3, RadiusY = 69.3, Center = new Avalonia.Point(379, 83.3)
                                    }
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u), 
                                    Geometry = Avalonia.Media.Geometry.Parse("F1 M757.8,800z M0,0z M245.4,485.7L245.4,485.7 270.9,257.9 309.3,221.9 446.4,217.3 488.2,253.3 512.6,479.9 489.4,519.4 462.2,534.5 442.9,782 316.3,782 295.6,522.9z"), 
                                }
                            }
                        }, 
                        new DrawingGroup {
                            Opacity = 1, 
                            Children = 
                            {
                                new GeometryDrawing {
                                    // This second fill value is shared by all six drawings in the
                                    // upper group. In each path, F1 selects the nonzero fill rule,
                                    // and the leading M757.8,800z and M0,0z are zero-length closed
                                    // subpaths at the clip's far corner and at the origin that
                                    // enclose no area. This first path has an outer circle of
                                    // radius 83.3 around (612.2, 116.7) and an inner one of radius
                                    // 50 wound the opposite way, so nonzero filling leaves the
                                    // middle empty and paints a ring.
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), 
                                    Geometry = Avalonia.Media.Geometry.Parse("F1 M757.8,800z M0,0z M612.2,200C658.2,200 695.5,162.7 695.5,116.7 695.5,70.7 658.2,33.4 612.2,33.4 566.2,33.4 528.9,70.7 528.9,116.7 528.9,116.7 528.9,116.7 528.9,116.7 529,162.7 566.2,199.9 612.2,200z M612.2,66.7C639.8,66.7 662.2,89.1 662.2,116.7 662.2,144.3 639.8,166.7 612.2,166.7 584.6,166.7 562.2,144.3 562.2,116.7 562.3,89.1 584.6,66.7 612.2,66.7z"), 
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), 
                                    Geometry = Avalonia.Media.Geometry.Parse("F1 M757.8,800z M0,0z M757.4,477.2L736,306.4C730.8,264.7,695.3,233.4,653.3,233.4L571,233.4C561.5,233.4 552.1,235.1 543.2,238.3 534.6,241.5 530.1,251.1 533.3,259.7 536.4,268.2 545.8,272.6 554.3,269.7 559.6,267.8 565.3,266.7 570.9,266.7L653.2,266.7C678.4,266.7,699.6,285.5,702.8,310.5L724.2,481.3C725.4,490.4 718.9,498.7 709.8,499.9 709.1,500 708.4,500 707.7,500L695.5,500C686.7,500,679.4,506.8,678.8,515.5L663.3,733.4 561,733.4 549,565.5C548.4,556.3 540.3,549.1 531.2,550.1 522,550.8 515.1,558.7 515.8,567.9L528.9,751.3C529.6,760,536.8,766.7,545.5,766.8L678.9,766.8C687.6,766.8,694.9,760.1,695.5,751.4L711.1,533.4C738.7,531.6 759.5,507.8 757.7,480.2 757.6,479.1 757.5,478.1 757.4,477.2L757.4,477.2z"), 
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), 
                                    Geometry = Avalonia.Media.Geometry.Parse("F1 M757.8,800z M0,0z M226.3,553.8C217.2,553 209.3,559.8 208.5,568.8 208.5,568.9 208.5,569.1 208.5,569.2L196.8,733.3 94.4,733.3 78.9,515.5C78.2,506.7,71,500,62.2,500L50,500C40.8,500 33.3,492.6 33.3,483.4 33.3,482.7 33.3,482 33.4,481.3L54.8,310.5C57.9,285.5,79.2,266.7,104.4,266.7L186.7,266.7C191,266.8 195.2,267.4 199.3,268.6 208.3,270.7 217.3,265.2 219.4,256.2 221.5,247.5 216.3,238.8 207.8,236.3 200.9,234.4 193.9,233.4 186.7,233.4L104.4,233.4C62.4,233.5,27,264.7,21.7,306.4L0.4,477.1C-3,504.5 16.4,529.5 43.8,532.9 44.8,533 45.7,533.1 46.7,533.2L62.3,751.2C63,759.9,70.2,766.6,78.9,766.6L212.2,766.6C221,766.6,228.2,759.9,228.9,751.1L241.7,571.5C242.4,562.5,235.5,554.5,226.3,553.8z"), 
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), 
                                    Geometry = Avalonia.Media.Geometry.Parse("F1 M757.8,800z M0,0z M145.6,200C191.6,200 228.9,162.7 228.9,116.7 228.9,70.7 191.6,33.4 145.6,33.4 99.6,33.4 62.3,70.7 62.3,116.7 62.3,116.7 62.3,116.7 62.3,116.7 62.3,162.7 99.6,199.9 145.6,200z M145.6,66.7C173.2,66.7 195.6,89.1 195.6,116.7 195.6,144.3 173.2,166.7 145.6,166.7 118,166.7 95.6,144.3 95.6,116.7L95.6,116.7C95.6,89.1,117.9,66.7,145.6,66.7z"), 
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), 
                                    Geometry = Avalonia.Media.Geometry.Parse("F1 M757.8,800z M0,0z M525.7,474.6L503.5,281C498.3,234.8,461.7,200,418.5,200L333.4,200C290.3,200,253.7,234.8,248.5,281L226.4,474.6C224.5,490.6 229.5,506.6 240.1,518.7 248.8,528.7 261.1,534.7 274.3,535.5L292.7,784.6C293.4,793.3,300.6,800,309.3,800L442.6,800C451.3,800,458.6,793.3,459.2,784.6L477.6,535.5C490.8,534.7 503.1,528.6 511.8,518.7 522.6,506.6 527.6,490.6 525.7,474.6z M487.1,496.5C484,500.1,479.6,502.1,474.9,502.3L462.2,502.3C453.5,502.3,446.2,509,445.6,517.7L427.2,766.7 324.9,766.7 306.6,517.7C305.9,509,298.7,502.3,289.9,502.3L277.2,502.3C272.5,502.2 268.1,500.1 265,496.5 260.7,491.5 258.7,484.9 259.5,478.4L281.6,284.8C284.9,255.5,307.2,233.4,333.5,233.4L418.6,233.4C444.8,233.4,467.1,255.5,470.5,284.8L492.6,478.4C493.4,484.9,491.4,491.5,487.1,496.5z"), 
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), 
                                    Geometry = Avalonia.Media.Geometry.Parse("F1 M757.8,800z M0,0z M376,166.7C422,166.7 459.3,129.4 459.3,83.4 459.3,37.4 422,0.0999999999999943 376,0.0999999999999943 330,0.0999999999999943 292.7,37.4 292.7,83.4 292.7,83.4 292.7,83.4 292.7,83.4 292.8,129.3 330,166.6 376,166.7z M376,33.3C403.6,33.3 426,55.7 426,83.3 426,110.9 403.6,133.3 376,133.3 348.4,133.3 326,110.9 326,83.3 326.1,55.7 348.4,33.4 376,33.3z"), 
                                }
                            }
                        }
                    }
                };
                // Every call creates a new DrawingImage with new brushes and geometries, so a
                // change to one returned image does not reach another.
                return root;
            }
            /// <summary>
            /// Builds the second image in an 800 by 786.5 space from three groups: a
            /// half-transparent lower group, then a ring and an outline in a third fill value, then
            /// a nested group of two more shapes in that same fill.
            /// </summary>
            public static object Build_28(System.IServiceProvider prov)
            {
                var newServices = CreateContext(prov);
                var root = new DrawingImage  ();
                // The clip rectangle is 800 wide and 786.5 tall (V786.5 moves down, H800 moves
                // across), and the path prefixes below repeat these same extents as empty
                // subpaths.
                root.Drawing = new DrawingGroup {
                    ClipGeometry = Avalonia.Media.Geometry.Parse("M0,0 V786.5 H800 V0 H0 Z"), 
                    Children = 
                    {
                        new DrawingGroup {
                            // Opacity 0.5 paints this whole group at half its brushes' alpha, so
                            // the circle and polygon appear weaker than the fully opaque groups
                            // painted over them.
                            Opacity = 0.5, 
                            Children = 
                            {
                                new GeometryDrawing {
                                    // The circle's centre (701.2, 127.4) is almost the same point
                                    // as the centre of the ring drawn next. That ring's outer edge
                                    // is about 55 units out (756.1 minus 701.1) and its inner edge
                                    // about 33 (734.1 minus 701.1), so this circle's edge at 45.7
                                    // lies within the ring's band.
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u), 
                                    Geometry = new EllipseGeometry {
                                        RadiusX = 45.7, RadiusY = 45.7, Center = new Avalonia.Point(701.2, 127.4)
                                    }
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u), 
                                    Geometry = Avalonia.Media.Geometry.Parse("F1 M800,786.5z M0,0z M613.1,392.6L613.1,392.6 629.9,242.5 655.2,218.8 745.6,215.7 773.2,239.5 789.3,388.8 773.9,414.9 756,424.8 743.3,588 659.8,588 646.2,417.2z"), 
                                }
                            }
                        }, 
                        new DrawingGroup {
                            Opacity = 1, 
                            Children = 
                            {
                                new GeometryDrawing {
                                    // The ring's outer circle runs from the bottom to the right,
                                    // while its inner circle runs from the top to the right, so
                                    // the two wind in opposite directions. Under the F1 nonzero
                                    // rule the centre therefore stays unfilled, and the
                                    // half-transparent circle beneath shows through the hole out
                                    // to radius 33.
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4290361785u), 
                                    Geometry = Avalonia.Media.Geometry.Parse("F1 M800,786.5z M0,0z M701.1,182.4C731.4,182.4 756,157.8 756.1,127.5 756.1,97.2 731.5,72.6 701.2,72.5 670.9,72.4 646.3,97.1 646.2,127.4L646.2,127.4 646.2,127.4C646.2,157.7,670.8,182.3,701.1,182.4z M701.1,94.5C719.3,94.5 734.1,109.3 734.1,127.5 734.1,145.7 719.3,160.5 701.1,160.5 682.9,160.5 668.1,145.7 668.1,127.5L668.1,127.5C668.1,109.3,682.9,94.5,701.1,94.5z"), 
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4290361785u), 
                                    Geometry = Avalonia.Media.Geometry.Parse("F1 M800,786.5z M0,0z M799.8,385.3L785.2,257.7C781.7,227.3,757.7,204.3,729.2,204.3L673,204.3C644.5,204.3,620.4,227.3,617,257.7L602.4,385.3C601.1,395.8 604.4,406.4 611.4,414.4 617.1,421 625.3,425 634,425.5L646.2,589.7C646.6,595.5,651.4,599.9,657.2,599.9L745.1,599.9C750.9,599.9,755.7,595.5,756.1,589.7L768.2,425.5C776.9,425 785,421 790.8,414.4 797.7,406.4 801,395.9 799.8,385.3z M774.3,399.8C772.3,402.1,769.4,403.5,766.3,403.6L757.9,403.6C752.1,403.6,747.3,408,746.9,413.8L734.8,577.9 667.3,577.9 655.2,413.8C654.8,408,650,403.6,644.2,403.6L635.9,403.6C632.8,403.5 629.9,402.1 627.9,399.8 625.1,396.5 623.8,392.2 624.3,387.8L638.9,260.2C641.1,240.9,655.8,226.3,673.1,226.3L729.2,226.3C746.5,226.3,761.2,240.9,763.4,260.2L778,387.8C778.5,392.1,777.1,396.5,774.3,399.8z"), 
                                }
                            }
                        }, 
                        new DrawingGroup {
                            Opacity = 1, 
                            Children = 
                            {
                                new DrawingGroup {
                                    // This inner group is the only child of its parent, has
                                    // Opacity 1, and carries no clip or transform, so the nesting
                                    // does not change how its two shapes are painted.
                                    Opacity = 1, 
                                    Children = 
                                    {
                                        new GeometryDrawing {
                                            // The path's outer boundary runs clockwise on screen,
                                            // and a second closed subpath inside it, from (204.1,
                                            // 389) up to (153.5, 148.7) and back, runs the other
                                            // way. Under the nonzero rule that inner region is
                                            // left unfilled.
                                            Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4290361785u), 
                                            Geometry = Avalonia.Media.Geometry.Parse("F1 M800,786.5z M0,0z M251.9,599.8L214.3,439.2 95.7,439.2 58.1,599.8 0,599.8 120.7,100.1 186.7,100.1 309.7,599.8 251.9,599.8z M204.1,389L165.8,219.5C164.2,211.1 162.7,202.8 161.2,194.7 159.7,186.6 158.3,178.8 157.1,171.1 155.8,163.5 154.6,156 153.5,148.7 152.8,156 151.9,163.5 150.8,171.3 149.7,179 148.3,186.9 146.7,194.7 145.1,202.6 143.4,210.6 141.6,218.8L104.2,389 204.1,389z"), 
                                        }, 
                                        new GeometryDrawing {
                                            Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4290361785u), 
                                            Geometry = Avalonia.Media.Geometry.Parse("F1 M800,786.5z M0,0z M456,217.7C490.6,217.7 515.4,228.8 530.2,250.9 545,273 552.4,305 552.4,346.9L552.4,599.8 512.4,599.8 504.5,546.5 503.1,546.5C497.2,559.3 490.1,570.1 481.9,579.1 473.7,588.1 464.4,594.9 453.9,599.6 443.4,604.3 431.3,606.6 417.7,606.6 398.3,606.6 382.5,601.5 370.2,591.2 357.9,580.9 348.8,567.4 342.9,550.7 337,534 334,515.9 334,496.5 334,459.4 344.7,430.5 366.1,410 387.5,389.5 417.9,378.3 457.4,376.5L500.1,373.8 500.1,348.2C500.1,318.1 496,296.1 487.8,282.2 479.6,268.3 466.4,261.4 448.2,261.4 437.7,261.4 426.7,263.2 415.2,266.9 403.7,270.5 391.2,276.4 377.8,284.3L361.1,244.7C375.2,235.6 390.3,228.8 406.4,224.4 422.5,220 438.9,217.7 456,217.7z M500.7,412.5L465.8,414.9C439.4,416.5 419.7,424 406.8,437.3 393.9,450.6 387.5,469.9 387.5,495.2 387.5,518.7 391.7,536 400.1,547.2 408.5,558.4 420.1,563.9 435,563.9 455.7,563.9 471.9,553.9 483.4,533.8 494.9,513.8 500.7,486.1 500.7,450.7L500.7,412.5z"), 
                                        }
                                    }
                                }
                            }
                        }
                    }
                };
                // The declared return type is object, so callers see the DrawingImage type only
                // through a cast or a type check.
                return root;
            }
            /// <summary>
            /// Builds the third image, 303.55 by 303.5, entirely from axis-aligned rectangles: six
            /// equal squares in the lower group and eight bars in the upper one.
            /// </summary>
            public static object Build_29(System.IServiceProvider prov)
            {
                var newServices = CreateContext(prov);
                var root = new DrawingImage  ();
                // The clip is 303.55 wide and 303.5 tall, which matches where the right-hand bars
                // end (276.8 plus 26.75) and where the bottom bars end (276.8 plus 26.7, or 210.2
                // plus 93.3).
                root.Drawing = new DrawingGroup {
                    ClipGeometry = Avalonia.Media.Geometry.Parse("M0,0 V303.5 H303.55 V0 H0 Z"), 
                    Children = 
                    {
                        new DrawingGroup {
                            // Both groups keep Opacity 1, so wherever a bar from the second group
                            // overlaps a square from this group, the bar is painted over it. For
                            // example, the square at y 26.5 and the top bar ending at y 26.7 share
                            // a thin strip.
                            Opacity = 1, 
                            Children = 
                            {
                                new GeometryDrawing {
                                    // Rect.Parse reads x, y, width and height, so
                                    // 43.4,43.4,66.6,66.6 covers x and y from 43.4 to 110.0. Every
                                    // square in this group is 66.6 on a side; the next one starts
                                    // at x 176.8 and ends at 243.4.
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u), 
                                    Geometry = new RectangleGeometry {
                                        Rect = Avalonia.Rect.Parse("43.4,43.4,66.6,66.6")
                                    }
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u), 
                                    Geometry = new RectangleGeometry {
                                        Rect = Avalonia.Rect.Parse("176.8,110,66.6,66.6")
                                    }
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u), 
                                    Geometry = new RectangleGeometry {
                                        Rect = Avalonia.Rect.Parse("210.1,26.5,66.6,66.6")
                                    }
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u), 
                                    Geometry = new RectangleGeometry {
                                        Rect = Avalonia.Rect.Parse("210.1,210,66.6,66.6")
                                    }
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u), 
                                    Geometry = new RectangleGeometry {
                                        Rect = Avalonia.Rect.Parse("26.7,210.1,66.6,66.6")
                                    }
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u), 
                                    Geometry = new RectangleGeometry {
                                        Rect = Avalonia.Rect.Parse("110.2,193.4,66.6,66.6")
                                    }
                                }
                            }
                        }, 
                        new DrawingGroup {
                            Opacity = 1, 
                            Children = 
                            {
                                new GeometryDrawing {
                                    // The eight bars form four pairs, one near each corner of the
                                    // clip: a tall bar 26.7 or 26.75 wide and a wide bar 26.7
                                    // high. At the top left, 0,0,26.7,93.3 and 0,0,93.3,26.7
                                    // overlap in a 26.7 square and together form an L shape.
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), 
                                    Geometry = new RectangleGeometry {
                                        Rect = Avalonia.Rect.Parse("0,0,26.7,93.3")
                                    }
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), 
                                    Geometry = new RectangleGeometry {
                                        Rect = Avalonia.Rect.Parse("0,0,93.3,26.7")
                                    }
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), 
                                    Geometry = new RectangleGeometry {
                                        Rect = Avalonia.Rect.Parse("276.8,0,26.75,93.3")
                                    }
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), 
                                    Geometry = new RectangleGeometry {
                                        Rect = Avalonia.Rect.Parse("210.1,0,93.35,26.7")
                                    }
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), 
                                    Geometry = new RectangleGeometry {
                                        Rect = Avalonia.Rect.Parse("0,210.2,26.7,93.3")
                                    }
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), 
                                    Geometry = new RectangleGeometry {
                                        Rect = Avalonia.Rect.Parse("0,276.8,93.3,26.7")
                                    }
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), 
                                    Geometry = new RectangleGeometry {
                                        Rect = Avalonia.Rect.Parse("276.8,210.2,26.75,93.3")
                                    }
                                }, 
                                new GeometryDrawing {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), 
                                    Geometry = new RectangleGeometry {
                                        Rect = Avalonia.Rect.Parse("210.1,276.8,93.35,26.7")
                                    }
                                }
                            }
                        }
                    }
                };
                // Apart from the clip, this builder parses no path markup, so every shape's extent
                // can be read directly from its Rect string.
                return root;
            }
        }
    }
}
