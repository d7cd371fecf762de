using System.Data;
using System.Reactive.Linq;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Models.Rest.Result;
using ActiveMapLayersRestAPI.Services.Abstract;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using DesktopCoreLib.Services.LayersDataServices.Models;
using DesktopCoreLib.Services.LocalizationService;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.LayersDataEdit.Abstract;
using IxleZo.LayersDataEdit.Models;
using IxleZo.LayersDataEdit.ViewModels;
using IxleZo.LayersDataEdit.Views;
using IxleZo.ViewModels;
using Microsoft.Extensions.Logging;
using Xunit;

namespace IxleZo.Client.Tests;

/// <summary>
/// Layer object tables and the object editor (LayersDataEdit) on the stand-ins' seed: layer 1 holds
/// three poles (L-101..L-103) with a name, a height and an install date.
/// </summary>
public class LayersDataTests
{
    private static ILayersService Layers => TestApp.Get<ILayersService>();
    private static ILocalizationService Ls => TestApp.Get<ILocalizationService>();

    private static ItemFilterM Condition(Layer layer, string field, string operatorKey, string value)
    {
        var filter = new ItemFilterM(layer, Ls, null, null, null, null);
        filter.SelectedField = filter.Fields.First(f => f.NameDb == field);
        filter.SelectedOperator = filter.Operators.First(o => o.OperatorName == Ls[operatorKey]);
        filter.Value = value;
        return filter;
    }

    [AvaloniaFact]
    public async Task Filters_BuildCqlAndNeedAValue()
    {
        var layer = await Layers.GetLayerById(1);
        Assert.Equal("name ILIKE '%O''Neil%'", Condition(layer, "name", "OperationContain", "O'Neil").GetCqlFilter());
        Assert.Equal("name IN ('1','2')", Condition(layer, "name", "IncludedIn", "1, 2").GetCqlFilter());
        Assert.False(Condition(layer, "name", "OperationEqual", " ").IsValid());

        var group = new GroupItemFilterM(layer, Ls, null, null, null, null);
        Assert.False(group.IsValid());
        group.AddDefaultFilter(new GrouppedItemFilterM(layer, Ls, null, null, null, null));
        group.AddCombinedCondition();
        foreach (var (item, value) in group.Filters.Zip(new[] { "8", "9" }))
        {
            item.SelectedField = item.Fields.First(f => f.NameDb == "height");
            item.SelectedOperator = item.Operators.First(o => o.OperatorName == Ls["OperationEqual"]);
            item.Value = value;
        }
        group.Filters[1].Condition = group.Filters[1].FilterConditions.First(c => c.FilterCondition == FilterCondition.OR);
        Assert.Equal("(height = '8') OR (height = '9')", group.GetCqlFilter());
    }

    [AvaloniaFact]
    public void Attributes_ConvertServerValuesAndReportInvalidInput()
    {
        var number = new NumItemAttributesValueM(new LayerField { NameDb = "height" }, () => { });
        number.SetServerValue(8.5);
        Assert.False(number.HasChange);
        number.Value = "9,25";
        Assert.True(number.HasChange);
        Assert.Equal("", number.Error);
        Assert.Equal("9.25", number.GetValue());
        number.Value = "high";
        Assert.NotEmpty(number.Error);
        Assert.True(number.HasErrors);

        var date = new DateLayerItemAttributesValueM(new LayerField { NameDb = "installed" }, () => { });
        date.SetServerValue("1557792000000");
        Assert.Equal("1557792000000", date.GetValue());
        date.Value = "not a date";
        Assert.NotEmpty(date.Error);

        var integer = new IntLayerItemAttributesValueM(new LayerField { NameDb = "n" }, () => { });
        integer.Value = "1.5";
        Assert.NotEmpty(integer.Error);
    }

    [AvaloniaFact]
    public async Task ObjectTable_LoadsTheLayerAndAppliesAFilter()
    {
        await TestApp.MainWindow();
        var services = TestApp.Services;
        var map = new LayerMapWrapper(TestApp.Get<ILogger<LayerMapWrapper>>(), services);
        var vm = new LayerItemsVM(1, services, map, TestApp.Get<IProgressBarServiceFabric>().CreateProgressBarService(), TestApp.Get<TasksVM>());
        await vm.Load();
        var view = new LayerItemsV { DataContext = vm };
        view.Show();
        await TestApp.WaitUntil(() => vm.Items?.Count == 3);

        var filter = vm.Filters.OfType<ItemFilterM>().First();
        filter.SelectedField = filter.Fields.First(f => f.NameDb == "name");
        filter.SelectedOperator = filter.Operators.First(o => o.OperatorName == Ls["OperationContain"]);
        filter.Value = "102";
        await vm.ApplyFilterCmd.Execute();
        await TestApp.WaitUntil(() => vm.Items?.Count == 1);
        Assert.Equal(1, vm.ObjectsCount);
    }

    [AvaloniaFact]
    public async Task ObjectEditor_SavesAnEditedAttribute()
    {
        await TestApp.MainWindow();
        var services = TestApp.Services;
        var layer = await Layers.GetLayerById(1);
        var vm = new LayerItemEditVM(services, TestApp.Get<IProgressBarServiceFabric>().CreateProgressBarService(), new LayerMapEditWrapper(services), layer, 3, null);
        var view = new LayerItemEditV();
        await vm.Load(view);
        view.DataContext = vm;
        view.Show();
        await vm.FilesLoad(view, view);
        Dispatcher.UIThread.RunJobs();
        Assert.False(await vm.SaveCmd.CanExecute.FirstAsync());
        vm.LayerObjectM.AttributeValues.First(a => a.FieldName == "height").Value = "abc";
        Assert.False(await vm.SaveCmd.CanExecute.FirstAsync());
        vm.LayerObjectM.AttributeValues.First(a => a.FieldName == "height").Value = "8";

        vm.LayerObjectM.AttributeValues.First(a => a.FieldName == "name").Value = "L-103a";
        Assert.True(await vm.SaveCmd.CanExecute.FirstAsync());
        await vm.SaveCmd.Execute(view);

        Assert.Equal("L-103a", (await Layers.GetLayerObject(1, 3)).Features["name"]?.ToString());
    }

    [AvaloniaFact]
    public async Task Excel_ExportedObjectsImportBackWithIdsAndGeometry()
    {
        var layer = await Layers.GetLayerById(1);
        var path = Path.Combine(TestApp.Home, "layer-1.xlsx");
        await TestApp.Get<ILayerObjectsExportService>().ExportLayerObjects(path, layer, await Layers.GetLayerObjects(1, new LayerItemsRequestParams()), default);

        var import = TestApp.Get<ILayerObjectsImportService>();
        var table = new DataTable();
        import.FillDate((await import.GetExcelFile(path))!.Worksheets.First().RangeUsed(), table, false);
        var matched = layer.Fields.Where(f => table.Columns.Contains(f.Title)).ToDictionary(f => f.Title, f => f);
        var features = await import.GetLayerObjects(table, layer, matched, new Dictionary<string, string> { [Ls.Loc("Geometry")] = Ls.Loc("Geometry") }, false);

        Assert.Equal("", import.Errors);
        Assert.Equal(new int?[] { 1, 2, 3 }, features.Select(f => f.Id).OrderBy(i => i));
        Assert.All(features, f => Assert.IsType<PointFeatureGeom>(f.Geometry));
    }
}
