using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ActiveMapLayersRestAPI.Models.Rest;
using ClosedXML.Excel;
using DesktopCoreLib.Services.LocalizationService;
using IxleZo.LayersDataEdit.Abstract;
using Newtonsoft.Json;

namespace IxleZo.LayersDataEdit.ViewModels
{
    /// <summary>
    /// Writes layer objects to an Excel sheet: one column per shown field (titled as the field),
    /// list values by their names, dates as dates, and for map layers the geometry as GeoJSON in a
    /// last column, so the file can be imported or used to update the objects again.
    /// </summary>
    internal class LayerObjectsExportService : ILayerObjectsExportService
    {
        private readonly ILocalizationService _ls;

        public LayerObjectsExportService(ILocalizationService ls)
        {
            _ls = ls;
        }

        public Task ExportLayerObjects(string filePath, Layer layer, LayerObjects layerObjects, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var fields = layer.Fields.Where(w => w.View || w.NameDb == layer.PkField).ToList();
                using var workbook = new XLWorkbook();
                var sheet = workbook.Worksheets.Add(SheetName(layer.Title));
                for (int c = 0; c < fields.Count; c++)
                    sheet.Cell(1, c + 1).Value = fields[c].Title ?? fields[c].NameDb;
                string geomField = layer.IsLayer ? layerObjects?.GeomFieldName ?? "geom" : null;
                if (geomField != null)
                    sheet.Cell(1, fields.Count + 1).Value = _ls.Loc("Geometry");

                int r = 2;
                foreach (var feature in layerObjects?.Features ?? new List<Dictionary<string, object>>())
                {
                    token.ThrowIfCancellationRequested();
                    for (int c = 0; c < fields.Count; c++)
                        if (feature.TryGetValue(fields[c].NameDb, out var value))
                            SetCell(sheet.Cell(r, c + 1), fields[c], value);
                    if (geomField != null && feature.TryGetValue(geomField, out var geom) && geom != null)
                        sheet.Cell(r, fields.Count + 1).Value = geom is string text ? text : JsonConvert.SerializeObject(geom);
                    r++;
                }
                sheet.Row(1).Style.Font.Bold = true;
                sheet.Columns().AdjustToContents(1, Math.Min(r, 200));
                workbook.SaveAs(filePath);
            }, token);
        }

        private static string SheetName(string title)
        {
            var name = new string((title ?? "Layer").Where(ch => !"[]*?/\\:".Contains(ch)).ToArray());
            return string.IsNullOrWhiteSpace(name) ? "Layer" : name.Length > 31 ? name[..31] : name;
        }

        private static void SetCell(IXLCell cell, LayerField field, object value)
        {
            var text = value?.ToString();
            if (string.IsNullOrWhiteSpace(text))
                return;
            switch (field.FieldType)
            {
                case LayerFieldType.Date:
                case LayerFieldType.date:
                case LayerFieldType.DateTime:
                case LayerFieldType.datetime:
                    if (long.TryParse(text, out var ms))
                    {
                        cell.Value = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
                        return;
                    }
                    break;
                case LayerFieldType.Int:
                case LayerFieldType.Integer:
                case LayerFieldType.BigInteger:
                case LayerFieldType.Serial:
                case LayerFieldType.Double:
                case LayerFieldType.Real:
                case LayerFieldType.Number:
                    if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number))
                    {
                        cell.Value = number;
                        return;
                    }
                    break;
            }
            // List and reference values come as JSON ({RefValue, RefValueName} or an array of them).
            if (text.StartsWith("{") || text.StartsWith("["))
            {
                try
                {
                    text = text.StartsWith("[")
                        ? string.Join(", ", JsonConvert.DeserializeObject<List<LayerDictionaryValue>>(text).Select(w => w.RefValueName))
                        : JsonConvert.DeserializeObject<LayerDictionaryValue>(text).RefValueName ?? text;
                }
                catch (JsonException)
                {
                }
            }
            cell.Value = text;
        }
    }
}
