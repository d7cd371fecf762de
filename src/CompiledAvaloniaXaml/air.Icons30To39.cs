/*
 * Builds ten vector images, one per static method Build_30 to Build_39, each returning a new
 * Avalonia DrawingImage as object. Every method takes an IServiceProvider, passes it to
 * CreateContext, creates the image, and gives it a root DrawingGroup. That group is filled with
 * nested DrawingGroups and GeometryDrawings. Nested groups are reached by indexing back into the
 * Children collection that was just filled, so the order of Add calls and the index used must stay
 * in step. Children paint in list order, so later entries draw on top. The methods share no state
 * of their own; each call builds a fresh object tree.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
namespace CompiledAvaloniaXaml
{
    public partial class air
    {
        private partial class XamlClosure_55
        {
            /// <summary>
            /// Builds an image on a 600.3 by 723 canvas. A stroked ring, a narrow stroked ellipse
            /// and a horizontal stroked line sit in the first top-level group, and two filled
            /// shapes sit in a second group drawn over them.
            /// </summary>
            public static object Build_30(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);

#pragma warning disable 617,618,169,162,219
                    global::Avalonia.Media.DrawingImage rv = new global::Avalonia.Media.DrawingImage();
#pragma warning restore 162,219,618,169,617

                    // The clip rectangle runs from (0,0) to (600.3,723) and cuts anything the
                    // children paint outside it, including stroke halves that spill past the edge.
                    rv.Drawing = new global::Avalonia.Media.DrawingGroup()
                        {
                           ClipGeometry = global::Avalonia.Media.Geometry.Parse("M0,0 V723 H600.3 V0 H0 Z")
                        }
                        ;
                    // Children of the root group; i[0] below is the first group added here, so the
                    // cast succeeds only while that Add stays first.
                    var i = ((global::Avalonia.Media.DrawingGroup)rv.Drawing).Children;

                        i.Add(new global::Avalonia.Media.DrawingGroup()
                            {
                            Opacity = (double)1
                            }
                            );
                        // i1, i2 and i3 are all the same collection, the Children of the first
                        // top-level group, taken again before each Add.
                        var i1 = ((global::Avalonia.Media.DrawingGroup)i[0]).Children;

                            i1.Add(new global::Avalonia.Media.GeometryDrawing()
                                {
                                Pen = new global::Avalonia.Media.Pen()
                                    {
                                    // The colour is packed as ARGB: alpha 255 in the top byte,
                                    // then red 249 shifted 16 bits, green 177 shifted 8, blue 56,
                                    // giving 0xFFF9B138.
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(249u<<(8*2))|(uint)(177u<<(8*1))|(uint)(56u<<(8*0))),  Thickness = (double)67, LineJoin=global::Avalonia.Media.PenLineJoin.Miter
                                    }
                                    ,
                                Geometry = new global::Avalonia.Media.EllipseGeometry()
                                    {
                                     // Stroke thickness 67 puts half, 33.5, on each side of the
                                     // radius-266.7 circle. The outer edge then reaches 300.2 -
                                     // 266.7 - 33.5 = 0 on the left and 422.8 + 266.7 + 33.5 = 723
                                     // at the bottom, exactly the clip's left edge and height.
                                     RadiusX = 266.7, RadiusY = 266.7, Center=new global::Avalonia.Point(300.2, 422.8)
                                    }
                                    }
                                );
                        var i2 = ((global::Avalonia.Media.DrawingGroup)i[0]).Children;

                            i2.Add(new global::Avalonia.Media.GeometryDrawing()
                                {
                                Pen = new global::Avalonia.Media.Pen()
                                    {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(249u<<(8*2))|(uint)(177u<<(8*1))|(uint)(56u<<(8*0))),  Thickness = (double)67, LineJoin=global::Avalonia.Media.PenLineJoin.Miter
                                    }
                                    ,
                                Geometry = new global::Avalonia.Media.EllipseGeometry()
                                    {
                                     // Same centre and vertical radius as the circle, but RadiusX
                                     // 100 makes a narrow vertical ellipse inside it, stroked with
                                     // the same pen settings.
                                     RadiusX = 100d, RadiusY = 266.7, Center=new global::Avalonia.Point(300.2, 422.8)
                                    }
                                    }
                                );
                        var i3 = ((global::Avalonia.Media.DrawingGroup)i[0]).Children;

                            i3.Add(new global::Avalonia.Media.GeometryDrawing()
                                {
                                // F1 selects the NonZero fill rule. The two empty figures at
                                // (600.3,723) and (0,0) match the clip corners, and the visible
                                // segment runs from x 33.5 to 566.8 at the circle's centre height.
                                // These are the circle's left and right ends, since 300.2 ± 266.7
                                // gives 33.5 and about 566.8.
                                Geometry = global::Avalonia.Media.Geometry.Parse("F1 M600.3,723z M0,0z M33.5,422.8L566.8,422.8"),Pen = new global::Avalonia.Media.Pen()
                                    {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(249u<<(8*2))|(uint)(177u<<(8*1))|(uint)(56u<<(8*0))),  Thickness = (double)67, LineJoin=global::Avalonia.Media.PenLineJoin.Miter
                                    }
                                    }
                                );
                        // i4 is again the root's Children, so i4[1] is the second top-level group
                        // added just below. It paints after the whole first group.
                        var i4 = ((global::Avalonia.Media.DrawingGroup)rv.Drawing).Children;

                        i4.Add(new global::Avalonia.Media.DrawingGroup()
                            {
                            Opacity = (double)1
                            }
                            );
                        var i5 = ((global::Avalonia.Media.DrawingGroup)i4[1]).Children;

                        i5.Add(new global::Avalonia.Media.DrawingGroup()
                            {
                            Opacity = (double)1
                            }
                            );
                        // i6 is the Children of the group nested inside the second top-level
                        // group. Both filled shapes added to it lie between y 71.4 and about
                        // 427.9, overlapping the upper half of the ring drawn earlier.
                        var i6 = ((global::Avalonia.Media.DrawingGroup)i5[0]).Children;

                            i6.Add(new global::Avalonia.Media.GeometryDrawing()
                                {
                                // Dark fill packed the same way as above: alpha 255, red 46, green
                                // 45, blue 45. The polygon is a single closed outline of straight
                                // segments ending back at its start point (204.6,427.9).
                                Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(46u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),Geometry = global::Avalonia.Media.Geometry.Parse("F1 M600.3,723z M0,0z M204.6,427.9L162.9,427.9 111.9,279.2 55.6,427.9 15.4,427.9 90.7,241.6 24.6,71.4 64.8,71.4 112.3,207.2 160.6,71.4 201.3,71.4 134.5,244.3 204.6,427.9z")
                                    }
                                );
                            i6.Add(new global::Avalonia.Media.GeometryDrawing()
                                {
                                Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(46u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),Geometry = global::Avalonia.Media.Geometry.Parse("F1 M600.3,723z M0,0z M303.8,242.6L358.7,71.4 399.4,71.4 322.8,289.1 322.8,427.8 284,427.8 284,290.1 207.7,71.4 248.2,71.4 303.8,242.6z")
                                    }
                                );
#pragma warning disable CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX
                    // The caller receives the finished tree typed as object and must cast it to
                    // DrawingImage to use it as an image source.
                    return rv;
#pragma warning restore CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX




            }
            /// <summary>
            /// Builds an image on a 311.8 square canvas. Two light filled bars form a cross, and
            /// four dark filled frames are then painted over the ends of the bars.
            /// </summary>
            public static object Build_31(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);

#pragma warning disable 617,618,169,162,219
                    global::Avalonia.Media.DrawingImage rv = new global::Avalonia.Media.DrawingImage();
#pragma warning restore 162,219,618,169,617

                    rv.Drawing = new global::Avalonia.Media.DrawingGroup()
                        {
                           ClipGeometry = global::Avalonia.Media.Geometry.Parse("M0,0 V311.8 H311.8 V0 H0 Z")
                        }
                        ;
                    var i = ((global::Avalonia.Media.DrawingGroup)rv.Drawing).Children;

                        i.Add(new global::Avalonia.Media.GeometryDrawing()
                            {
                            // Light grey at 185 for each of red, green and blue. Added first, so
                            // the dark shapes that follow paint over it wherever they overlap.
                            Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(185u<<(8*2))|(uint)(185u<<(8*1))|(uint)(185u<<(8*0))),Geometry = new global::Avalonia.Media.RectangleGeometry()
                                    {
                                    // Rect.Parse reads x, y, width, height. This bar spans x 142.4
                                    // to 170.4 and y 28.2 to 283.5, the vertical arm.
                                    Rect = global::Avalonia.Rect.Parse("142.4,28.2,28,255.3")
                                    }
                                    }
                                );
                        i.Add(new global::Avalonia.Media.GeometryDrawing()
                            {
                            Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(185u<<(8*2))|(uint)(185u<<(8*1))|(uint)(185u<<(8*0))),Geometry = new global::Avalonia.Media.RectangleGeometry()
                                    {
                                    // The horizontal arm spans x 28.8 to 284.1 and y 141.9 to
                                    // 169.9. It crosses the vertical bar in the square 142.4 to
                                    // 170.4 by 141.9 to 169.9.
                                    Rect = global::Avalonia.Rect.Parse("28.8,141.9,255.3,28")
                                    }
                                    }
                                );
                        i.Add(new global::Avalonia.Media.GeometryDrawing()
                            {
                            // One closed polygon traced as a U: its outer edge runs x 128.4 to
                            // 184.5 from y 14.1, and it steps in by about 14 to x 142.5 to 170.4
                            // from y 28.2. It fills a 14-wide frame around the top end of the
                            // vertical bar and stays open toward the crossing at y 141.9.
                            Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(46u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),Geometry = global::Avalonia.Media.Geometry.Parse("F1 M311.8,311.8z M0,0z M170.4,14.1L170.4,14.1 142.5,14.1 128.4,14.1 128.4,28.2 128.4,141.9 142.5,141.9 142.5,28.2 170.4,28.2 170.4,141.9 184.5,141.9 184.5,14.1z")
                                    }
                                );
                        i.Add(new global::Avalonia.Media.GeometryDrawing()
                            {
                            // Mirror of the previous frame about the horizontal arm, framing the
                            // bottom end of the vertical bar from y 169.8 to 297.6.
                            Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(46u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),Geometry = global::Avalonia.Media.Geometry.Parse("F1 M311.8,311.8z M0,0z M142.4,297.6L142.4,297.6 170.4,297.6 184.5,297.6 184.5,283.5 184.5,169.8 170.4,169.8 170.4,283.5 142.4,283.5 142.4,169.8 128.4,169.8 128.4,297.6z")
                                    }
                                );
                        i.Add(new global::Avalonia.Media.GeometryDrawing()
                            {
                            // The same U shape turned sideways, framing the left end of the
                            // horizontal bar between x 14.7 and 142.4.
                            Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(46u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),Geometry = global::Avalonia.Media.Geometry.Parse("F1 M311.8,311.8z M0,0z M14.7,141.9L14.7,141.9 14.7,169.8 14.7,183.9 28.8,183.9 142.4,183.9 142.4,169.8 28.8,169.8 28.8,141.9 142.4,141.9 142.4,127.8 14.7,127.8z")
                                    }
                                );
                        i.Add(new global::Avalonia.Media.GeometryDrawing()
                            {
                            // Framing the right end of the horizontal bar between x 170.4 and
                            // 298.2, completing the four frames.
                            Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(46u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),Geometry = global::Avalonia.Media.Geometry.Parse("F1 M311.8,311.8z M0,0z M298.2,169.8L298.2,169.8 298.2,141.9 298.2,127.8 284.1,127.8 170.4,127.8 170.4,141.9 284.1,141.9 284.1,169.8 170.4,169.8 170.4,183.9 298.2,183.9z")
                                    }
                                );
#pragma warning disable CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX
                    return rv;
#pragma warning restore CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX




            }
            /// <summary>
            /// Builds an image on an 800 square canvas: a filled disc inside a filled ring, both in
            /// the same dark colour.
            /// </summary>
            public static object Build_32(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);

#pragma warning disable 617,618,169,162,219
                    global::Avalonia.Media.DrawingImage rv = new global::Avalonia.Media.DrawingImage();
#pragma warning restore 162,219,618,169,617

                    rv.Drawing = new global::Avalonia.Media.DrawingGroup()
                        {
                           ClipGeometry = global::Avalonia.Media.Geometry.Parse("M0,0 V800 H800 V0 H0 Z")
                        }
                        ;
                    var i = ((global::Avalonia.Media.DrawingGroup)rv.Drawing).Children;

                        i.Add(new global::Avalonia.Media.GeometryDrawing()
                            {
                            Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(46u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),Geometry = new global::Avalonia.Media.EllipseGeometry()
                                    {
                                     // Disc of radius 228.7 centred at (400.7,400.7), close to the
                                     // canvas centre of (400,400).
                                     RadiusX = 228.7, RadiusY = 228.7, Center=new global::Avalonia.Point(400.7, 400.7)
                                    }
                                    }
                                );
                        i.Add(new global::Avalonia.Media.GeometryDrawing()
                            {
                            // Two subpaths under the NonZero rule. The inner contour starts at
                            // (400,65), radius about 335, and first heads right, clockwise on
                            // screen. The outer contour starts at (400,0), radius 400, and first
                            // heads left, counter-clockwise. The opposite windings cancel, so only
                            // the band from radius 335 to 400 is filled, leaving a gap around the
                            // disc.
                            Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(46u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),Geometry = global::Avalonia.Media.Geometry.Parse("F1 M800,800z M0,0z M400,65C585.1,65.2 735,215.3 734.8,400.4 734.7,534.9 654.2,656.3 530.3,708.7 359.8,780.7 163.2,700.9 91.1999999999999,530.4 19.1999999999999,359.9 98.9999999999999,163.3 269.5,91.3000000000001 310.9,73.9 355.2,64.9 400,65 M400,0C179.1,0 0,179.1 0,400 0,620.9 179.1,800 400,800 620.9,800 800,620.9 800,400 800,179.1 620.9,0 400,0z")
                                    }
                                );
#pragma warning disable CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX
                    return rv;
#pragma warning restore CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX




            }
            /// <summary>
            /// Builds an image on a 315.65 by 393.34 canvas from one complex outline. A translation
            /// moves its coordinates into the canvas, and the outline is both filled and stroked.
            /// </summary>
            public static object Build_33(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);

#pragma warning disable 617,618,169,162,219
                    global::Avalonia.Media.DrawingImage rv = new global::Avalonia.Media.DrawingImage();
#pragma warning restore 162,219,618,169,617

                    rv.Drawing = new global::Avalonia.Media.DrawingGroup()
                        {
                           ClipGeometry = global::Avalonia.Media.Geometry.Parse("M0,0 V393.34 H315.65 V0 H0 Z")
                        }
                        ;
                    var i = ((global::Avalonia.Media.DrawingGroup)rv.Drawing).Children;

                        i.Add(new global::Avalonia.Media.DrawingGroup()
                            {
                            // The matrix 1,0,0,1,-27.31,-41.71 is a pure translation. For example,
                            // the path point (221,430.05) lands at (193.69,388.34), and adding
                            // half the 10-wide stroke gives 393.34, the clip height.
                            Transform = global::Avalonia.Media.Transform.Parse("1,0,0,1,-27.31,-41.71")
                            }
                            );
                        var i1 = ((global::Avalonia.Media.DrawingGroup)i[0]).Children;

                            i1.Add(new global::Avalonia.Media.GeometryDrawing()
                                {
                                // Both Brush and Pen are set, so the geometry is filled and then
                                // outlined. The fill colour 45,45,45 and the pen colour 46,45,45
                                // differ by one in red. The second subpath starting at
                                // M326.34,229.05 traces a separate contour inside the first.
                                Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(45u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),Geometry = global::Avalonia.Media.Geometry.Parse("F1 M315.65,393.34z M0,0z M221,430.05C213.48,429.05 205.93,428.26 198.45,427.05 167.45,421.89 139.65,410.05 117.76,386.63A182.86,182.86,0,0,1,103.84,369.55C82.29,340 61.11,310.26 39.41,280.89 26.93,264.01 31.33,239.51 49.28,230.64 60.35,225.18 71.09,226.36 80.97,233.64 94.4,243.58 107.68,253.71 121.03,263.76 122.32,264.76 123.62,265.67 125.71,267.2L125.71,262.3Q125.71,182.41,125.71,102.53C125.71,95.12 126.94,88.18 130.99,81.86 140.25,67.42 157.55,63.41 172.13,72.37 173.13,73 174.13,73.66 175.58,74.54 177,65 181.21,57.4 189,52 195.09,47.74 201.88,46.53 209.22,46.76 222.22,47.18 232.04,56.21 237.28,72.76 242.88,71.04 248.35,68.41 254.05,67.76 271.99,65.76 287.3,79.91 287.56,97.99 287.63,102.56 287.56,107.13 287.56,112.31 293.56,108.47 299.38,105.95 306.07,105.83 323.87,105.53 337.84,119.08 337.85,136.92 337.85,194.92 338.2,252.92 337.71,310.92 337.44,342.23 329,371.31 308.71,395.92 292.47,415.66 270.87,425.8 245.88,429.34 244.8,429.49 243.75,429.83 242.68,430.08z M326.34,229.05L326.34,229.05 326.34,138.13C326.34,126.62 318.25,117.95 307.34,117.82 296.14,117.68 287.72,126.09 287.67,137.82 287.56,165.76 287.6,193.71 287.56,221.65 287.56,226.42 285.36,229.34 281.82,229.4 278.28,229.46 275.87,226.52 275.82,221.85Q275.82,176.94,275.82,132.03C275.82,120.56,275.97,109.03,275.88,97.6A19.22,19.22,0,1,0,237.44,97.87Q237.44,107.98 237.44,118.08 237.44,169.91 237.44,221.74C237.44,226.48 235.18,229.4 231.63,229.4 228.08,229.4 225.85,226.48 225.76,221.75 225.76,221.25 225.76,220.75 225.76,220.26Q225.76,150.84,225.76,81.4199999999999A34.53,34.53,0,0,0,225,72.5399999999999C222.41,62.9999999999999 213.37,57.4199999999999 203.4,58.8299999999999 194.1,60.1499999999999 187.29,68.3899999999999 187.29,78.3799999999999Q187.29,151.38,187.36,224.38C187.36,228.44 185.01,231.06 181.42,231.03 177.83,231 175.5,228.3 175.51,224.3Q175.51,164.61,175.59,104.92A66.54,66.54,0,0,0,175.4,97.44C174.46,89.07 169.68,83.55 162.07,80.44 154.93,77.52 148.88,79.94 143.66,84.95 138.88,89.53 137.17,95.34 137.18,101.89Q137.25,188.89,137.18,275.89A25.86,25.86,0,0,1,137.09,279.63A5.88,5.88,0,0,1,128.36,284.1A21.24,21.24,0,0,1,125.6,282.19C108.34,269.25 91.13,256.24 73.79,243.4 62.97,235.4 49.54,239.61 44.98,252.31 42.24,259.93 43.5,267 48.24,273.53Q81.24,319.1,114.3,364.68C126.3,381.25,141.16,394.57,159.76,403.18A161.58,161.58,0,0,0,240.53,417.98C270.08,415.8 293.2,402.23 308.4,376.38 320.4,355.92 325.94,333.53 326.26,309.97 326.6,283 326.32,256 326.32,229.07z"),Pen = new global::Avalonia.Media.Pen()
                                    {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(46u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),  Thickness = (double)10, LineJoin=global::Avalonia.Media.PenLineJoin.Miter
                                    }
                                    }
                                );
#pragma warning disable CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX
                    return rv;
#pragma warning restore CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX




            }
            /// <summary>
            /// Builds an image on a 783.9 by 799.4 canvas: two open, stroked angle shapes side by
            /// side. There is no fill.
            /// </summary>
            public static object Build_34(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);

#pragma warning disable 617,618,169,162,219
                    global::Avalonia.Media.DrawingImage rv = new global::Avalonia.Media.DrawingImage();
#pragma warning restore 162,219,618,169,617

                    rv.Drawing = new global::Avalonia.Media.DrawingGroup()
                        {
                           ClipGeometry = global::Avalonia.Media.Geometry.Parse("M0,0 V799.4 H783.9 V0 H0 Z")
                        }
                        ;
                    var i = ((global::Avalonia.Media.DrawingGroup)rv.Drawing).Children;

                        i.Add(new global::Avalonia.Media.GeometryDrawing()
                            {
                             // Open polyline from (26.5,26.6) to the point (400.8,399.7) and back
                             // to (26.5,772.8). The point sits midway in y, since (26.6 + 772.8) /
                             // 2 = 399.7. With no Brush, only the 75-wide stroke is painted, and
                             // the Miter join gives the turn a sharp corner.
                             Geometry = global::Avalonia.Media.Geometry.Parse("F1 M783.9,799.4z M0,0z M26.5,26.6L26.5,26.6 400.8,399.7 26.5,772.8"),Pen = new global::Avalonia.Media.Pen()
                                    {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(46u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),  Thickness = (double)75, LineJoin=global::Avalonia.Media.PenLineJoin.Miter
                                    }
                                    }
                                );
                        i.Add(new global::Avalonia.Media.GeometryDrawing()
                            {
                             // The same shape shifted right by 330 in x (26.5 to 356.5, 400.8 to
                             // 730.8), so the two strokes are evenly spaced.
                             Geometry = global::Avalonia.Media.Geometry.Parse("F1 M783.9,799.4z M0,0z M356.5,26.6L356.5,26.6 730.8,399.7 356.5,772.8"),Pen = new global::Avalonia.Media.Pen()
                                    {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(46u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),  Thickness = (double)75, LineJoin=global::Avalonia.Media.PenLineJoin.Miter
                                    }
                                    }
                                );
#pragma warning disable CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX
                    return rv;
#pragma warning restore CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX




            }
            /// <summary>
            /// Builds an image on an 800 square canvas: one closed outline stroked 50 wide with
            /// rounded joins and no fill.
            /// </summary>
            public static object Build_35(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);

#pragma warning disable 617,618,169,162,219
                    global::Avalonia.Media.DrawingImage rv = new global::Avalonia.Media.DrawingImage();
#pragma warning restore 162,219,618,169,617

                    rv.Drawing = new global::Avalonia.Media.DrawingGroup()
                        {
                           ClipGeometry = global::Avalonia.Media.Geometry.Parse("M0,0 V800 H800 V0 H0 Z")
                        }
                        ;
                    var i = ((global::Avalonia.Media.DrawingGroup)rv.Drawing).Children;

                        i.Add(new global::Avalonia.Media.GeometryDrawing()
                            {
                            // A closed figure that starts and ends at (146.9,113.8). Short cubic
                            // curves round each corner; for example, the segment from
                            // (146.9,113.8) bends through (118.8,109) and (109,118.8) to reach
                            // (113.8,146.9).
                            Geometry = global::Avalonia.Media.Geometry.Parse("F1 M800,800z M0,0z M146.9,113.8C131.6,109.3 124,107.1 118.8,109 114.3,110.7 110.7,114.3 109,118.8 107.1,124 109.3,131.6 113.8,146.9L254,623.6C258.2,637.8 260.3,644.9 264.5,648.2 268.2,651.1 272.9,652.3 277.5,651.5 282.8,650.6 288,645.4 298.5,634.9L400,533.3 547.8,681.1C554.4,687.7 557.7,691 561.5,692.2 564.8,693.3 568.5,693.3 571.8,692.2 575.6,691 578.9,687.7 585.5,681.1L681.1,585.5C687.7,578.9 691,575.6 692.2,571.8 693.3,568.5 693.3,564.8 692.2,561.5 691,557.7 687.7,554.4 681.1,547.8L533.3,400 634.9,298.4C645.4,287.9 650.6,282.7 651.5,277.4 652.3,272.8 651.1,268.1 648.2,264.4 644.9,260.2 637.8,258.1 623.6,253.9L146.9,113.8z"),Pen = new global::Avalonia.Media.Pen()
                                    {
                                    // With no Brush set on this drawing, the interior is left
                                    // unpainted; only this pen draws. Round joins soften the
                                    // points where segments meet.
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(46u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),  Thickness = (double)50, LineJoin=global::Avalonia.Media.PenLineJoin.Round
                                    }
                                    }
                                );
#pragma warning disable CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX
                    return rv;
#pragma warning restore CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX




            }
            /// <summary>
            /// Builds an image on a 512 square canvas: a single open angle shape stroked about 48
            /// wide.
            /// </summary>
            public static object Build_36(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);

#pragma warning disable 617,618,169,162,219
                    global::Avalonia.Media.DrawingImage rv = new global::Avalonia.Media.DrawingImage();
#pragma warning restore 162,219,618,169,617

                    rv.Drawing = new global::Avalonia.Media.DrawingGroup()
                        {
                           ClipGeometry = global::Avalonia.Media.Geometry.Parse("M0,0 V512 H512 V0 H0 Z")
                        }
                        ;
                    var i = ((global::Avalonia.Media.DrawingGroup)rv.Drawing).Children;

                        i.Add(new global::Avalonia.Media.GeometryDrawing()
                            {
                             // Open polyline from (136.3,17.3) to the point (375.7,256) and back
                             // to (136.3,494.7). The point sits at y 256, half of 512, and the two
                             // arms are symmetric about it.
                             Geometry = global::Avalonia.Media.Geometry.Parse("F1 M512,512z M0,0z M136.3,17.3L136.3,17.3 375.7,256 136.3,494.7"),Pen = new global::Avalonia.Media.Pen()
                                    {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(46u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),  Thickness = (double)47.9878, LineJoin=global::Avalonia.Media.PenLineJoin.Miter
                                    }
                                    }
                                );
#pragma warning disable CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX
                    return rv;
#pragma warning restore CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX




            }
            /// <summary>
            /// Builds an image with no clip geometry: two black filled shapes inside two empty
            /// nested groups.
            /// </summary>
            public static object Build_37(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);

#pragma warning disable 617,618,169,162,219
                    global::Avalonia.Media.DrawingImage rv = new global::Avalonia.Media.DrawingImage();
#pragma warning restore 162,219,618,169,617

                    // Without a ClipGeometry the root group does not clip, so the painted shapes
                    // alone decide what area is covered.
                    rv.Drawing = new global::Avalonia.Media.DrawingGroup()
                        {
                        }
                        ;
                    // The two empty groups add no transform, opacity or clip. Each exists only to
                    // hold the next level, reached through i[0] and i1[0].
                    var i = ((global::Avalonia.Media.DrawingGroup)rv.Drawing).Children;

                        i.Add(new global::Avalonia.Media.DrawingGroup()
                            {
                            }
                            );
                        var i1 = ((global::Avalonia.Media.DrawingGroup)i[0]).Children;

                        i1.Add(new global::Avalonia.Media.DrawingGroup()
                            {
                            }
                            );
                        var i2 = ((global::Avalonia.Media.DrawingGroup)i1[0]).Children;

                            i2.Add(new global::Avalonia.Media.GeometryDrawing()
                                {
                                // Lowercase commands are relative moves from the current point.
                                // Starting at (235.5,83.118), h-27.706 goes left to x 207.794.
                                // v144.265 then goes down to y 227.383, and the two diagonal legs
                                // of 87.176 and 19.589 bring the outline back. The bar width of
                                // 27.706 equals the ring thickness set below.
                                Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(0u<<(8*2))|(uint)(0u<<(8*1))|(uint)(0u<<(8*0))),Geometry = global::Avalonia.Media.Geometry.Parse("m235.5 83.118h-27.706v144.265l87.176 87.176 19.589-19.589-79.059-79.059z")
                                    }
                                );
                            i2.Add(new global::Avalonia.Media.GeometryDrawing()
                                {
                                // No F prefix, so the parser's default fill rule applies. The
                                // outer arcs describe a circle of radius 221.647 centred at
                                // (221.647,221.647); the inner ones describe radius 193.941, so
                                // the ring is 221.647 - 193.941 = 27.706 thick. The runs of spaces
                                // inside the string only separate numbers.
                                Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(0u<<(8*2))|(uint)(0u<<(8*1))|(uint)(0u<<(8*0))),Geometry = global::Avalonia.Media.Geometry.Parse("m221.647 0c-122.214 0-221.647 99.433-221.647 221.647s99.433 221.647 221.647                                      221.647 221.647-99.433 221.647-221.647-99.433-221.647-221.647-221.647zm0                                       415.588c-106.941 0-193.941-87-193.941-193.941s87-193.941 193.941-193.941                                       193.941 87 193.941 193.941-87 193.941-193.941 193.941z")
                                    }
                                );
#pragma warning disable CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX
                    return rv;
#pragma warning restore CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX




            }
            /// <summary>
            /// Builds an image on a 411.8 square canvas. A filled yellow disc is overlaid by two
            /// dark rectangles, and the whole is surrounded by a separate stroked circle.
            /// </summary>
            public static object Build_38(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);

#pragma warning disable 617,618,169,162,219
                    global::Avalonia.Media.DrawingImage rv = new global::Avalonia.Media.DrawingImage();
#pragma warning restore 162,219,618,169,617

                    rv.Drawing = new global::Avalonia.Media.DrawingGroup()
                        {
                           // Every circle here is centred at (205.9,205.9), which is half of
                           // 411.8.
                           ClipGeometry = global::Avalonia.Media.Geometry.Parse("M0,0 V411.8 H411.8 V0 H0 Z")
                        }
                        ;
                    var i = ((global::Avalonia.Media.DrawingGroup)rv.Drawing).Children;

                        i.Add(new global::Avalonia.Media.DrawingGroup()
                            {
                            Opacity = (double)1
                            }
                            );
                        var i1 = ((global::Avalonia.Media.DrawingGroup)i[0]).Children;

                        i1.Add(new global::Avalonia.Media.DrawingGroup()
                            {
                            Opacity = (double)1
                            }
                            );
                        var i2 = ((global::Avalonia.Media.DrawingGroup)i1[0]).Children;

                            i2.Add(new global::Avalonia.Media.GeometryDrawing()
                                {
                                // Packed colour red 249, green 177, blue 56. This disc is added
                                // into i2, the innermost group, which is itself the first child of
                                // i1. The disc therefore paints before the rectangles added to i1
                                // next.
                                Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(249u<<(8*2))|(uint)(177u<<(8*1))|(uint)(56u<<(8*0))),Geometry = new global::Avalonia.Media.EllipseGeometry()
                                    {
                                     RadiusX = 140.3, RadiusY = 140.3, Center=new global::Avalonia.Point(205.9, 205.9)
                                    }
                                    }
                                );
                            // These rectangles go into i1 rather than i2, so they are siblings of
                            // the group holding the disc and paint over it.
                            i1.Add(new global::Avalonia.Media.GeometryDrawing()
                                {
                                Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(46u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),Geometry = new global::Avalonia.Media.RectangleGeometry()
                                    {
                                    // A 41.3 square at (186.7,109.9). Its horizontal centre 186.7
                                    // + 20.65 = 207.35 lies close to the canvas centre of 205.9.
                                    Rect = global::Avalonia.Rect.Parse("186.7,109.9,41.3,41.3")
                                    }
                                    }
                                );
                            i1.Add(new global::Avalonia.Media.GeometryDrawing()
                                {
                                Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(46u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),Geometry = new global::Avalonia.Media.RectangleGeometry()
                                    {
                                    // A 41.3 by 123.7 bar from y 178.3 to 302, in line with the
                                    // square above and separated from it by a gap of 178.3 - 151.2
                                    // = 27.1.
                                    Rect = global::Avalonia.Rect.Parse("186.7,178.3,41.3,123.7")
                                    }
                                    }
                                );
                        // i3 is the root's Children again, so i3[1] is the second top-level group
                        // added just below. Changing the earlier Add order would make the cast
                        // fail or pick the wrong group.
                        var i3 = ((global::Avalonia.Media.DrawingGroup)rv.Drawing).Children;

                        i3.Add(new global::Avalonia.Media.DrawingGroup()
                            {
                            Opacity = (double)1
                            }
                            );
                        var i4 = ((global::Avalonia.Media.DrawingGroup)i3[1]).Children;

                        i4.Add(new global::Avalonia.Media.DrawingGroup()
                            {
                            Opacity = (double)1
                            }
                            );
                        var i5 = ((global::Avalonia.Media.DrawingGroup)i4[0]).Children;

                            i5.Add(new global::Avalonia.Media.GeometryDrawing()
                                {
                                 Pen = new global::Avalonia.Media.Pen()
                                    {
                                    Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(46u<<(8*2))|(uint)(45u<<(8*1))|(uint)(45u<<(8*0))),  Thickness = (double)29.27, LineJoin=global::Avalonia.Media.PenLineJoin.Miter
                                    }
                                    ,
                                Geometry = new global::Avalonia.Media.EllipseGeometry()
                                    {
                                     // Radius 191.3 plus half of the 29.27 stroke gives about
                                     // 205.9, so the outer edge of the ring just meets the clip
                                     // edges on all four sides. With no Brush, the inside is not
                                     // filled.
                                     RadiusX = 191.3, RadiusY = 191.3, Center=new global::Avalonia.Point(205.9, 205.9)
                                    }
                                    }
                                );
#pragma warning disable CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX
                    return rv;
#pragma warning restore CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX




            }
            /// <summary>
            /// Builds an image on a 48 square canvas from one filled path of two subpaths, in the
            /// colour with red 19, green 69 and blue 99.
            /// </summary>
            public static object Build_39(global::System.IServiceProvider prov)
            {
                var context = CreateContext(prov);

#pragma warning disable 617,618,169,162,219
                    global::Avalonia.Media.DrawingImage rv = new global::Avalonia.Media.DrawingImage();
#pragma warning restore 162,219,618,169,617

                    rv.Drawing = new global::Avalonia.Media.DrawingGroup()
                        {
                           ClipGeometry = global::Avalonia.Media.Geometry.Parse("M0,0 V48 H48 V0 H0 Z")
                        }
                        ;
                    var i = ((global::Avalonia.Media.DrawingGroup)rv.Drawing).Children;

                        i.Add(new global::Avalonia.Media.GeometryDrawing()
                            {
                            // The first subpath is a square outline with rounded corners of radius
                            // 4, drawn with cubic curves, and it leaves a notch open at the top
                            // right between x 24 and 42. The second subpath is a diagonal arrow
                            // pointing into that notch, from (15.51,29.66) toward the corner at
                            // (42,6).
                            Brush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(255u<<24|(uint)(19u<<(8*2))|(uint)(69u<<(8*1))|(uint)(99u<<(8*0))),Geometry = global::Avalonia.Media.Geometry.Parse("F1 M48,48z M0,0z M38,38L10,38 10,10 24,10 24,6 10,6C7.79,6,6,7.79,6,10L6,38C6,40.21,7.79,42,10,42L38,42C40.21,42,42,40.21,42,38L42,24 38,24 38,38z M28,6L28,10 35.17,10 15.51,29.66 18.34,32.49 38,12.83 38,20 42,20 42,6 28,6z")
                                    }
                                );
#pragma warning disable CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX
                    return rv;
#pragma warning restore CS0618, CS0612, CS0436 // Type or member is obsolete, XamlX




            }
        }
    }
}
