using System.Data;
using ActiveMapLayersRestAPI.Models.Rest.Result;
using ActiveMapLayersRestAPI.Services.Abstract;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using IxleZo.LayersDataEdit.Abstract;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.TaskEdit.Views;
using Xunit;

namespace IxleZo.Client.Tests;

/// <summary>
/// Layer fields in the client's jobs: a dictionary field read back from the table's Excel sheet, and a
/// data-table custom field ("Опоры", objects of layer 1) in the task window.
/// </summary>
public class LayerFieldsJobTests
{
    [AvaloniaFact]
    public async Task Excel_update_sends_a_dictionary_name_as_its_id_and_names_the_row_of_an_unknown_one()
    {
        var layers = TestApp.Get<ILayersService>();
        var layer = await layers.GetLayerById(1);
        var path = Path.Combine(TestApp.Home, "layer-1-lamps.xlsx");
        await TestApp.Get<ILayerObjectsExportService>().ExportLayerObjects(path, layer, await layers.GetLayerObjects(1, new LayerItemsRequestParams()), default);
        using (var book = new XLWorkbook(path))
        {
            var sheet = book.Worksheets.First();
            var lamp = sheet.Row(1).CellsUsed().First(c => c.GetString() == "Тип светильника").Address.ColumnNumber;
            sheet.Cell(2, lamp).Value = "Натриевый";
            sheet.Cell(3, lamp).Value = "Ртутный";
            book.Save();
        }

        var import = TestApp.Get<ILayerObjectsImportService>();
        var table = new DataTable();
        import.FillDate((await import.GetExcelFile(path))!.Worksheets.First().RangeUsed(), table, false);
        var matched = layer.Fields.Where(f => table.Columns.Contains(f.Title)).ToDictionary(f => f.Title, f => f);
        var features = await import.GetLayerObjects(table, layer, matched, new Dictionary<string, string>(), false);

        var first = features.Single(f => f.Id == Convert.ToInt32(table.Rows[0]["Код"]));
        Assert.Equal("2", first.Attributes.Single(a => a.Name == "lamp_type").Value);
        Assert.Equal("2: Тип светильника: Ртутный", import.Errors.Trim());
        Assert.DoesNotContain(features, f => f.RemoveGeometry);
    }

    [AvaloniaFact]
    public async Task The_task_window_shows_the_chosen_objects_of_a_data_table_field_readably_and_unchanged()
    {
        var edit = await TaskEditTests.OpenTask(2);
        var field = edit.Task.CustomFields.OfType<DataTableCustomFieldValueM>().Single();
        // The field's stored value, as the task's load hands it over.
        await field.SetInitValue("{\"TableId\":1,\"Values\":[{\"ObjectId\":1,\"Title\":\"L-101\",\"Num\":2.5}]}", edit.Task);
        var window = new Window { Content = new TaskEditUcV { DataContext = edit } };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var title = window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == "L-101");
        var chip = title.FindAncestorOfType<Button>()!;
        Assert.NotEqual(((ISolidColorBrush)chip.Background!).Color, ((ISolidColorBrush)title.Foreground!).Color);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBox>(), t => t.Text == 2.5.ToString());
        Assert.False(edit.IsChanged);
        window.Close();
    }
}
