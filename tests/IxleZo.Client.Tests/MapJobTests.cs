using System.Reactive;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Services.Abstract;
using DesktopCoreLib.Models.Enums;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.FileInfoService;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.TimeService;
using IxleZo.Controls.FileInfoWindow.ViewModels;
using IxleZo.Controls.FileInfoWindow.Views;
using IxleZo.Controls.FoundLayerObjectsMap.ViewModels;
using IxleZo.Controls.LayerObjectSearch.ViewModels;
using IxleZo.Controls.MapSurferReportGenerator.View;
using IxleZo.Controls.MapSurferReportGenerator.ViewModels;
using IxleZo.Controls.MapTasks.ViewModels;
using IxleZo.Controls.RestLayers.ViewModels;
using IxleZo.Controls.UserTrack.ViewModels;
using IxleZo.Extensions;
using IxleZo.Models.CustomFields;
using IxleZo.Models.TaskModels;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Models.TaskModels.Map;
using IxleZo.Services.ClipboardService;
using IxleZo.Services.EnterTaskLocationService.ViewModels;
using IxleZo.Services.ImageViewer.ViewModels;
using IxleZo.Services.ImageViewer.Views;
using IxleZo.Services.MapSurfer;
using IxleZo.Services.SettingsManagerService;
using IxleZo.ViewModels;
using IxleZo.ViewModels.CustomFields.GeometryCustomFieldInfo.ViewModels;
using IxleZo.ViewModels.CustomFields.Tools;
using NetTopologySuite.Geometries;
using ReportGeneratorLibrary.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace IxleZo.Client.Tests;

/// <summary>
/// The map of tasks, layers panel, map search, geometry fields, task point, photo viewer, file info
/// and reports window, as the main window and App's services open them on the stand-ins' seed.
/// </summary>
public class MapJobTests
{
    private static async Task<MainWindowVM> MainVm() => (MainWindowVM)(await TestApp.MainWindow()).DataContext!;

    private static async Task<MapTasksVM> OpenMap()
    {
        var vm = await MainVm();
        vm.OpenMapTasksCmd.Execute(Unit.Default);
        await TestApp.WaitUntil(() => vm.MapTasksWindow?.DataContext is MapTasksVM { TrackService: not null, OnMapCount: > 0 } map && map.LegendItems.Sum(w => w.Count) == map.OnMapCount, 20000);
        return (MapTasksVM)vm.MapTasksWindow.DataContext!;
    }

    [AvaloniaFact]
    public async Task Map_of_tasks_paints_the_tasks_with_a_point_by_stage_and_the_track_of_a_day()
    {
        var map = await OpenMap();

        // Every task with a point is painted and counted under its stage in the legend.
        var tasksLayer = (Mapsui.Layers.WritableLayer)map.MapControl.Map.Layers.First(w => w.Name == TestApp.Get<IxleZo.Services.MapServices.ILayersCreatorService>().TaskPointLayerName);
        Assert.Equal(map.OnMapCount, tasksLayer.GetFeatures().Count());
        Assert.Equal(map.OnMapCount, map.LegendItems.Sum(w => w.Count));

        var track = map.TrackService!;
        track.FilterVM.SelectedUser = track.FilterVM.Users.Single(w => w.Login == "sidorov");
        track.FilterVM.SetDates(new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2026, 12, 2, 0, 0, 0, TimeSpan.Zero));
        track.IsActive = true;
        // The slider runs over the six points of that morning; the list shows its two control points.
        await TestApp.WaitUntil(() => track.SliderVM.MaxValue == 5 && !track.IsLoading);
        Assert.Equal(2, track.PointsListVM.TrackPoints.Count);
    }

    [AvaloniaFact]
    public void A_map_extent_is_fitted_to_the_laid_out_map()
    {
        var control = new Mapsui.UI.Avalonia.MapControl();
        new Window { Width = 400, Height = 400, Content = control }.Show();
        IxleZo.Tools.MapHelper.SetMapExtent(control, new[] { 0.0, 0.0, 1.0, 0.1 });
        var width = Mapsui.Projections.SphericalMercator.FromLonLat(1, 0).x;
        Assert.Equal(Mapsui.Utilities.ZoomHelper.GetResolutionToZoomIn(control.Map.Navigator.Resolutions, width / 400), control.Map.Navigator.Viewport.Resolution, 6);
    }

    [AvaloniaFact]
    public async Task Layers_panel_turns_a_layer_on_and_off_on_the_map_and_saves_the_base_layer()
    {
        var map = await OpenMap();
        var vm = await MainVm();
        vm.OpenLayersCmd.Execute(null);
        var layers = TestApp.Get<RestLayersVM>();
        await TestApp.WaitUntil(() => layers.LayerByGroupsView?.Any() == true);
        var poles = layers.LayerByGroupsView.SelectMany(w => w.Layers).First(w => w.Layer.NameDb == "lighting_poles");

        poles.IsChecked = true;
        await TestApp.WaitUntil(() => map.MapControl.Map.Layers.Any(w => w.Name == "lighting_poles"));
        poles.IsChecked = false;
        await TestApp.WaitUntil(() => map.MapControl.Map.Layers.All(w => w.Name != "lighting_poles"));

        layers.SelectedBaselayer = layers.Baselayers.Last();
        Assert.Equal(layers.Baselayers.Last().Id, TestApp.Get<ISettingsManagerService>().GetSettings().SelectBaselayerId);
    }

    [AvaloniaFact]
    public async Task Objects_are_found_by_name_and_at_a_point_of_the_map()
    {
        await MainVm();
        var search = TestApp.Get<LayerObjectSearchVM>();
        search.LoadAllLayers();
        search.FindText = "L-10";
        await TestApp.WaitUntil(() => search.FindCount > 0, 15000);
        Assert.All(search.LayerObjectSearches.SelectMany(w => w.Objects!), w => Assert.Contains("L-10", w.Title));

        var map = await OpenMap();
        var areas = TestApp.Get<IMapSurferLayersProvider>().GetGrouppedLayers().SelectMany(w => w.Layers).First(w => w.Layer.NameDb == "cleaning_areas");
        areas.IsChecked = true;
        if (!map.SearchObjectInMap!.IsSearchEnabled)
            map.SearchObjectInMap.SwitchSearchCmd.Execute().Subscribe();
        await map.SearchObjectInMap.LoadFoundObjects(new MapPoint(37.617, 55.7505, "L-101"));
        areas.IsChecked = false;
        var found = Assert.Single(map.SearchObjectInMap.FoundObjectsOnMap);
        Assert.Equal(2, found.LayerID);
        Assert.Equal(5, Assert.Single(found.Objects).Gid);
    }

    [AvaloniaFact]
    public void A_found_object_with_an_empty_attribute_lists_it_as_empty_text()
    {
        var layer = new ActiveMapLayersRestAPI.Models.Rest.Layer { Id = 2, Fields = { new() { NameDb = "name", Title = "Name" } } };

        var found = new IxleZo.Controls.FoundLayerObjectsMap.Models.MapObject("L-101", new() { ["id"] = 5, ["name"] = null! }, layer);

        Assert.Equal("", Assert.Single(found.Fields).Value);
    }

    [AvaloniaFact]
    public void Geometry_field_keeps_a_drawn_line_and_polygon_with_their_length_and_area()
    {
        var line = new LineString(new[] { new Coordinate(0, 0), new Coordinate(300, 400) });
        var polygon = new Polygon(new LinearRing(new[] { new Coordinate(0, 0), new Coordinate(100, 0), new Coordinate(100, 50), new Coordinate(0, 0) }));
        var field = new GeometryCustomFieldValueM(new CustomFieldM(new CustomField { Id = 11, Name = "Zone", Format = "geometry" }));

        field.Value = field.ConvertValue(line.SerializeToGeometryCustomField(null).ToString());
        var storedLine = Assert.IsType<GeometryCustomFieldLine>(field.Value);
        Assert.Equal(500, storedLine.Distance!.Value, 6);
        Assert.Equal(2, storedLine.PointsCount);
        Assert.Equal(line.Coordinates[1].GetNormalPoint(), storedLine.Points[1]);

        field.Value = field.ConvertValue(polygon.SerializeToGeometryCustomField((GeometryCustomField)field.Value).ToString());
        var storedPolygon = Assert.IsType<GeometryCustomFieldPolygon>(field.Value);
        Assert.Equal(2500, storedPolygon.Area!.Value, 6);
        Assert.Equal(storedLine.Name, storedPolygon.Name);

        var info = new GeometryCustomFieldInfoVM(field, TestApp.Get<IClipboardService>());
        info.Load();
        Assert.Equal("2500 m²", info.Area.Replace(',', '.'));
        Assert.Equal(polygon.Coordinates.Length, storedPolygon.Points[0].Length);
    }

    [AvaloniaFact]
    public void Geometry_field_reads_each_kind_back_and_rejects_other_text()
    {
        var field = new GeometryCustomFieldValueM(new CustomFieldM(new CustomField { Id = 11, Name = "Zone", Format = "geometry" }));
        var point = new NetTopologySuite.Geometries.Point(new Coordinate(1000, 2000)).SerializeToGeometryCustomField(null);
        var multiLine = new GeometryCustomFieldMultiLine { Type = VectorType.LINE_MULTI, Points = new[] { new[] { new[] { 37.6, 55.7 }, new[] { 37.7, 55.8 } } } };

        Assert.IsType<GeometryCustomFieldPoint>(field.ConvertValue(point.ToString()));
        Assert.IsType<GeometryCustomFieldMultiLine>(field.ConvertValue(multiLine.ToString()));
        Assert.Null(field.ConvertValue("{\"type\":\"CIRCLE\"}"));
        Assert.Null(field.ConvertValue(""));
        var back = GeometryTools.DeserializePointGeometry((GeometryCustomFieldPoint)field.ConvertValue(point.ToString()));
        Assert.Equal(1000, back.Coordinate.X, 3);
        Assert.Equal(2000, back.Coordinate.Y, 3);
    }

    [AvaloniaFact]
    public void Task_point_is_entered_as_latitude_and_longitude()
    {
        var vm = new EnterTaskLocationVM("Task point", TestApp.Get<ILocalizationService>(), null!);
        vm.Lat = "55.7512";
        vm.Lng = "37.6184";
        Assert.False(vm.HasLatError || vm.HasLngError);
        Assert.Equal(55.7512, vm.TaskPoint.Y, 6);
        Assert.Equal(37.6184, vm.TaskPoint.X, 6);
        Assert.True(vm.ApplyClickCmd.CanExecute(null));

        Assert.ThrowsAny<Exception>(() => vm.Lat = "north");
        Assert.True(vm.HasLatError);
        Assert.False(vm.ApplyClickCmd.CanExecute(null));
    }

    [AvaloniaFact]
    public void Track_filter_is_valid_only_for_a_chosen_user_and_a_past_period()
    {
        var filter = new TrackFilterVM(TestApp.Get<ILocalizationService>(), new FixedTime(new DateTime(2026, 12, 18, 12, 0, 0)));
        var changes = 0;
        filter.FilterChanged += (_, _) => changes++;
        filter.SetDates(new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2026, 12, 2, 0, 0, 0, TimeSpan.Zero));
        Assert.False(filter.IsValid);

        filter.SetUsers(new[] { new PerformerM(new DepUser { Id = 3, Fio = "Sidorov", Tracking = true }) }, 3);
        Assert.True(filter.IsValid);
        filter.EndDateTimeOffset = filter.StartDateTimeOffset;
        Assert.False(filter.IsValid);
        filter.SetDates(new DateTimeOffset(2026, 12, 19, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2026, 12, 20, 0, 0, 0, TimeSpan.Zero));
        Assert.False(filter.IsValid);
        Assert.True(changes >= 4);

        filter.RememberPeriod = true;
        filter.SetDates(new DateTimeOffset(2026, 12, 3, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2026, 12, 4, 0, 0, 0, TimeSpan.Zero));
        var next = new TrackFilterVM(TestApp.Get<ILocalizationService>(), new FixedTime(DateTime.Now));
        Assert.Equal(filter.StartDateTimeOffset, next.RememberStartDateTimeOffset);
        next.RememberPeriod = false;
    }

    [AvaloniaFact]
    public async Task Photo_viewer_shows_a_photo_with_its_gps_and_date_zooms_and_turns_it()
    {
        await MainVm();
        var path = Path.Combine(TestApp.Home, "gps-photo.jpg");
        using (var image = new Image<Rgba32>(64, 48))
        {
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.GPSLatitude, new[] { new Rational(55, 1), new Rational(45, 1), new Rational(0, 1) });
            exif.SetValue(ExifTag.GPSLongitude, new[] { new Rational(37, 1), new Rational(37, 1), new Rational(0, 1) });
            exif.SetValue(ExifTag.DateTimeOriginal, "2026:12:01 09:05:00");
            image.Metadata.ExifProfile = exif;
            image.SaveAsJpeg(path);
        }
        var task = new FakeTask(55.75, 37.6167);
        var photo = new PhotoFileM(new FileEntry { Id = 77, Name = "pole.jpg", FileName = "pole.jpg", FileType = CerebellumRestLib.Models.Enums.FileType.Photo },
            task, null, Array.Empty<FileGroupM>(), FileInfoTools.GetFileInfoWrapper(), TestApp.Get<DesktopCoreLib.Services.CerebellumConfigurationProvider.ICerebellumConfigurationProvider>()) { FilePath = path };
        photo.CalculateDistance();
        Assert.Equal(55.75, photo.ExifPoint.Lat, 4);
        Assert.Equal(37.6167, photo.ExifPoint.Lon, 3);
        Assert.Equal(new DateTime(2026, 12, 1, 9, 5, 0), photo.ExifDate);
        Assert.Equal(1, photo.DistanceType);
        // The photo's file info shows when it was taken.
        var info = new FileInfoV { DataContext = new FileInfoVM(photo, "http://127.0.0.1:8080/", TestApp.Get<IClipboardService>(), TestApp.Get<DesktopCoreLib.Services.ProcessService.IProcessService>()) };
        info.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Contains("01.12.2026 09:05:00", info.GetVisualDescendants().OfType<TextBlock>().Select(w => w.Text));
        info.Close();

        var viewer = new ImageViewerVM(photo, new[] { photo }, null, TestApp.Get<DesktopCoreLib.Services.ProcessService.IProcessService>(), null, null);
        var window = new ImageViewerV { DataContext = viewer };
        window.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.NotNull(window.GetVisualDescendants().OfType<Avalonia.Controls.Image>().First(w => w.Name == "CurrentImage").Source);
        viewer.ImageZoomCmd.Execute("Increment").Subscribe();
        viewer.RotateImageCmd.Execute("right").Subscribe();
        Assert.Equal(1, viewer.IncrementZoom);
        Assert.Equal(90, viewer.RotateAngle);
        window.Close();
        // A thumbnail is framed only against a current photo; a null value leaves it unframed.
        var frame = new IxleZo.Services.ImageViewer.Converters.PhotoListBoxSelectedItemBorederBrushColorConverter();
        Assert.Same(Avalonia.Media.Brushes.Transparent, frame.Convert(new object?[] { 77, null }, typeof(Avalonia.Media.IBrush), null!, System.Globalization.CultureInfo.InvariantCulture));
    }

    [AvaloniaFact]
    public void A_photo_taken_south_and_west_has_negative_gps_coordinates()
    {
        var path = Path.Combine(TestApp.Home, "gps-photo-sw.jpg");
        using (var image = new Image<Rgba32>(64, 48))
        {
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.GPSLatitude, new[] { new Rational(22, 1), new Rational(54, 1), new Rational(0, 1) });
            exif.SetValue(ExifTag.GPSLatitudeRef, "S");
            exif.SetValue(ExifTag.GPSLongitude, new[] { new Rational(43, 1), new Rational(12, 1), new Rational(0, 1) });
            exif.SetValue(ExifTag.GPSLongitudeRef, "W");
            image.Metadata.ExifProfile = exif;
            image.SaveAsJpeg(path);
        }

        var point = IxleZo.Tools.ExifHelper.GetCoordinate(path);
        Assert.Equal((-22.9, -43.2), (Math.Round(point.Lat, 4), Math.Round(point.Lon, 4)));
        using var stream = File.OpenRead(path);
        point = IxleZo.Tools.ExifHelper.GetCoordinate(stream);
        Assert.Equal((-22.9, -43.2), (Math.Round(point.Lat, 4), Math.Round(point.Lon, 4)));
    }

    [AvaloniaFact]
    public void File_info_shows_the_attachment_and_its_link()
    {
        var file = new DefaultFileM(new FileEntry { Id = 2, Name = "act.txt", FileName = "seed-act-1.txt", FileType = CerebellumRestLib.Models.Enums.FileType.DifFile },
            new FakeTask(null, null), CerebellumRestLib.Models.Enums.FileType.DifFile, Array.Empty<FileGroupM>(), FileInfoTools.GetFileInfoWrapper());
        var vm = new FileInfoVM(file, "http://127.0.0.1:8080/", TestApp.Get<IClipboardService>(), TestApp.Get<DesktopCoreLib.Services.ProcessService.IProcessService>());
        var window = new FileInfoV { DataContext = vm };
        window.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.Equal("http://127.0.0.1:8080/department_files/dif_files/seed-act-1.txt", file.Url);
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(w => w.Text).ToList();
        Assert.Contains("act.txt", texts);
        Assert.Contains(file.Url, texts);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Tasks_are_created_for_each_chosen_service_object()
    {
        await MainVm();
        var layer = TestApp.Get<IMapSurferLayersProvider>().GetLayers().First(w => w.Access.ServiceObjects);
        var vm = new IxleZo.Controls.CreateTasksBySerivceObjects.ViewModels.CreateTasksVM(TestApp.Services, layer, new[] { 1, 2 });
        await vm.Load();
        vm.Title = "Inspect the pole";
        vm.SelectedPriority = vm.Priorites.First();
        vm.SelectedWorkType = vm.WorkTypes.First();
        var window = new Window();
        window.Show();

        vm.CreateCmd.Execute(window).Subscribe();
        await TestApp.WaitUntil(() => vm.ObjectCount == 0);
        var tasks = await TestApp.Get<ITasksServiceV2>().GetTasks(new CerebellumRestLib.Models.JSON.Entities.V2.TaskListRequest(0, 1000));
        var created = tasks.List.Where(w => w.Title == "Inspect the pole").ToList();
        Assert.Equal(new long?[] { 1, 2 }, created.Select(w => w.ServiceObjectId).OrderBy(w => w).ToArray());
        Assert.All(created, w => Assert.Equal(layer.Id, w.ServiceObjectLayerId));
        // The store is shared by the tests of this run: the objects' linked tasks are as seeded again.
        foreach (var task in created)
            await TestApp.Get<ITasksServiceV2>().DeleteTask(task.Id);
    }

    [AvaloniaFact]
    public async Task Related_tasks_attach_a_parent_found_by_number_and_unfasten_it()
    {
        var main = await MainVm();
        var tasksService = TestApp.Get<ITasksServiceV2>();
        var fabric = TestApp.Get<IxleZo.Fabrics.TaskModelFabric.ITaskModelFabric>();
        var child = fabric.CreateTaskM(await tasksService.GetTask(5));
        var parent = await tasksService.GetTask(2);
        var related = new IxleZo.Controls.RelatedTasks.ViewModels.RelatedTasksVM(child, fabric, TestApp.Get<ILocalizationService>(),
            TestApp.Get<DesktopCoreLib.Services.AppDictionariesService.IAppDictionariesService>(), TestApp.Get<IxleZo.Services.DialogOpenService.IDialogOpenService>(),
            TestApp.Get<Microsoft.Extensions.Logging.ILogger<IxleZo.Controls.RelatedTasks.ViewModels.RelatedTasksVM>>(), true,
            new CerebellumRestLib.Helpers.CapabilityRights(TestApp.Get<CerebellumRestLib.Helpers.ICapabilitiesHelper>().TaskUnitCapability(child.GetModel())), tasksService,
            TestApp.Get<IxleZo.Fabrics.TimerServiceFabric.ITimerServiceFabric>(), TestApp.Get<CerebellumRestLib.Helpers.ICapabilitiesHelper>(),
            main.ProgressHelper, await TestApp.MainWindow(), TestApp.Get<TasksVM>());
        await related.Load();

        related.FilterVM.FindTask = parent.Nomer.ToString();
        await related.FilterVM.GetFilterResult();
        related.FilterVM.SelectParentTaskCmd.Execute(null);
        await TestApp.WaitUntil(() => related.FilterVM.SelectedTask?.Id == parent.Id);
        TestApp.AnswerNextDialog("Yes");
        related.AttachParentTaskCmd.Execute().Subscribe();
        await TestApp.WaitUntil(() => related.ParentTask?.Id == parent.Id);
        Assert.Equal(parent.Id, (await tasksService.GetTask(5)).Parent?.Id);

        TestApp.AnswerNextDialog("Yes");
        related.UnfastenTaskCmd.Execute("Parent").Subscribe();
        await TestApp.WaitUntil(() => related.ParentTask == null);
        Assert.Null((await tasksService.GetTask(5)).Parent?.Id);
    }

    [AvaloniaFact]
    public async Task Reports_window_generates_a_layer_report_that_can_be_opened()
    {
        await MainVm();
        var vm = new MapSurferReportGeneratorVM(TestApp.Services);
        try
        {
            // The layer table opens the reports of its layer for the chosen objects.
            await vm.Load(new ReportFilters(1, new[] { 1, 2 }));
            var window = new MapSurferReportGenerator { DataContext = vm };
            window.Show();
            var report = vm.CreateReports.First();
            // Each report shows its parameters to fill in.
            await TestApp.WaitUntil(() => window.GetVisualDescendants().OfType<TextBlock>().Any(w => w.Text == "ФИО составителя"));
            var before = vm.AnswerReports.Count;
            vm.CreateReportCmd.Execute(report);
            await TestApp.WaitUntil(() => vm.AnswerReports.Count > before && vm.AnswerReports.OfType<ReportItemM>().First().OpenVisibility, 20000);
            window.Close();
        }
        finally
        {
            vm.CloseWS();
        }
    }

    private sealed class FixedTime(DateTime now) : ITimeService
    {
        public DateTime Now => now;
        public DateTime Today => now.Date;
    }

    private sealed class FakeTask(double? lat, double? lon) : ITaskM
    {
        public int Id => 1;
        public ParentTask ParentTask { get; set; }
        public TaskUnit GetModel() => new TaskUnit { Id = 1 };
        public int IdWorkType => 1;
        public double? Longitude => lon;
        public double? Latitude => lat;
        public bool HasGeolocation => lat != null;
        public int? NumMainPhoto => null;
    }
}
