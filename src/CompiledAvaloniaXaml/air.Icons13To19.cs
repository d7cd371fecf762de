/*
 * Builds a set of vector images as Avalonia DrawingImage objects, one per static Build_N method on
 * the nested XamlClosure_55 class of partial class air. Each method creates a DrawingImage and a
 * root DrawingGroup clipped to a rectangle at the origin. It fills that group with
 * GeometryDrawings, sometimes wrapped in further DrawingGroups, then attaches the group as the
 * image's Drawing and returns the image typed as object. The methods share no state: every call
 * allocates a fresh object tree, so a caller can change one returned image without affecting any
 * other. Every method paints at least some shapes with the packed ARGB value 4281216301u.
 */
namespace CompiledAvaloniaXaml {
    public partial class air {
        private partial class XamlClosure_55 {
            /// <summary>
            /// Paints an 800 by 800 image with one brush value. A solid rectangle 198.7 wide runs
            /// the full height at the left. A triangle follows, with its vertical side at x 299.9
            /// and its tip at (800, 399.2), which is the right clip edge. That leaves an empty band
            /// 299.9 - 198.7 = 101.2 wide between the two shapes. Because both shapes use the same
            /// value, swapping their order would not change the look.
            /// </summary>
            public static object Build_13(global::System.IServiceProvider prov) {
                global::Avalonia.Media.DrawingImage drawingImage_0 = new global::Avalonia.Media.DrawingImage();
                // Locals with Scope in their name are second references to the same object, not
                // copies. Assigning through either name changes the one instance, so this method
                // sets the Drawing on drawingImage_0 itself.
                global::Avalonia.Media.DrawingImage drawingImage_0_Scope_0_0 = drawingImage_0;
                // The clip rectangle spans 0 to 800 on both axes. Anything a child draws outside
                // it is cut at the edge. Path strings are parsed only when the method runs, so a
                // syntax error in any of them is not caught at compile time.
                global::Avalonia.Media.DrawingGroup drawingGroup_0 = new global::Avalonia.Media.DrawingGroup() {ClipGeometry = global::Avalonia.Media.Geometry.Parse("M0,0 V800 H800 V0 H0 Z")};
                global::Avalonia.Media.DrawingCollection drawingGroup_0_Scope_0_0 = drawingGroup_0.Children;
                // Opacity 1 keeps the children fully opaque, so this inner group only bundles the
                // two shapes. Children are appended in order, and a later child paints over an
                // earlier one where they overlap.
                global::Avalonia.Media.DrawingGroup drawingGroup_1 = new global::Avalonia.Media.DrawingGroup() {Opacity = 1d, };
                // Rect.Parse reads x, y, width, height, so the rectangle spans x 0 to 198.7 and y
                // 0 to 800. In the triangle path, F1 selects the nonzero fill rule. The leading
                // M800,800z M0,0z subpaths only move to the box corners and close, so they enclose
                // no area.
                global::Avalonia.Media.DrawingGroup drawingGroup_1_Scoped = drawingGroup_1;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_1_Scoped.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), Geometry = (global::Avalonia.Media.Geometry)new global::Avalonia.Media.RectangleGeometry() {Rect = global::Avalonia.Rect.Parse("0,0,198.7,800")}
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_1_Scoped.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M800,800z M0,0z M299.9,0L299.9,0 800,399.2 299.9,798.3z")
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_0_Scope_0_0).Add((global::Avalonia.Media.Drawing)drawingGroup_1);
                // The root group already holds its child here, so the image receives a finished
                // tree.
                drawingImage_0_Scope_0_0.Drawing = (global::Avalonia.Media.Drawing)drawingGroup_0;
                // The static type is object, but the value is always the DrawingImage built above.
                // Callers cast it to reach the Drawing.
                return drawingImage_0;
            }
            
            /// <summary>
            /// Draws a 486.72 by 499.07 image in three layers, added in this order. The first is a
            /// thick stroked zigzag line. The second and third are groups of three curved bands
            /// that bow to the right, each band in its own translated subgroup. All bands use the
            /// value 4285098345u, while the zigzag uses 4281216301u.
            /// </summary>
            public static object Build_14(global::System.IServiceProvider prov) {
                global::Avalonia.Media.DrawingImage drawingImage_0 = new global::Avalonia.Media.DrawingImage();
                global::Avalonia.Media.DrawingImage drawingImage_0_Scope_1_0 = drawingImage_0;
                // The clip box matches the corner points in every path here (M486.72,499.07z). A
                // change to the image size must therefore update both this clip and those
                // subpaths.
                global::Avalonia.Media.DrawingGroup drawingGroup_0 = new global::Avalonia.Media.DrawingGroup() {ClipGeometry = global::Avalonia.Media.Geometry.Parse("M0,0 V499.07 H486.72 V0 H0 Z")};
                global::Avalonia.Media.DrawingGroup drawingGroup_0_Scope_0_0 = drawingGroup_0;
                global::Avalonia.Media.DrawingCollection drawingGroup_0_Scope_1_0 = drawingGroup_0_Scope_0_0.Children;
                // This drawing has a Pen but no Brush, so its path is only stroked, never filled.
                // The path has no z, so it stays open and its two ends use the pen's default cap.
                // With Thickness 40, the stroke extends 20 on each side of the centre line. The
                // last point, at x 14.07, therefore reaches x -5.93, and the part left of 0 is cut
                // by the clip. Bevel joins flatten the sharp turns, for example at (140.99,
                // 48.28), where the line reverses downward.
                global::Avalonia.Media.DrawingGroup drawingGroup_1 = new global::Avalonia.Media.DrawingGroup() {Opacity = 1d};
                global::Avalonia.Media.DrawingGroup drawingGroup_1_Scoped = drawingGroup_1;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_1_Scoped.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Geometry = global::Avalonia.Media.Geometry.Parse("F1 M486.72,499.07z M0,0z M15.07,373.58L15.07,373.58 240.33,147.63 140.99,48.28 140.99,451.05 241.73,351.09 14.07,125.67"), Pen = (global::Avalonia.Media.IPen)new global::Avalonia.Media.Pen() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), Thickness = 40d, LineJoin = global::Avalonia.Media.PenLineJoin.Bevel}
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_0_Scope_1_0).Add((global::Avalonia.Media.Drawing)drawingGroup_1);
                // The root's Children collection is fetched again under a new name. Every such
                // local points at the same list, so layers join the root in the order of their Add
                // calls.
                global::Avalonia.Media.DrawingCollection drawingGroup_0_Scope_2_0 = drawingGroup_0_Scope_0_0.Children;
                // This second layer stacks three bands: an outer, a middle and an inner one. Each
                // band has its own subgroup and transform rather than one transform on this group.
                global::Avalonia.Media.DrawingGroup drawingGroup_2 = new global::Avalonia.Media.DrawingGroup() {Opacity = 1d};
                global::Avalonia.Media.DrawingGroup drawingGroup_2_Scoped = drawingGroup_2;
                global::Avalonia.Media.DrawingCollection drawingGroup_2_Scoped_Children = drawingGroup_2_Scoped.Children;
                // Matrix 1,0,0,1,-9.46,-0.06 is a pure translation: x moves left by 9.46 and y up
                // by 0.06. The band's rightmost point at x 490.61 therefore lands at 481.15,
                // inside the 486.72 clip edge. Each band repeats the same matrix, so editing one
                // shifts only that band.
                global::Avalonia.Media.DrawingGroup drawingGroup_3 = new global::Avalonia.Media.DrawingGroup() {Transform = global::Avalonia.Media.Transform.Parse("1,0,0,1,-9.46,-0.06")};
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_3.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4285098345u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M486.72,499.07z M0,0z M490.61,249.83C490.61,160.7,435.66,84.19,357.86,52.34L349.53,70.54C420.44,99.21 470.61,168.76 470.61,249.83 470.61,331.07 420.23,400.76 349.07,429.3L357.4,447.5C435.44,415.77,490.61,339.13,490.61,249.83z")
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_2_Scoped_Children).Add((global::Avalonia.Media.Drawing)drawingGroup_3);
                // This is the middle band. It mixes A arc commands with C curves in a single
                // closed outline. Its right edge at x 427.61 lands at 418.15 after the
                // translation.
                global::Avalonia.Media.DrawingCollection drawingGroup_2_Scoped_Children_Scope_1_0 = drawingGroup_2_Scoped.Children;
                global::Avalonia.Media.DrawingGroup drawingGroup_4 = new global::Avalonia.Media.DrawingGroup() {Transform = global::Avalonia.Media.Transform.Parse("1,0,0,1,-9.46,-0.06")};
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_4.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4285098345u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M486.72,499.07z M0,0z M407.61,249.71A128.23,128.23,0,0,1,322.12,370.46L330.48,388.72C387.11,367.92 427.61,313.46 427.61,249.72 427.61,186.18 387.37,131.87 331.04,110.92L322.69,129.16A128.25,128.25,0,0,1,407.61,249.71z")
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_2_Scoped_Children_Scope_1_0).Add((global::Avalonia.Media.Drawing)drawingGroup_4);
                // This is the innermost band. Its outer arc has radius 84.58 and its inner arc
                // 64.43, so it is about 20 thick. Its right edge at x 363.14 moves to 353.68.
                global::Avalonia.Media.DrawingCollection drawingGroup_2_Scoped_Children_Scope_2_0 = drawingGroup_2_Scoped.Children;
                global::Avalonia.Media.DrawingGroup drawingGroup_5 = new global::Avalonia.Media.DrawingGroup() {Transform = global::Avalonia.Media.Transform.Parse("1,0,0,1,-9.46,-0.06")};
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_5.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4285098345u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M486.72,499.07z M0,0z M363.14,249.65A84.58,84.58,0,0,0,304.34,169.21L295.93,187.57A64.43,64.43,0,0,1,295.3,311.92L303.73,330.31A84.59,84.59,0,0,0,363.14,249.65z")
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_2_Scoped_Children_Scope_2_0).Add((global::Avalonia.Media.Drawing)drawingGroup_5);
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_0_Scope_2_0).Add((global::Avalonia.Media.Drawing)drawingGroup_2);
                // The third layer repeats the pattern of the second with three more bands and the
                // same brush value. Because it is added later, it paints over the second layer
                // wherever they overlap.
                global::Avalonia.Media.DrawingCollection drawingGroup_0_Scope_3_0 = drawingGroup_0_Scope_0_0.Children;
                global::Avalonia.Media.DrawingGroup drawingGroup_6 = new global::Avalonia.Media.DrawingGroup() {Opacity = 1d};
                global::Avalonia.Media.DrawingGroup drawingGroup_6_Scoped = drawingGroup_6;
                global::Avalonia.Media.DrawingCollection drawingGroup_6_Scoped_Children = drawingGroup_6_Scoped.Children;
                // This band's outer arc has radius 89.41 and its inner arc 59.27, so it is about
                // 30 thick. That is wider than the matching inner band in the second layer.
                global::Avalonia.Media.DrawingGroup drawingGroup_7 = new global::Avalonia.Media.DrawingGroup() {Transform = global::Avalonia.Media.Transform.Parse("1,0,0,1,-9.46,-0.06")};
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_7.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4285098345u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M486.72,499.07z M0,0z M367.76,249.59A89.41,89.41,0,0,0,306,164.68L293.43,192.24A59.27,59.27,0,0,1,293.4,307L306.09,334.53A89.42,89.42,0,0,0,367.76,249.59z")
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_6_Scoped_Children).Add((global::Avalonia.Media.Drawing)drawingGroup_7);
                global::Avalonia.Media.DrawingCollection drawingGroup_6_Scoped_Children_Scope_3_0 = drawingGroup_6_Scoped.Children;
                global::Avalonia.Media.DrawingGroup drawingGroup_8 = new global::Avalonia.Media.DrawingGroup() {Transform = global::Avalonia.Media.Transform.Parse("1,0,0,1,-9.46,-0.06")};
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_8.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4285098345u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M486.72,499.07z M0,0z M432.84,249.89C432.84,184.15,390.92,128.02,332.41,106.82L319.92,134.22A122.13,122.13,0,0,1,320.35,365.4L333,392.76C391.19,371.41,432.84,315.42,432.84,249.89z")
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_6_Scoped_Children_Scope_3_0).Add((global::Avalonia.Media.Drawing)drawingGroup_8);
                global::Avalonia.Media.DrawingCollection drawingGroup_6_Scoped_Children_Scope_4_0 = drawingGroup_6_Scoped.Children;
                // This is the outermost band. Its right edge at x 496.18 becomes 496.18 - 9.46 =
                // 486.72, exactly the clip width. Its closing point at 496.21 becomes 486.75, 0.03
                // past the edge, and that sliver is clipped.
                global::Avalonia.Media.DrawingGroup drawingGroup_9 = new global::Avalonia.Media.DrawingGroup() {Transform = global::Avalonia.Media.Transform.Parse("1,0,0,1,-9.46,-0.06")};
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_9.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4285098345u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M486.72,499.07z M0,0z M496.18,249.73A216.8,216.8,0,0,0,359.1,48.29L346.59,75.73C416.46,102.64 466.18,170.49 466.18,249.73 466.18,328.73 416.73,396.46 347.18,423.52L359.81,450.9A216.76,216.76,0,0,0,496.21,249.73z")
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_6_Scoped_Children_Scope_4_0).Add((global::Avalonia.Media.Drawing)drawingGroup_9);
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_0_Scope_3_0).Add((global::Avalonia.Media.Drawing)drawingGroup_6);
                // All three layers are in the root by now. The aliases all refer to
                // drawingImage_0, so the returned image is the one just filled.
                drawingImage_0_Scope_1_0.Drawing = (global::Avalonia.Media.Drawing)drawingGroup_0;
                return drawingImage_0;
            }
            
            /// <summary>
            /// Fills a 384 by 384 image with three shapes of one brush value. The first is a large
            /// outline containing a circular contour and a slanted strip contour. The second and
            /// third are a vertical bar and a horizontal bar that cross near (147, 147). The
            /// vertical bar spans x 135.5 to 158.6 and the horizontal bar spans y 135.4 to 158.5.
            /// </summary>
            public static object Build_15(global::System.IServiceProvider prov) {
                global::Avalonia.Media.DrawingImage drawingImage_0 = new global::Avalonia.Media.DrawingImage();
                global::Avalonia.Media.DrawingImage drawingImage_0_Scope_2_0 = drawingImage_0;
                // The first path's outline reaches x and y 384.8, which is 0.8 beyond this clip,
                // so that edge strip is cut off.
                global::Avalonia.Media.DrawingGroup drawingGroup_0 = new global::Avalonia.Media.DrawingGroup() {ClipGeometry = global::Avalonia.Media.Geometry.Parse("M0,0 V384 H384 V0 H0 Z")};
                // The first path uses nonzero fill, where an inner contour is empty only if it
                // winds opposite to the contour around it. The outer contour runs clockwise on
                // screen: bottom, left, top, right. The circle subpath (M147.3,270.7) runs bottom,
                // right, top, left, and the strip subpath (M352,337.3) also winds the other way,
                // so both are left empty. The circle spans about 23.3 to 270.8, a radius near
                // 123.7. The bars, spanning 78.6 to 215.5, are separate drawings and sit inside
                // that empty circle.
                global::Avalonia.Media.DrawingGroup drawingGroup_0_Scope_1_0 = drawingGroup_0;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_0_Scope_1_0.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M384,384z M0,0z M384.8,337.5C384.1,338 383.4,338.5 382.8,339.1 368.2,353.6 353.7,368.2 339.1,382.8 338.5,383.4 338.1,384.1 337.5,384.8 337.2,384.8 337,384.8 336.7,384.8 335.9,383.9 335.1,382.9 334.2,382 307.2,355 280.1,327.9 253.1,300.9 252.2,300 251.3,299 249.7,297.3 255.1,292 260.3,286.9 265.2,282.2 257.3,274.2 249.5,266.3 241.7,258.4 240.9,259 240,259.7 239.1,260.4 204.6,287.7 165.6,298.1 122.2,291.1 64.8,281.7 17.2,236.8 4.5,180 2.8,172.4 1.9,164.5 0.7,156.8 0.7,150.3 0.7,143.8 0.7,137.3 2,129.6 2.8,121.8 4.5,114.1 17.2,57.4 64.7,12.5 122.1,3 127.1,2.2 132.2,1.5 137.2,0.8 143.7,0.8 150.2,0.8 156.7,0.8 157.5,1 158.4,1.3 159.2,1.4 179.1,3 197.8,8.7 215.5,18 274,48.4 305.1,118 288.9,181.8 283.2,204.2 273,224.2 258.4,241.5 266.4,249.5 274.3,257.4 282.9,266.1 287.6,261 292.6,255.7 298,249.9 299.2,251.4 300,252.5 301,253.5 327.9,280.5 354.9,307.4 381.8,334.4 382.7,335.3 383.6,336 384.6,336.9 384.8,337 384.8,337.2 384.8,337.5z M147.3,270.7C215.5,270.5 271,214.7 270.8,146.6 270.5,78.5 215,23.2 146.9,23.3 78.7,23.3 23.1,79 23.3,147.2 23.4,215.4 79.1,270.9 147.3,270.7z M352,337.3C334,319.2 315.8,301 297.7,283 292.9,287.8 287.8,293 282.8,298 300.8,316 318.9,334.1 337.1,352.3 342.1,347.2 347.2,342.1 352,337.3z")
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_0_Scope_1_0.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M384,384z M0,0z M158.6,215.5C158.6,169.7 158.6,124.4 158.6,78.6 151,78.6 143.4,78.6 135.5,78.6 135.5,124 135.5,169.5 135.5,215.5 143,215.5 150.6,215.5 158.6,215.5z")
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_0_Scope_1_0.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M384,384z M0,0z M78.6,158.5C124.4,158.5 169.7,158.5 215.5,158.5 215.5,150.9 215.5,143.3 215.5,135.4 170.1,135.4 124.6,135.4 78.6,135.4 78.6,142.9 78.6,150.6 78.6,158.5z")
                });
                // The image gets the root only after its three children are in place.
                drawingImage_0_Scope_2_0.Drawing = (global::Avalonia.Media.Drawing)drawingGroup_0;
                return drawingImage_0;
            }
            
            /// <summary>
            /// Uses the same outline path string and the same horizontal bar as Build_15 but leaves
            /// out the vertical bar. The two images therefore differ by that one shape. An edit to
            /// the shared outline string must be made in both methods to keep them matching.
            /// </summary>
            public static object Build_16(global::System.IServiceProvider prov) {
                global::Avalonia.Media.DrawingImage drawingImage_0 = new global::Avalonia.Media.DrawingImage();
                global::Avalonia.Media.DrawingImage drawingImage_0_Scope_0_0 = drawingImage_0;
                // Same 384 by 384 clip as Build_15. The outline's points at 384.8 are cut here in
                // the same way.
                global::Avalonia.Media.DrawingGroup drawingGroup_0 = new global::Avalonia.Media.DrawingGroup() {ClipGeometry = global::Avalonia.Media.Geometry.Parse("M0,0 V384 H384 V0 H0 Z")};
                global::Avalonia.Media.DrawingGroup drawingGroup_0_Scope_0_0 = drawingGroup_0;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_0_Scope_0_0.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M384,384z M0,0z M384.8,337.5C384.1,338 383.4,338.5 382.8,339.1 368.2,353.6 353.7,368.2 339.1,382.8 338.5,383.4 338.1,384.1 337.5,384.8 337.2,384.8 337,384.8 336.7,384.8 335.9,383.9 335.1,382.9 334.2,382 307.2,355 280.1,327.9 253.1,300.9 252.2,300 251.3,299 249.7,297.3 255.1,292 260.3,286.9 265.2,282.2 257.3,274.2 249.5,266.3 241.7,258.4 240.9,259 240,259.7 239.1,260.4 204.6,287.7 165.6,298.1 122.2,291.1 64.8,281.7 17.2,236.8 4.5,180 2.8,172.4 1.9,164.5 0.7,156.8 0.7,150.3 0.7,143.8 0.7,137.3 2,129.6 2.8,121.8 4.5,114.1 17.2,57.4 64.7,12.5 122.1,3 127.1,2.2 132.2,1.5 137.2,0.8 143.7,0.8 150.2,0.8 156.7,0.8 157.5,1 158.4,1.3 159.2,1.4 179.1,3 197.8,8.7 215.5,18 274,48.4 305.1,118 288.9,181.8 283.2,204.2 273,224.2 258.4,241.5 266.4,249.5 274.3,257.4 282.9,266.1 287.6,261 292.6,255.7 298,249.9 299.2,251.4 300,252.5 301,253.5 327.9,280.5 354.9,307.4 381.8,334.4 382.7,335.3 383.6,336 384.6,336.9 384.8,337 384.8,337.2 384.8,337.5z M147.3,270.7C215.5,270.5 271,214.7 270.8,146.6 270.5,78.5 215,23.2 146.9,23.3 78.7,23.3 23.1,79 23.3,147.2 23.4,215.4 79.1,270.9 147.3,270.7z M352,337.3C334,319.2 315.8,301 297.7,283 292.9,287.8 287.8,293 282.8,298 300.8,316 318.9,334.1 337.1,352.3 342.1,347.2 347.2,342.1 352,337.3z")
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_0_Scope_0_0.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M384,384z M0,0z M78.6,158.5C124.4,158.5 169.7,158.5 215.5,158.5 215.5,150.9 215.5,143.3 215.5,135.4 170.1,135.4 124.6,135.4 78.6,135.4 78.6,142.9 78.6,150.6 78.6,158.5z")
                });
                // The returned image carries only the two shapes added above.
                drawingImage_0_Scope_0_0.Drawing = (global::Avalonia.Media.Drawing)drawingGroup_0;
                return drawingImage_0;
            }
            
            /// <summary>
            /// Fills one path: an outer frame with four inner quadrilaterals. The outer contour
            /// runs top-right, top-left, bottom-left, bottom-right, and its shoelace sum is about
            /// -203661. Each inner contour runs the other way; the first one sums to about +25217.
            /// Under F1 nonzero fill, all four inner contours are therefore holes. Solid strips
            /// about 22 wide remain between them: x 144 to 166 and y 161.8 to 183.7.
            /// </summary>
            public static object Build_17(global::System.IServiceProvider prov) {
                global::Avalonia.Media.DrawingImage drawingImage_0 = new global::Avalonia.Media.DrawingImage();
                global::Avalonia.Media.DrawingImage drawingImage_0_Scope_1_0 = drawingImage_0;
                // The clip is 342 by 345.5, and the outer contour touches both right corners,
                // (342, 0) and (342, 345.5). The left quads span x 22 to 144 and the right ones
                // span x 166 to 320, so the right pair is wider.
                global::Avalonia.Media.DrawingGroup drawingGroup_0 = new global::Avalonia.Media.DrawingGroup() {ClipGeometry = global::Avalonia.Media.Geometry.Parse("M0,0 V345.5 H342 V0 H0 Z")};
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_0.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M342,345.5z M0,0z M329.7,1.8L9.5,46.8 0,47.8 0,297.8 9.7,298.8 329.7,343.8 342,345.5 342,0 329.7,1.8z M144,295.5L22,278.6 22,183.7 144,183.7 144,295.5z M144,161.8L22,161.8 22,66.9 144,50 144,161.8z M320,320L166,298.6 166,183.8 320,183.8 320,320z M320,161.8L166,161.8 166,46.9 320,25.5 320,161.8z")
                });
                // This root holds a single drawing, so no layer order is involved.
                drawingImage_0_Scope_1_0.Drawing = (global::Avalonia.Media.Drawing)drawingGroup_0;
                return drawingImage_0;
            }
            
            /// <summary>
            /// Draws an 800 by 786.5 image in three layers. The first is a filled layer in
            /// 4294553912u, a circle and a polygon. The second is an outline layer in 4281216301u
            /// drawn over it. The third is a pair of paths further left. The order matters: the
            /// outline layer is added after the fill so that it covers the fill's edges.
            /// </summary>
            public static object Build_18(global::System.IServiceProvider prov) {
                global::Avalonia.Media.DrawingImage drawingImage_0 = new global::Avalonia.Media.DrawingImage();
                global::Avalonia.Media.DrawingImage drawingImage_0_Scope_2_0 = drawingImage_0;
                // The lowest point any shape reaches is about y 606.6. The rest of the 786.5
                // height below that stays empty.
                global::Avalonia.Media.DrawingGroup drawingGroup_0 = new global::Avalonia.Media.DrawingGroup() {ClipGeometry = global::Avalonia.Media.Geometry.Parse("M0,0 V786.5 H800 V0 H0 Z")};
                global::Avalonia.Media.DrawingGroup drawingGroup_0_Scope_1_0 = drawingGroup_0;
                global::Avalonia.Media.DrawingCollection drawingGroup_0_Scope_2_0 = drawingGroup_0_Scope_1_0.Children;
                // The fill circle has radius 45.7 and is centred at (701.2, 127.4). Together with
                // the polygon beneath it, this is the shape the next layer outlines.
                global::Avalonia.Media.DrawingGroup drawingGroup_1 = new global::Avalonia.Media.DrawingGroup() {Opacity = 1d};
                global::Avalonia.Media.DrawingGroup drawingGroup_1_Scoped = drawingGroup_1;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_1_Scoped.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u), Geometry = (global::Avalonia.Media.Geometry)new global::Avalonia.Media.EllipseGeometry() {RadiusX = 45.7, RadiusY = 45.7, Center = new global::Avalonia.Point(701.2, 127.4)}
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_1_Scoped.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294553912u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M800,786.5z M0,0z M613.1,392.6L613.1,392.6 629.9,242.5 655.2,218.8 745.6,215.7 773.2,239.5 789.3,388.8 773.9,414.9 756,424.8 743.3,588 659.8,588 646.2,417.2z")
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_0_Scope_2_0).Add((global::Avalonia.Media.Drawing)drawingGroup_1);
                // The ring here is centred near (701.1, 127.5), with outer radius 756.1 - 701.1 =
                // 55 and inner radius 734.1 - 701.1 = 33. The fill circle's radius of 45.7 falls
                // between these, so the ring paints over the circle's rim. The second path's outer
                // edge also brackets the filled polygon, and both reach down to about y 599.9.
                global::Avalonia.Media.DrawingCollection drawingGroup_0_Scope_3_0 = drawingGroup_0_Scope_1_0.Children;
                global::Avalonia.Media.DrawingGroup drawingGroup_2 = new global::Avalonia.Media.DrawingGroup() {Opacity = 1d};
                global::Avalonia.Media.DrawingGroup drawingGroup_2_Scoped = drawingGroup_2;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_2_Scoped.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M800,786.5z M0,0z M701.1,182.4C731.4,182.4 756,157.8 756.1,127.5 756.1,97.2 731.5,72.6 701.2,72.5 670.9,72.4 646.3,97.1 646.2,127.4L646.2,127.4 646.2,127.4C646.2,157.7,670.8,182.3,701.1,182.4z M701.1,94.5C719.3,94.5 734.1,109.3 734.1,127.5 734.1,145.7 719.3,160.5 701.1,160.5 682.9,160.5 668.1,145.7 668.1,127.5L668.1,127.5C668.1,109.3,682.9,94.5,701.1,94.5z")
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_2_Scoped.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M800,786.5z M0,0z M799.8,385.3L785.2,257.7C781.7,227.3,757.7,204.3,729.2,204.3L673,204.3C644.5,204.3,620.4,227.3,617,257.7L602.4,385.3C601.1,395.8 604.4,406.4 611.4,414.4 617.1,421 625.3,425 634,425.5L646.2,589.7C646.6,595.5,651.4,599.9,657.2,599.9L745.1,599.9C750.9,599.9,755.7,595.5,756.1,589.7L768.2,425.5C776.9,425 785,421 790.8,414.4 797.7,406.4 801,395.9 799.8,385.3z M774.3,399.8C772.3,402.1,769.4,403.5,766.3,403.6L757.9,403.6C752.1,403.6,747.3,408,746.9,413.8L734.8,577.9 667.3,577.9 655.2,413.8C654.8,408,650,403.6,644.2,403.6L635.9,403.6C632.8,403.5 629.9,402.1 627.9,399.8 625.1,396.5 623.8,392.2 624.3,387.8L638.9,260.2C641.1,240.9,655.8,226.3,673.1,226.3L729.2,226.3C746.5,226.3,761.2,240.9,763.4,260.2L778,387.8C778.5,392.1,777.1,396.5,774.3,399.8z")
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_0_Scope_3_0).Add((global::Avalonia.Media.Drawing)drawingGroup_2);
                // The third layer nests groups 3 and 4, both with Opacity 1, so the two paths
                // render as if added straight to the root. They stay within x 0 to 552.4, about 50
                // left of the other layers, which begin near x 602.4.
                global::Avalonia.Media.DrawingCollection drawingGroup_0_Scope_4_0 = drawingGroup_0_Scope_1_0.Children;
                global::Avalonia.Media.DrawingGroup drawingGroup_3 = new global::Avalonia.Media.DrawingGroup() {Opacity = 1d};
                global::Avalonia.Media.DrawingGroup drawingGroup_3_Scoped = drawingGroup_3;
                global::Avalonia.Media.DrawingCollection drawingGroup_3_Scoped_Children = drawingGroup_3_Scoped.Children;
                // The first path spans y 100.1 to 599.8, nearly the same bottom as the outline
                // layer's 599.9. The second path ends lower, at about 606.6.
                global::Avalonia.Media.DrawingGroup drawingGroup_4 = new global::Avalonia.Media.DrawingGroup() {Opacity = 1d};
                global::Avalonia.Media.DrawingGroup drawingGroup_4_Scoped = drawingGroup_4;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_4_Scoped.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M800,786.5z M0,0z M251.9,599.8L214.3,439.2 95.7,439.2 58.1,599.8 0,599.8 120.7,100.1 186.7,100.1 309.7,599.8 251.9,599.8z M204.1,389L165.8,219.5C164.2,211.1 162.7,202.8 161.2,194.7 159.7,186.6 158.3,178.8 157.1,171.1 155.8,163.5 154.6,156 153.5,148.7 152.8,156 151.9,163.5 150.8,171.3 149.7,179 148.3,186.9 146.7,194.7 145.1,202.6 143.4,210.6 141.6,218.8L104.2,389 204.1,389z")
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_4_Scoped.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M800,786.5z M0,0z M456,217.7C490.6,217.7 515.4,228.8 530.2,250.9 545,273 552.4,305 552.4,346.9L552.4,599.8 512.4,599.8 504.5,546.5 503.1,546.5C497.2,559.3 490.1,570.1 481.9,579.1 473.7,588.1 464.4,594.9 453.9,599.6 443.4,604.3 431.3,606.6 417.7,606.6 398.3,606.6 382.5,601.5 370.2,591.2 357.9,580.9 348.8,567.4 342.9,550.7 337,534 334,515.9 334,496.5 334,459.4 344.7,430.5 366.1,410 387.5,389.5 417.9,378.3 457.4,376.5L500.1,373.8 500.1,348.2C500.1,318.1 496,296.1 487.8,282.2 479.6,268.3 466.4,261.4 448.2,261.4 437.7,261.4 426.7,263.2 415.2,266.9 403.7,270.5 391.2,276.4 377.8,284.3L361.1,244.7C375.2,235.6 390.3,228.8 406.4,224.4 422.5,220 438.9,217.7 456,217.7z M500.7,412.5L465.8,414.9C439.4,416.5 419.7,424 406.8,437.3 393.9,450.6 387.5,469.9 387.5,495.2 387.5,518.7 391.7,536 400.1,547.2 408.5,558.4 420.1,563.9 435,563.9 455.7,563.9 471.9,553.9 483.4,533.8 494.9,513.8 500.7,486.1 500.7,450.7L500.7,412.5z")
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_3_Scoped_Children).Add((global::Avalonia.Media.Drawing)drawingGroup_4);
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_0_Scope_4_0).Add((global::Avalonia.Media.Drawing)drawingGroup_3);
                // The root is attached once all three layers are in it. The aliases point at
                // drawingImage_0, the object returned next.
                drawingImage_0_Scope_2_0.Drawing = (global::Avalonia.Media.Drawing)drawingGroup_0;
                return drawingImage_0;
            }
            
            /// <summary>
            /// Paints a 768.2 by 765 image with two shapes of one brush value. The first is a thick
            /// ring with a gap on its upper right. The second is a right triangle in the top right
            /// corner.
            /// </summary>
            public static object Build_19(global::System.IServiceProvider prov) {
                global::Avalonia.Media.DrawingImage drawingImage_0 = new global::Avalonia.Media.DrawingImage();
                global::Avalonia.Media.DrawingImage drawingImage_0_Scope_0_0 = drawingImage_0;
                // The ring's outer contour runs from 0 to 765 on both axes, a radius of 382.5, so
                // it fills the clip's height exactly. Its inner contour passes through 65 and 700,
                // a radius of (700 - 65) / 2 = 317.5, which makes the ring 65 thick. One cut end
                // runs from (661.7, 228.6) to (705.9, 184.4), which is 44.2 across and 44.2 up, a
                // 45 degree line.
                global::Avalonia.Media.DrawingGroup drawingGroup_0 = new global::Avalonia.Media.DrawingGroup() {ClipGeometry = global::Avalonia.Media.Geometry.Parse("M0,0 V765 H768.2 V0 H0 Z")};
                // The triangle's corners are (768.2, 3.4), (491.4, 280.2) and (768.2, 280.2). Both
                // legs are 276.8 long, so its long side also runs at 45 degrees, parallel to the
                // ring's cut end. Its right side lies on the clip edge at x 768.2.
                global::Avalonia.Media.DrawingGroup drawingGroup_0_Scope_0_0 = drawingGroup_0;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_0_Scope_0_0.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M768.2,765z M0,0z M661.7,228.6L705.9,184.4C641.3,70.3 518.6,0 382.5,0 171.6,0 0,171.6 0,382.5 0,593.4 171.6,765 382.5,765 487.2,765 588.8,720.2 657.8,644.3L609.1,602C582.5,630.3 550.8,653.5 515.7,670.2 474.1,690 428.6,700.2 382.6,700 340.2,700.1 298.3,691.5 259.3,674.9 183.2,642.5 122.6,581.9 90.2,505.8 56.6,427 56.6,338 90.1,259.2 122.5,183.1 183.1,122.5 259.2,90.1 298.2,73.5 340.1,65 382.5,65 443.3,65 503.3,83.3 555.9,117.9 599.1,146.3 635.2,184.1 661.7,228.6z")
                });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.Drawing>)drawingGroup_0_Scope_0_0.Children).Add((global::Avalonia.Media.Drawing)new global::Avalonia.Media.GeometryDrawing() {Brush = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281216301u), Geometry = global::Avalonia.Media.Geometry.Parse("F1 M768.2,765z M0,0z M768.2,3.4L768.2,3.4 491.4,280.2 768.2,280.2z")
                });
                // Both shapes are in the root before it becomes the image's drawing. The returned
                // object is the same instance as drawingImage_0.
                drawingImage_0_Scope_0_0.Drawing = (global::Avalonia.Media.Drawing)drawingGroup_0;
                return drawingImage_0;
            }
        }
    }
}
