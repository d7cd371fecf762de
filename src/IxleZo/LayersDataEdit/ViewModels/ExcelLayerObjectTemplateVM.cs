/*
 * Builds a one-row Excel sample file for entering objects of a map layer and saves it where the
 * user chooses. ExportTemplate drives the flow: GetHeaders and GetValues walk the same visible
 * fields in the same order, so header and sample column N match. GenerateExcelTemplate writes both
 * lists into the injected workbook, which is disposed at the end of ExportTemplate, so an instance
 * serves one export.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using Avalonia.Controls;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using CerebellumRestLib.Queries.Providers.Abstract;
using Microsoft.Extensions.Logging;
using Color = System.Drawing.Color;
using Point = IxleZo.LayersDataEdit.Models.Point;
using IxleZo.Services.DialogOpenService;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.LayersDictionaryesProvider;
using DesktopCoreLib.Services.ProcessService;
using IxleZo.Tools;

namespace IxleZo.LayersDataEdit.ViewModels;

internal class ExcelLayerObjectTemplateVM
{
    private readonly ILogger<ExcelLayerObjectTemplateVM> _logger;
    private readonly IDialogOpenService _dialogOpenService;
    private readonly ILocalizationService _ls;
    private readonly IXLWorkbook _excel;
    private readonly IProcessService _processService;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly ILayersDictionaryesProvider _layersDictionaryesProvider;

    public ExcelLayerObjectTemplateVM(ILogger<ExcelLayerObjectTemplateVM> logger,
        IDialogOpenService dialogOpenService, ILocalizationService ls, IXLWorkbook excel,
        IProcessService processService, ICurrentUserProvider currentUserProvider,
        ILayersDictionaryesProvider layersDictionaryesProvider)
    {
        _logger = logger;
        _dialogOpenService = dialogOpenService;
        _ls = ls;
        _excel = excel;
        _processService = processService;
        _currentUserProvider = currentUserProvider;
        _layersDictionaryesProvider = layersDictionaryesProvider;
    }

    public async Task ExportTemplate(Layer layer, Window window)
    {
        try
        {
            _logger.LogDebug("Start export layer objects");
            List<string> headers = GetHeaders(layer);
            List<object> values = GetValues(layer);
            GenerateExcelTemplate(headers, values);

            // The workbook is built before the dialog, so a cancelled dialog (blank path) discards
            // it and nothing is saved or opened.
            var path = await _dialogOpenService.SaveFileDialog("LayerObjectsTemplate", "*.xlsx", "MS Excel", window);
            if (!string.IsNullOrWhiteSpace(path))
            {
                _excel.SaveAs(path);

                var dir = Path.GetDirectoryName(path);
                // Opens the folder holding the saved file.
                _processService.Start(dir);
            }

            _logger.LogDebug("Complite export");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in ExportTemplate");
            await _dialogOpenService.Show(e.Message, "", EMessageBoxButton.OK, EMessageBoxImage.Error, window);
        }
        finally
        {
            // Runs on success, cancel and error alike.
            _excel.Dispose();
        }
    }
    private List<string> GetHeaders(Layer layer)
    {
        List<string> headers = new();
        foreach (var field in layer.Fields.Where(w => w.View))
        {
            // A visible field without a Title falls back to its NameDb.
            headers.Add(field?.Title ?? field?.NameDb);
        }
        if (!layer.IsLayer)
            return headers;
        // The match ignores case and looks for a substring, so "multipoint" also gets Latitude and
        // Longitude columns rather than one Geometry column.
        if (layer.LayerInfo.GeometryType.ToUpper().Contains("POINT"))
        {
            headers.Add(_ls.Loc("Latitude"));
            headers.Add(_ls.Loc("Longitude"));
        }
        else
        {
            headers.Add(_ls.Loc("Geometry"));
        }
        return headers;
    }
    private List<object> GetValues(Layer layer)
    {
        List<object> values = new();
        // Same filter and order as GetHeaders; change both together or headers and samples drift
        // apart.
        foreach (var field in layer.Fields.Where(w => w.View))
        {
            values.Add(GetValue(field, layer.Id));
        }

        if (!layer.IsLayer)
            return values;
        if (layer.LayerInfo.GeometryType.ToUpper().Contains("POINT"))
        {
            // The sample coordinate is the centre of the current user's map extent, with Y written
            // as latitude before X as longitude to match the header order.
            var point = MapHelper.GetCentroind(_currentUserProvider.GetCurrentUser().MapExtent);
            values.Add(point.Y);
            values.Add(point.X);
        }
        else
        {
            values.Add(GetGeometry(layer.LayerInfo.GeometryType));
        }
        return values;
    }

    private object GetValue(LayerField layerField, int layerId)
    {
        // A field with no FieldType gets an empty sample.
        if (layerField.FieldType != null)
        {
            switch (layerField.FieldType)
            {
                case LayerFieldType.String:
                    return _ls.Loc("StringTypeExample");
                case LayerFieldType.BigInteger:
                    return 9999999;
                case LayerFieldType.Int:
                    return 9999999;
                case LayerFieldType.Real:
                    return 9.81;
                case LayerFieldType.Date:
                    return DateTime.Now.ToString("dd.MM.yyyy");
                case LayerFieldType.DateTime:
                    return DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                case LayerFieldType.Bool:
                    return "true";
                case LayerFieldType.RefBook:
                case LayerFieldType.RefBookMany:
                case LayerFieldType.RefBookLayer:
                case LayerFieldType.TextRefBook:
                case LayerFieldType.IntRefBook:
                    {
                        // Reference-book types return a sequence of value names rather than one
                        // value; GenerateExcelTemplate detects IEnumerable<string> and turns it
                        // into a drop-down.
                        return _layersDictionaryesProvider.GetDictionaryValues((LayerFieldType)layerField.FieldType!)
                            .Select(w => w.RefValueName);
                    }
                default: return "";
            }
        }
        return "";
    }
    private string GetGeometry(string type)
    {
        // Matching is exact and case-sensitive; any other text, such as "Polygon", falls back to
        // the Multipoint label.
        switch (type)
        {
            case "multipoint":
                return _ls["Multipoint"];
            case "point":
                return _ls["Point"];
            case "multipolygon":
                return _ls["MultiPolygon"];
            case "polygon":
                return _ls["Polygon"];
            case "multilinestring":
                return _ls["MultiLineString"];
            case "line":
                return _ls["Line"];
            default:
                return _ls["Multipoint"];
        }
    }
    private void GenerateExcelTemplate(List<string> headers, List<object> values)
    {
        _logger.LogDebug("Generate template sheet");
        var ws = _excel.Worksheets.Add("Template");
        var hiddenWS = _excel.Worksheets.Add("Values");
        // InsertData lays the list down column A; the transpose moves it into row 1 so each header
        // heads its own column.
        var range = ws.Cell(1, 1).InsertData(headers);
        range.Transpose(XLTransposeOptions.MoveCells);
        int hiddenRow = 2;
        for (int i = 0; i < values.Count; i++)
        {
            var obj = values[i];
            // A plain string is an IEnumerable<char>, not IEnumerable<string>, so ordinary samples
            // take the else branch.
            if (obj is IEnumerable<string>)
            {
                var refValues = obj as IEnumerable<string>;
                // List items go into the Values sheet's column i+1 from row 2 down; for three
                // names rows 2 to 4 are filled and tempHiddenRow ends at 5.
                int tempHiddenRow = hiddenRow;
                foreach (var refValue in refValues)
                {
                    hiddenWS.Cell(tempHiddenRow, i + 1).Value = refValue;
                    tempHiddenRow++;
                }
                ws.Cell(hiddenRow, i + 1).Style.NumberFormat.Format = "@";
                // The validation source runs from row 2 to tempHiddenRow - 1; Math.Max keeps it at
                // least one cell (row 2 to row 2) when the list is empty and tempHiddenRow - 1
                // would be 1.
                ws.Cell(hiddenRow, i + 1).GetDataValidation().List(hiddenWS.Range(hiddenWS.Cell(hiddenRow, i + 1), hiddenWS.Cell(Math.Max(hiddenRow, tempHiddenRow - 1), i + 1)));
                // An empty list leaves the sample cell blank.
                ws.Cell(hiddenRow, i + 1).Value = refValues.FirstOrDefault();
            }
            else
            {
                // Text format keeps samples such as dates and 9.81 from being reinterpreted by
                // Excel.
                ws.Cell(hiddenRow, i + 1).Style.NumberFormat.Format = "@";
                ws.Cell(hiddenRow, i + 1).Value = obj.ToString();
            }
        }
        var rs = _excel.Style;
        rs.Font.Bold = true;
        rs.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        // Only the header row gets bold, centred text.
        range.Style = rs;

        // VeryHidden keeps the list sheet out of Excel's unhide menu while the drop-downs still
        // read from it.
        hiddenWS.Visibility = XLWorksheetVisibility.VeryHidden;
        ws.Columns().AdjustToContents();
    }
}
