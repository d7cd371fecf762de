using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ActiveMapLayersRestAPI.Models.Rest;
using ClosedXML.Excel;
using DesktopCoreLib.Services.LayersDictionaryesProvider;
using DesktopCoreLib.Services.LocalizationService;
using IxleZo.LayersDataEdit.Abstract;
using IxleZo.Services.ExcelServices;
using IxleZo.Services.ImportExcelService.Models;
using Newtonsoft.Json;

namespace IxleZo.LayersDataEdit.ViewModels
{
    /// <summary>
    /// Reads an Excel range into a table and turns its rows into layer objects: the matched
    /// columns become attributes (converted to the field's kind), the geometry comes from a GeoJSON
    /// column, from latitude and longitude columns or from one "lat, lon" column; in update mode the
    /// column matched to the key field gives the object id. Row errors are collected in Errors.
    /// </summary>
    internal class LayerObjectsImportService : ILayerObjectsImportService
    {
        private readonly ILocalizationService _ls;
        private readonly IExcelFileServices _excelFileServices;
        private readonly ILayersDictionaryesProvider _layersDictionaryesProvider;
        private readonly StringBuilder _errors = new();

        public LayerObjectsImportService(ILocalizationService ls, IExcelFileServices excelFileServices, ILayersDictionaryesProvider layersDictionaryesProvider)
        {
            _ls = ls;
            _excelFileServices = excelFileServices;
            _layersDictionaryesProvider = layersDictionaryesProvider;
        }

        public string Errors => _errors.ToString();

        public Task<ExcelFile?> GetExcelFile(string filePath) => Task.FromResult<ExcelFile?>(_excelFileServices.GetExcelFile(filePath));

        /// <summary>The first row of the range names the columns, the others are the data.</summary>
        public string FillDate(IXLRange range, DataTable dataTable, bool isCreate)
        {
            var errors = new StringBuilder();
            var header = range.FirstRowUsed();
            foreach (var cell in header.Cells())
            {
                var caption = cell.GetFormattedString().Trim();
                if (string.IsNullOrEmpty(caption))
                    caption = cell.Address.ColumnLetter;
                var name = caption;
                for (int i = 2; dataTable.Columns.Contains(name); i++)
                    name = $"{caption} ({i})";
                if (name != caption)
                    errors.AppendLine($"{_ls["RepeatFields"]}: {caption}");
                dataTable.Columns.Add(new DataColumn(name, typeof(string)) { Caption = name });
            }

            foreach (var row in range.RowsUsed().Skip(1))
            {
                var values = new object[dataTable.Columns.Count];
                for (int i = 0; i < values.Length; i++)
                {
                    var cell = row.Cell(i + 1);
                    values[i] = cell.DataType == XLDataType.DateTime
                        ? cell.GetDateTime().ToString(CultureInfo.CurrentCulture)
                        : cell.GetFormattedString();
                }
                dataTable.Rows.Add(values);
            }
            return errors.Length == 0 ? null : errors.ToString();
        }

        /// <summary>The kind of each column's values: boolean, int, num, date, dateTime or string.</summary>
        public List<string> GetDataTypes(DataTable dataTable)
        {
            var result = new List<string>();
            foreach (DataColumn column in dataTable.Columns)
            {
                var values = dataTable.Rows.Cast<DataRow>().Select(r => r[column]?.ToString()).Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
                if (values.Count == 0)
                    result.Add("string");
                else if (values.All(v => bool.TryParse(v, out _)))
                    result.Add("boolean");
                else if (values.All(v => long.TryParse(v, out _)))
                    result.Add("int");
                else if (values.All(v => TryParseNumber(v, out _)))
                    result.Add("num");
                else if (values.All(v => DateTime.TryParse(v, out _)))
                    result.Add(values.All(v => DateTime.Parse(v).TimeOfDay == TimeSpan.Zero) ? "date" : "dateTime");
                else
                    result.Add("string");
            }
            return result;
        }

        public async Task<List<Feature>> GetLayerObjects(DataTable dataTable, Layer layer, Dictionary<string, LayerField> matchedFields,
            Dictionary<string, string> geomFields, bool isInsert, IProgress<int>? progress = null)
        {
            _errors.Clear();
            var features = new List<Feature>();
            int rowNumber = 0;
            foreach (DataRow row in dataTable.Rows)
            {
                rowNumber++;
                try
                {
                    var feature = new Feature();
                    foreach (var (column, field) in matchedFields.Where(w => w.Value != null))
                    {
                        var text = row[column]?.ToString();
                        if (field.NameDb == layer.PkField)
                        {
                            if (!isInsert && int.TryParse(text, out var id))
                                feature.Id = id;
                            continue;
                        }
                        feature.Attributes.Add(new AttributeValue { Name = field.NameDb, Value = await ConvertValue(layer, field, text) });
                    }
                    if (!isInsert && !feature.Id.HasValue)
                        throw new Exception(_ls["IdLayerObjectNotSelected"]);
                    feature.Geometry = GetGeometry(row, geomFields);
                    feature.RemoveGeometry = !isInsert && geomFields?.Count > 0 && geomFields.Values.All(column => string.IsNullOrWhiteSpace(row[column]?.ToString()));
                    features.Add(feature);
                }
                catch (Exception e)
                {
                    _errors.AppendLine($"{rowNumber}: {e.Message}");
                }
                progress?.Report(rowNumber);
            }
            return features;
        }

        /// <summary>Excel text in the form the server keeps for the field's kind (a dictionary value's id, as the object editor sends it).</summary>
        private async Task<object> ConvertValue(Layer layer, LayerField field, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            switch (field.FieldType)
            {
                case LayerFieldType.Int:
                case LayerFieldType.Integer:
                case LayerFieldType.BigInteger:
                    return long.Parse(text, NumberStyles.Integer, CultureInfo.CurrentCulture).ToString(CultureInfo.InvariantCulture);
                case LayerFieldType.Double:
                case LayerFieldType.Real:
                case LayerFieldType.Number:
                    return TryParseNumber(text, out var number) ? number.ToString(CultureInfo.InvariantCulture) : throw new FormatException($"{field.Title}: {text}");
                case LayerFieldType.Bool:
                case LayerFieldType.Boolean:
                    return bool.Parse(text).ToString().ToLowerInvariant();
                case LayerFieldType.Date:
                case LayerFieldType.date:
                case LayerFieldType.DateTime:
                case LayerFieldType.datetime:
                    return new DateTimeOffset(DateTime.Parse(text, CultureInfo.CurrentCulture)).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
                case LayerFieldType.LIST:
                case LayerFieldType.dictionary:
                case LayerFieldType.extendeddictionary:
                    var values = await _layersDictionaryesProvider.GetDictionaryValues(layer.Id, field.NameDb);
                    return values?.FirstOrDefault(w => w.RefValueName == text.Trim())?.RefValue?.ToString() ?? throw new FormatException($"{field.Title}: {text}");
                default:
                    return text;
            }
        }

        private static bool TryParseNumber(string text, out double value) =>
            double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        private FeatureGeom GetGeometry(DataRow row, Dictionary<string, string> geomFields)
        {
            if (geomFields == null || geomFields.Count == 0)
                return null;
            string Cell(string key) => geomFields.TryGetValue(key, out var column) ? row[column]?.ToString() : null;

            var geoJson = Cell(_ls.Loc("Geometry"));
            if (!string.IsNullOrWhiteSpace(geoJson))
                return JsonConvert.DeserializeObject<FeatureGeom>(geoJson);

            var lat = Cell(_ls.Loc("Latitude"));
            var lon = Cell(_ls.Loc("Longitude"));
            var combined = Cell("CombinedLatLon");
            if (!string.IsNullOrWhiteSpace(combined))
            {
                var parts = combined.Split(new[] { ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2)
                    parts = combined.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length == 2)
                    (lat, lon) = (parts[0].Trim(',', ' '), parts[1].Trim(',', ' '));
            }
            if (string.IsNullOrWhiteSpace(lat) || string.IsNullOrWhiteSpace(lon))
                return null;
            if (!TryParseNumber(lat, out var y) || !TryParseNumber(lon, out var x))
                throw new FormatException($"{_ls["Latitude"]}/{_ls["Longitude"]}: {lat} {lon}");
            return new PointFeatureGeom { Type = "Point", Coordinates = new[] { x, y } };
        }
    }
}
