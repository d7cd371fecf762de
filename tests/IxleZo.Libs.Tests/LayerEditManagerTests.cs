using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Mapsui;
using Mapsui.Nts;
using Mapsui.UI.Avalonia;
using MapsuiLayerEdit;
using NetTopologySuite.Geometries;
using Xunit;

namespace IxleZo.Libs.Tests;

// The map shows world (0, 0) at the centre of a 400 x 400 window with one map unit a pixel, so
// world (x, y) is at screen (200 + x, 200 - y).
public class LayerEditManagerTests
{
    private readonly Window _window;
    private readonly LayerEditManager _manager;
    private readonly List<Geometry> _created = new();
    private readonly List<Geometry> _edited = new();

    public LayerEditManagerTests()
    {
        // The client resolves a plain MapControl from its services and hands it to the manager.
        var control = new MapControl();
        _window = new Window { Width = 400, Height = 400, Content = control };
        _window.Show();
        control.Map.Navigator.CenterOnAndZoomTo(new MPoint(0, 0), 1);
        _manager = new LayerEditManager(control)
        {
            CreatedGeom = f => _created.Add(f.Geometry),
            EditedGeom = f => _edited.Add(f.Geometry),
        };
    }

    private static Geometry Wkt(string text) => new NetTopologySuite.IO.WKTReader().Read(text);

    private static Avalonia.Point Screen(double x, double y) => new(200 + x, 200 - y);

    // Mapsui takes a tap that follows the last one too soon for part of a double tap.
    private void Tap(double x, double y, bool wait = true)
    {
        if (wait) Thread.Sleep(350);
        _window.MouseMove(Screen(x, y));
        _window.MouseDown(Screen(x, y), MouseButton.Left);
        _window.MouseUp(Screen(x, y), MouseButton.Left);
    }

    [AvaloniaFact]
    public void Point_line_and_polygon_drawn_by_taps_come_back_through_CreatedGeom()
    {
        _manager.Mode = EMapActionMode.NewPoint;
        Tap(50, 50);

        _manager.Mode = EMapActionMode.NewLine;
        Tap(-100, 100);
        Tap(0, 50);
        Tap(100, -100);
        Tap(100, -100, wait: false);

        _manager.Mode = EMapActionMode.NewPolygon;
        Tap(0, 0);
        Tap(100, 10);
        Tap(50, 120);
        Tap(50, 120, wait: false);

        Assert.Equal(3, _created.Count);
        Assert.Equal(new Point(50, 50), _created[0]);
        Assert.Equal(Wkt("LINESTRING (-100 100, 0 50, 100 -100)"), _created[1]);
        Assert.Equal(Wkt("POLYGON ((0 0, 100 10, 50 120, 0 0))"), _created[2]);
    }

    [AvaloniaFact]
    public void Vertices_added_dragged_and_removed_come_back_through_EditedGeom()
    {
        _manager.SetEditGeom(Wkt("POLYGON ((0 0, 100 0, 100 100, 0 0))"));

        _manager.Mode = EMapActionMode.AddNode;
        Tap(50, 2);

        _manager.Mode = EMapActionMode.MoveNode;
        _window.MouseMove(Screen(100, 0));
        _window.MouseDown(Screen(100, 0), MouseButton.Left);
        _window.MouseMove(Screen(130, -20));
        _window.MouseMove(Screen(150, -50));
        _window.MouseUp(Screen(150, -50), MouseButton.Left);

        _manager.Mode = EMapActionMode.RemoveNode;
        Tap(100, 100);

        Assert.Equal(new[]
        {
            Wkt("POLYGON ((0 0, 50 2, 100 0, 100 100, 0 0))"),
            Wkt("POLYGON ((0 0, 50 2, 150 -50, 100 100, 0 0))"),
            Wkt("POLYGON ((0 0, 50 2, 150 -50, 0 0))"),
        }, _edited);

        // A two-point part of a multi-line keeps both points; the three-point part can lose one.
        _manager.Mode = EMapActionMode.None;
        _manager.SetEditGeom(Wkt("MULTILINESTRING ((-100 -100, -50 -100), (0 -100, 50 -100, 100 -100))"));
        _manager.Mode = EMapActionMode.RemoveNode;
        Tap(-100, -100);
        Tap(100, -100);
        Assert.Equal(Wkt("MULTILINESTRING ((-100 -100, -50 -100), (0 -100, 50 -100))"), _edited.Last());
    }

    [AvaloniaFact]
    public void SetMapExtent_fits_the_extent_to_the_laid_out_control()
    {
        var navigator = _manager.MapControl.Map.Navigator;
        _manager.SetMapExtent(new[] { 0.0, 0.0, 1.0, 0.1 });
        var width = Mapsui.Projections.SphericalMercator.FromLonLat(1, 0).x;
        Assert.Equal(Mapsui.Utilities.ZoomHelper.GetResolutionToZoomIn(navigator.Resolutions, width / 400), navigator.Viewport.Resolution, 6);
    }
}
