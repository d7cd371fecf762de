using System.Data;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Models.Rest.Result;
using ActiveMapLayersRestAPI.Services.Abstract;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Dialogs.Internal;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using DesktopCoreLib.Services.LocalizationService;
using IxleZo.Controls.MapSurferReportGenerator.View;
using IxleZo.Controls.MapSurferReportGenerator.ViewModels;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.LayersDataEdit.Abstract;
using IxleZo.LayersDataEdit.ViewModels;
using IxleZo.LayersDataEdit.Views;
using IxleZo.Services.DialogOpenService;
using IxleZo.TaskCreation.ViewModels;
using IxleZo.TaskCreation.Views;
using IxleZo.ViewModels;
using Microsoft.Extensions.Logging;
using Mapsui;
using Mapsui.Extensions;
using Newtonsoft.Json.Linq;
using Mapsui.UI.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using ReportGeneratorLibrary.Models;
using ReportGeneratorLibrary.Services;
using Xunit;

namespace IxleZo.Client.Tests;

/// <summary>
/// The jobs of the layer object table and the object editor as the client opens them (the object
/// picker, reports, template, linked tasks, files, map selection, geometry, tasks for an object, a
/// new layer from Excel and an update of locations from Excel), on the stand-ins' seed: layer 1 holds
/// the poles L-101..L-103, pole 2 has a photo and task 1; layer 2 holds two polygons.
/// </summary>
public class LayerJobTests
{
    private static ILayersService Layers => TestApp.Get<ILayersService>();
    private static ILocalizationService Ls => TestApp.Get<ILocalizationService>();

    /// <summary>The next window of type T that opens.</summary>
    internal static Task<T> NextWindow<T>() where T : Window
    {
        var opened = new TaskCompletionSource<T>();
        IDisposable? subscription = null;
        subscription = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) =>
        {
            if (sender is not T window) return;
            subscription?.Dispose();
            opened.TrySetResult(window);
        });
        return opened.Task;
    }

    internal static async Task<T> Wait<T>(Task<T> task)
    {
        await TestApp.WaitUntil(() => task.IsCompleted, 20000);
        return await task;
    }

    private static async Task<Desktop> MainWindow() => new(await TestApp.MainWindow());

    /// <summary>The object table of a layer, opened as the Service objects menu opens it.</summary>
    internal static async Task<(LayerItemsV View, LayerItemsVM Vm)> OpenTable(int layerId)
    {
        var desktop = await MainWindow();
        var opened = NextWindow<LayerItemsV>();
        await desktop.Dialogs.ShowLayerObjectsWindow(layerId);
        var view = await Wait(opened);
        var vm = (LayerItemsVM)view.DataContext!;
        await TestApp.WaitUntil(() => vm.Items?.Count > 0);
        return (view, vm);
    }

    /// <summary>Selects the row of an object in the table's grid, as a click on it does.</summary>
    internal static void Select(LayerItemsV view, LayerItemsVM vm, int id)
    {
        view.GetVisualDescendants().OfType<DataGrid>().First().SelectedItem = vm.Items!.Cast<DataRowView>().First(r => Convert.ToInt32(r["id"]) == id);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The editor of an object, opened as DialogOpenService.OpenLayerObject opens it.</summary>
    private static async Task<(LayerItemEditV View, LayerItemEditVM Vm)> OpenObject(int layerId, int objectId)
    {
        var desktop = await MainWindow();
        var opened = NextWindow<LayerItemEditV>();
        await desktop.Dialogs.OpenLayerObject(await Layers.GetLayerById(layerId), objectId);
        var view = await Wait(opened);
        var vm = (LayerItemEditVM)view.DataContext!;
        // Loaded when the files are listed and the object's geometry is drawn on the map.
        await TestApp.WaitUntil(() => vm.FileVM != null && vm.LayerObjectM?.AttributeValues != null && !vm.GeomAddBtnVisible);
        return (view, vm);
    }

    /// <summary>A point of the map in screen coordinates of the window that holds it.</summary>
    private static Point OnScreen(MapControl map, MPoint world)
    {
        var screen = map.Map.Navigator.Viewport.WorldToScreen(world);
        return map.TranslatePoint(new Point(screen.X, screen.Y), TopLevel.GetTopLevel(map)!)!.Value;
    }

    /// <summary>Centres the table's map on a point, selects there in select mode and waits until one row is left.</summary>
    private static async Task SelectOnMap(LayerItemsV view, LayerItemsVM vm, double lon, double lat)
    {
        var map = view.GetVisualDescendants().OfType<MapControl>().First();
        var at = Mapsui.Projections.SphericalMercator.FromLonLat(lon, lat);
        map.Map.Navigator.CenterOnAndZoomTo(new MPoint(at.x, at.y), 1);
        Dispatcher.UIThread.RunJobs();
        vm.GeomSetFilterRectangleInMapModeCmd.Execute().Subscribe();
        Tap(view, OnScreen(map, new MPoint(at.x, at.y)));
        await TestApp.WaitUntil(() => vm.ExistSelectedInMap && vm.Items?.Count == 1);
    }

    internal static void Tap(Window window, Point at)
    {
        Thread.Sleep(350);
        window.MouseMove(at);
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
    }

    [AvaloniaFact]
    public async Task Object_picker_returns_the_chosen_row()
    {
        var desktop = await MainWindow();
        var opened = NextWindow<LayerItemsV>();
        var pick = desktop.Dialogs.SelectLayerObjectWindow(1);
        var view = await Wait(opened);
        var vm = (LayerItemsVM)view.DataContext!;
        await TestApp.WaitUntil(() => vm.Items?.Count == 3);

        Select(view, vm, 2);
        vm.SelectRowCmd.Execute(view).Subscribe();

        var chosen = await Wait(pick);
        Assert.Equal(2, Convert.ToInt32(chosen!["id"]));
        Assert.StartsWith("L-102", chosen["name"]?.ToString());
    }

    [AvaloniaFact]
    public async Task Reports_open_for_the_chosen_objects_of_the_table()
    {
        var (view, vm) = await OpenTable(1);
        Select(view, vm, 1);
        var opened = NextWindow<MapSurferReportGenerator>();
        vm.MapSurferReportsShowCmd.Execute(view).Subscribe();

        var reports = await Wait(opened);
        var reportsVm = (MapSurferReportGeneratorVM)reports.DataContext!;
        await TestApp.WaitUntil(() => reportsVm.CreateReports?.Count > 0);

        // The register of layer objects, made for the chosen object only.
        var register = reportsVm.CreateReports.First(r => r.Id == 1);
        await TestApp.WaitUntil(() => register.Parametrs.Parameters.Count == 3);
        var earlier = reportsVm.AnswerReports.Select(r => r.TaskId).ToList();
        reportsVm.CreateReportCmd.Execute(register);
        await TestApp.WaitUntil(() => reportsVm.AnswerReports.OfType<ReportItemM>().Any(r => r.OpenVisibility && !earlier.Contains(r.TaskId)), 20000);
        var made = reportsVm.AnswerReports.OfType<ReportItemM>().First(r => r.OpenVisibility && !earlier.Contains(r.TaskId));
        var name = (await TestApp.Get<IReportsService>().GetSavedReports()).Single(r => r.TaskId == made.TaskId).Name;
        var sheet = new XLWorkbook(await TestApp.Get<IReportService>().DownloadReport(name)).Worksheets.First();
        var header = sheet.CellsUsed().First(c => c.GetString() == "Id").Address.RowNumber;
        Assert.Equal(new[] { "1" }, sheet.Column(1).CellsUsed().Where(c => c.Address.RowNumber > header).Select(c => c.GetString()));
        reports.Close();
        view.Close();
    }

    [AvaloniaFact]
    public async Task Template_has_a_column_for_each_field_and_the_coordinates()
    {
        var desktop = await MainWindow();
        var process = Answers<DesktopCoreLib.Services.ProcessService.IProcessService>.With(new() { ["Start"] = null });
        var template = ActivatorUtilities.CreateInstance<ExcelLayerObjectTemplateVM>(TestApp.Services, desktop.Dialogs, process, new XLWorkbook());
        var chooser = NextWindow<Window>();

        var export = template.ExportTemplate(await Layers.GetLayerById(1), await TestApp.MainWindow());
        // The save picker's suggested name ("LayerObjectsTemplate") is accepted unchanged in a folder of the test's own.
        var picker = (ManagedFileChooserViewModel)((Control)(await chooser).Content!).DataContext!;
        var folder = Directory.CreateDirectory(Path.Combine(TestApp.Home, "layer-template")).FullName;
        picker.Navigate(folder, picker.FileName);
        picker.Ok();
        var path = Path.Combine(folder, "LayerObjectsTemplate.xlsx");
        await TestApp.WaitUntil(() => export.IsCompleted && File.Exists(path));

        var sheet = new XLWorkbook(path).Worksheets.First();
        var headers = sheet.Row(1).CellsUsed().Select(c => c.GetString()).ToList();
        Assert.Equal(new[] { "Код", "Номер опоры", "Высота, м", "Тип светильника", "Дата установки", Ls.Loc("Latitude"), Ls.Loc("Longitude") }, headers);
        Assert.NotEmpty(sheet.Row(2).Cell(6).GetString());
    }

    [AvaloniaFact]
    public async Task Linked_tasks_of_an_object_are_listed_on_their_tab()
    {
        var (view, vm) = await OpenObject(1, 2);
        vm.SeletedIndex = 1;
        // Other tests may link more tasks to this object in the shared store: the seed's task 1 must be among them.
        await TestApp.WaitUntil(() => vm.LayerObjectTasksVM.RelatedTasks.Any(t => t.Id == 1));
        Assert.Equal(vm.LayerObjectTasksVM.RelatedTasks.Count, vm.LayerObjectTasksVM.TasksCount);
        view.Close();
    }

    [AvaloniaFact]
    public async Task Child_table_lists_the_rows_that_refer_to_the_object()
    {
        var (view, vm) = await OpenObject(1, 2);
        await TestApp.WaitUntil(() => vm.ChildItemsVMs.Count == 1 && vm.ChildItemsVMs[0].ItemsCount == 2);
        Assert.Equal("Осмотры опор", vm.ChildItemsVMs[0].TabHeader);
        Assert.Equal(2, vm.ChildItemsVMs[0].ObjectsCount);
        view.Close();
    }

    [AvaloniaFact]
    public async Task Files_of_an_object_are_downloaded_and_a_new_one_is_uploaded()
    {
        var (view, _) = await OpenObject(1, 2);
        var download = Path.Combine(TestApp.Home, "pole.jpg");
        var upload = Path.Combine(TestApp.Home, "note.txt");
        File.WriteAllText(upload, "checked");
        var dialogs = Answers<IDialogOpenService>.With(new()
        {
            [nameof(IDialogOpenService.SaveFileDialog)] = Task.FromResult<string?>(download),
            [nameof(IDialogOpenService.OpenFileDialog)] = Task.FromResult<string[]?>(new[] { upload }),
            [nameof(IDialogOpenService.Show)] = Task.FromResult(EMessageBoxResult.Yes),
        });
        var layer = await Layers.GetLayerById(1);
        var process = Answers<DesktopCoreLib.Services.ProcessService.IProcessService>.With(new() { ["Start"] = null });
        var files = ActivatorUtilities.CreateInstance<EditLayerItemFileVM>(TestApp.Services, dialogs, process,
            TestApp.Get<IProgressBarServiceFabric>().CreateProgressBarService(), (IxleZo.Services.WindowOwner.IWindowOwner)view, layer, 2, new Action(() => { }));
        await files.Load(await Layers.GetLayerObjectFiles(1, 2, null));

        files.SelectedFiles.Add(files.Files.Single());
        await files.DownloadFilesСmd.Execute(files.SelectedFiles);
        Assert.True(new FileInfo(download).Length > 0);

        await files.AddFilesCmd.Execute();
        Assert.Contains(files.GetNewFiles(), f => f.Name == "note.txt");

        // A deleted attachment leaves the list the view shows.
        await ((ReactiveUI.ReactiveCommand<System.Collections.IList, Unit>)files.DeleteFilesCmd).Execute(files.SelectedFiles);
        Assert.Empty(files.Files);
        view.Close();
    }

    [AvaloniaFact]
    public async Task A_tap_on_the_map_in_select_mode_keeps_the_objects_around_it()
    {
        var (view, vm) = await OpenTable(1);
        await SelectOnMap(view, vm, 37.6184, 55.7512);
        Assert.Equal(2, Convert.ToInt32(vm.Items![0]["id"]));
        view.Close();
    }

    [AvaloniaFact]
    public async Task Tasks_for_all_and_remove_all_after_a_map_selection_take_only_the_selected_objects()
    {
        var owner = await TestApp.MainWindow();
        Feature Pole(double lon) => new() { Attributes = { new AttributeValue { Name = "name", Value = "RM-" + lon } }, Geometry = new PointFeatureGeom { Type = "Point", Coordinates = new[] { lon, 55.8 } } };
        var (inside, outside) = ((await Layers.AddFeature(1, Pole(37.7))).Id, (await Layers.AddFeature(1, Pole(37.71))).Id);
        var services = new Desktop(owner, Answers<IDialogOpenService>.With(new() { [nameof(IDialogOpenService.Show)] = Task.FromResult(EMessageBoxResult.Yes) }));
        var vm = new LayerItemsVM(1, services, new LayerMapWrapper(TestApp.Get<ILogger<LayerMapWrapper>>(), services), TestApp.Get<IProgressBarServiceFabric>().CreateProgressBarService(), TestApp.Get<TasksVM>());
        await vm.Load();
        var view = new LayerItemsV { DataContext = vm };
        view.Show();
        var filter = vm.Filters.OfType<DesktopCoreLib.Services.LayersDataServices.Models.ItemFilterM>().First();
        filter.SelectedField = filter.Fields.First(f => f.NameDb == "name");
        filter.SelectedOperator = filter.Operators.First(o => o.OperatorName == Ls["OperationContain"]);
        filter.Value = "RM-";
        await vm.ApplyFilterCmd.Execute();
        await TestApp.WaitUntil(() => vm.Items?.Count == 2);

        // Only the first of the two poles that the filter keeps is selected on the map.
        await SelectOnMap(view, vm, 37.7, 55.8);

        var opened = NextWindow<IxleZo.Controls.CreateTasksBySerivceObjects.Views.CreateTasksV>();
        var create = vm.CreateTasksByAllCmd.Execute(view).ToTask();
        var tasks = await Wait(opened);
        Assert.Equal(1, ((IxleZo.Controls.CreateTasksBySerivceObjects.ViewModels.CreateTasksVM)tasks.DataContext!).ObjectCount);
        tasks.Close();
        await Wait(create);

        await vm.RemoveObjectsByAllCmd.Execute(view);
        var left = (await Layers.GetLayerObjects(1, new LayerItemsRequestParams())).Features.Select(f => Convert.ToInt32(f["id"])).ToList();
        if (left.Contains(outside)) await Layers.DeleteObject(1, outside);
        Assert.DoesNotContain(inside, left);
        Assert.Contains(outside, left);
        view.Close();
    }

    [AvaloniaFact]
    public async Task A_vertex_dragged_on_the_map_is_saved_with_the_object()
    {
        var (view, vm) = await OpenObject(2, 5);
        var map = vm.MapControl;
        var corner = Mapsui.Projections.SphericalMercator.FromLonLat(37.615, 55.749);

        vm.GeomSetNodeMoveModeCmd.Execute().Subscribe();
        var from = OnScreen(map, new MPoint(corner.x, corner.y));
        var to = from + new Point(0, 30);
        view.MouseMove(from);
        view.MouseDown(from, MouseButton.Left);
        view.MouseMove(from + new Point(0, 15));
        view.MouseMove(to);
        view.MouseUp(to, MouseButton.Left);
        await TestApp.WaitUntil(() => vm.SaveCmd.CanExecute.FirstAsync().Wait());
        await vm.SaveCmd.Execute(view);

        var saved = JToken.Parse((await Layers.GetLayerObject(2, 5)).Features["geom"].ToString()!);
        var coordinates = saved["coordinates"]!;
        while (coordinates[0]![0] is JArray)
            coordinates = coordinates[0]!;
        var ring = coordinates.Select(p => (Lon: (double)p[0]!, Lat: (double)p[1]!)).ToList();
        Assert.DoesNotContain(ring, p => Math.Abs(p.Lon - 37.615) < 1e-9 && Math.Abs(p.Lat - 55.749) < 1e-9);
        Assert.Contains(ring, p => Math.Abs(p.Lon - 37.615) < 1e-5 && p.Lat < 55.749);
    }

    [AvaloniaFact]
    public async Task Task_for_an_object_opens_the_create_task_dialog_filled_from_it_from_the_table_and_the_editor()
    {
        var (view, vm) = await OpenTable(1);
        Select(view, vm, 1);
        var opened = NextWindow<TaskCreationV>();
        vm.CreateTaskCmd.Execute().Subscribe();

        var creation = await Wait(opened);
        var metadata = ((TaskCreationVM)creation.DataContext!).MetadataVM;
        await TestApp.WaitUntil(() => metadata.LayerObjectM != null);
        Assert.Equal(1, metadata.LayerObjectM.Id);
        Assert.Equal("Опора L-101", metadata.Title);
        creation.Close();
        view.Close();

        // The object editor offers the same for the object it shows.
        var (editor, editVm) = await OpenObject(1, 2);
        var fromEditor = NextWindow<TaskCreationV>();
        editVm.CreateTaskCmd.Execute(editor).Subscribe();
        var second = await Wait(fromEditor);
        Assert.Equal(2, ((TaskCreationVM)second.DataContext!).MetadataVM.LayerObjectM.Id);
        second.Close();
        editor.Close();
    }

    [AvaloniaFact]
    public async Task New_layer_is_made_from_an_Excel_sheet_with_its_points()
    {
        var owner = await TestApp.MainWindow();
        var path = Path.Combine(TestApp.Home, "new-layer.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.Worksheets.Add("Hydrants");
            sheet.Cell(1, 1).Value = "Номер"; sheet.Cell(1, 2).Value = "Широта"; sheet.Cell(1, 3).Value = "Долгота";
            sheet.Cell(2, 1).Value = "H-1"; sheet.Cell(2, 2).Value = 55.75; sheet.Cell(2, 3).Value = 37.61;
            sheet.Cell(3, 1).Value = "H-2"; sheet.Cell(3, 2).Value = 55.76; sheet.Cell(3, 3).Value = 37.62;
            book.SaveAs(path);
        }
        var preview = new PreviewTableVM(null, Ls, TestApp.Get<ILayerObjectsImportService>(), TestApp.Get<IProgressBarServiceFabric>().CreateProgressBarService(),
            Layers, TestApp.Get<IDialogOpenService>(), TestApp.Get<DesktopCoreLib.Services.AppDictionariesService.IAppDictionariesService>(),
            TestApp.Get<CerebellumRestLib.Queries.Providers.Abstract.ICurrentUserProvider>(), TestApp.Get<IxleZo.Services.ChangeClusterServices.IChangeClusterServices>(), createLayer: true);
        // A workbook whose first sheet is empty is refused.
        var empty = Path.Combine(TestApp.Home, "empty.xlsx");
        using (var book = new XLWorkbook()) { book.Worksheets.Add("Empty"); book.SaveAs(empty); }
        Assert.False(await preview.Load(empty));
        Assert.True(await preview.Load(path));
        // A file name without an extension is the layer name as it is.
        var plain = new IxleZo.LayersDataEdit.Models.LayerCreateM(preview.LayerCreateM.LayerGroups, Path.Combine(TestApp.Home, "hydrants"), new DataTable(), preview.LayerCreateM.Fields,
            new List<string>(), preview.LayerCreateM.Clusters, TestApp.Get<CerebellumRestLib.Queries.Providers.Abstract.ICurrentUserProvider>(), TestApp.Get<IxleZo.Services.ChangeClusterServices.IChangeClusterServices>());
        Assert.Equal("hydrants", plain.LayerName);
        var view = new PreviewTableV { DataContext = preview };
        var result = view.ShowDialog<bool>(owner);
        await TestApp.WaitUntil(() => view.GetMathedFieldDataType().Count(t => t != null) == 3);

        preview.LayerCreateM.LayerName = "Гидранты";
        preview.LayerCreateM.LayerType = SystemCode.LAYER;
        preview.LayerCreateM.SelectGeomType = preview.LayerCreateM.GeomTypes.First(t => t.Contains("Point", StringComparison.OrdinalIgnoreCase));
        preview.LayerCreateM.SelectLayerGroup ??= preview.LayerCreateM.LayerGroups.First();
        preview.LatLonFormat = true;
        preview.SelectedLatitudeField = "Широта";
        preview.SelectedLongitudeField = "Долгота";
        preview.ApplyCmd.Execute(view);
        await TestApp.WaitUntil(() => result.IsCompleted || !string.IsNullOrEmpty(preview.CanCreateText), 20000);
        Assert.True(string.IsNullOrEmpty(preview.CanCreateText), preview.CanCreateText);
        Assert.True(await Wait(result));

        var features = await preview.GetLayerObjects();
        foreach (var feature in features)
            await Layers.AddFeature(preview.LayerId, feature);

        var layer = await Layers.GetLayerById(preview.LayerId);
        Assert.Equal("Гидранты", layer.Title);
        var objects = await Layers.GetLayerObjects(layer.Id, new LayerItemsRequestParams());
        Assert.Equal(2, objects.Features.Count);
        Assert.All(objects.Features, f => Assert.NotNull(f["geom"]));
    }

    [AvaloniaFact]
    public async Task Update_from_Excel_stores_a_new_point_and_clears_an_empty_location_of_rows_without_other_changes()
    {
        var owner = await TestApp.MainWindow();
        // Two poles of the test's own, so the seed's poles keep their places for the other tests.
        var point = new PointFeatureGeom { Type = "Point", Coordinates = new[] { 37.6, 55.75 } };
        var (moved, cleared) = ((await Layers.AddFeature(1, new Feature { Geometry = point })).Id, (await Layers.AddFeature(1, new Feature { Geometry = point })).Id);
        var path = Path.Combine(TestApp.Home, "locations.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.Worksheets.Add("Locations");
            sheet.Cell(1, 1).Value = "id"; sheet.Cell(1, 2).Value = Ls.Loc("Geometry");
            sheet.Cell(2, 1).Value = moved; sheet.Cell(2, 2).Value = "{\"type\":\"Point\",\"coordinates\":[37.7,55.7]}";
            sheet.Cell(3, 1).Value = cleared;
            book.SaveAs(path);
        }
        var dialogs = Answers<IDialogOpenService>.With(new() { [nameof(IDialogOpenService.OpenFileDialog)] = Task.FromResult<string[]?>(new[] { path }),
            [nameof(IDialogOpenService.Show)] = Task.FromResult(EMessageBoxResult.OK) });
        var services = new Desktop(owner, dialogs);
        var vm = new LayerItemsVM(1, services, new LayerMapWrapper(TestApp.Get<ILogger<LayerMapWrapper>>(), services), TestApp.Get<IProgressBarServiceFabric>().CreateProgressBarService(), TestApp.Get<TasksVM>());
        try
        {
            await vm.Load();
            var opened = NextWindow<PreviewTableV>();
            var update = vm.UpdateLayerObjectsFromExcelCmd.Execute(owner).ToTask();
            var view = await Wait(opened);
            await TestApp.WaitUntil(() => view.GetMatchedFields().ContainsKey("id"));
            ((PreviewTableVM)view.DataContext!).ApplyCmd.Execute(view);
            await Wait(update);

            Assert.Contains("[37.7,55.7]", (await Layers.GetLayerObject(1, moved)).Features["geom"]?.ToString());
            Assert.False((await Layers.GetLayerObject(1, cleared)).Features.ContainsKey("geom"));
        }
        finally
        {
            await Layers.DeleteObject(1, moved);
            await Layers.DeleteObject(1, cleared);
        }
    }
}
