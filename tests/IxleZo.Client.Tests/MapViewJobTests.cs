using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using CerebellumRestLib.Models.JSON.Entities;
using DesktopCoreLib.Models.TaskModels;
using IxleZo.Controls.LayerObjectSearch.ViewModels;
using IxleZo.Controls.LayerObjectSearch.Views;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.ViewModels.CustomFields.Interfaces;
using IxleZo.ViewModels.CustomFields.Tools;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Nts;
using MapsuiLayerEdit;
using NetTopologySuite.Geometries;
using Xunit;

namespace IxleZo.Client.Tests;

/// <summary>
/// The search box of the map and the vertex editing of a geometry field, through their views and
/// App's map controls.
/// </summary>
public class MapViewJobTests
{
    [AvaloniaFact]
    public async Task Search_box_drops_down_the_found_objects_and_keeps_its_text()
    {
        await TestApp.MainWindow();
        var vm = TestApp.Get<LayerObjectSearchVM>();
        vm.LoadAllLayers();
        var window = new Window { Content = new LayerObjectSearchV { DataContext = vm } };
        window.Show();

        vm.FindText = "L-10";
        await TestApp.WaitUntil(() => vm.IsOpen, 15000);
        Assert.Equal("L-10", vm.FindText);
        Assert.Equal(3, vm.FindCount);
        window.Close();
    }

    /// <summary>The map and the geometry fields' control on it, as App joins them.</summary>
    private static async Task<(IxleZo.Services.MapControlWrapper.IMapControl Map, ICustomFieldsMapControl Control)> FieldsMap()
    {
        await TestApp.MainWindow();
        var map = TestApp.Get<IxleZo.Services.MapControlWrapper.IMapControl>();
        map.Init(null);
        var control = TestApp.Get<ICustomFieldsMapControl>();
        control.Init(map);
        return (map, control);
    }

    [AvaloniaFact]
    public async Task Polygon_field_is_edited_by_its_corners_only()
    {
        var (map, control) = await FieldsMap();
        var field = new GeometryCustomFieldValueM(new CustomFieldM(new CustomField { Id = 11, Name = "Zone", Format = "geometry" }));
        var triangle = new Polygon(new LinearRing(new[] { new Coordinate(0, 0), new Coordinate(100, 0), new Coordinate(100, 50), new Coordinate(0, 0) }));
        field.Value = field.ConvertValue(triangle.SerializeToGeometryCustomField(null).ToString());
        control.PaintCustomFieldsInMap(new[] { field });

        // The ring's closing repeat of the first corner is no vertex of its own to drag or delete.
        control.ChangeCursor(EMapActionMode.Move_vertex, field);
        var vertexes = (Mapsui.Layers.WritableLayer)map.MapControl.Map!.Layers.First(w => w.Name == "VertexesLayerSys");
        Assert.Equal(3, vertexes.GetFeatures().Count());

        // Moving the whole field drops the corner markers and moves only the selected field's shape,
        // also after a double tap.
        var path = new GeometryCustomFieldValueM(new CustomFieldM(new CustomField { Id = 12, Name = "Path", Format = "geometry" }));
        path.Value = path.ConvertValue(new LineString(new[] { new Coordinate(0, -100), new Coordinate(100, -100) }).SerializeToGeometryCustomField(null).ToString());
        control.PaintCustomFieldsInMap(new[] { field, path });
        var edited = new List<(int id, GeometryFeature feature)>();
        control.EditedGeom = edited.Add;
        control.ChangeCursor(EMapActionMode.Move_object, field);
        Assert.Empty(vertexes.GetFeatures());
        var window = new Window { Width = 400, Height = 400, Content = map.MapControl };
        window.Show();
        await Task.Delay(300);
        map.MapControl.Map.Navigator.CenterOnAndZoomTo(new MPoint(50, 0), 1, 0);
        void Press(double x, double y, double dx = 0)
        {
            var at = map.MapControl.Map.Navigator.Viewport.WorldToScreen(x, y);
            window.MouseMove(new Avalonia.Point(at.X, at.Y));
            window.MouseDown(new Avalonia.Point(at.X, at.Y), MouseButton.Left);
            window.MouseMove(new Avalonia.Point(at.X + dx / 2, at.Y));
            window.MouseMove(new Avalonia.Point(at.X + dx, at.Y));
            window.MouseUp(new Avalonia.Point(at.X + dx, at.Y), MouseButton.Left);
        }
        Press(50, -100, 30);
        Assert.Empty(edited);
        Press(75, 10);
        Press(75, 10);
        Thread.Sleep(600);
        Press(75, 10, 30);
        Assert.All(edited, w => Assert.Equal(11, w.id));
        Assert.Equal(30, edited.Last().feature.Geometry.Coordinates[0].X, 3);

        // A node is added only to the selected field's shape.
        control.ChangeCursor(EMapActionMode.Create_point_vertex, field);
        edited.Clear();
        Thread.Sleep(600);
        Press(50, -100);
        Assert.Empty(edited);
        Thread.Sleep(600);
        Press(80, 0);
        Assert.Equal(5, Assert.Single(edited).feature.Geometry.Coordinates.Length);
    }

    [AvaloniaFact]
    public async Task A_point_field_is_created_where_the_map_is_tapped()
    {
        var (map, control) = await FieldsMap();
        var field = new GeometryCustomFieldValueM(new CustomFieldM(new CustomField { Id = 13, Name = "Well", Format = "geometry" }));
        var created = new List<(int id, GeometryFeature feature)>();
        control.CreatedGeom = created.Add;
        control.ChangeCursor(EMapActionMode.Create_point, field);
        var window = new Window { Width = 400, Height = 400, Content = map.MapControl };
        window.Show();
        await Task.Delay(300);
        map.MapControl.Map!.Navigator.CenterOnAndZoomTo(new MPoint(50, 0), 1, 0);
        var at = map.MapControl.Map.Navigator.Viewport.WorldToScreen(70, 20);

        window.MouseMove(new Avalonia.Point(at.X, at.Y));
        window.MouseDown(new Avalonia.Point(at.X, at.Y), MouseButton.Left);
        window.MouseUp(new Avalonia.Point(at.X, at.Y), MouseButton.Left);
        var point = Assert.Single(created).feature.Geometry!.Coordinate;
        Assert.Equal(70, point.X, 3);
        Assert.Equal(20, point.Y, 3);
        window.Close();
    }
}
