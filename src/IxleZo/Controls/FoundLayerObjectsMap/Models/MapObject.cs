/*
 * Turns one found feature's attribute dictionary into display rows: a MapObject keeps the title,
 * its layer's id and the feature's key value, and lists only the fields the layer marks as
 * viewable, each formatted by its field type. Reference-style fields hold JSON that becomes
 * "[code] name" text. Date and date-time fields hold millisecond numbers that become local date
 * text. All formatting happens once, in the constructor.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using IxleZo.ViewModels;
using System.Collections.Generic;
using System.Linq;

namespace IxleZo.Controls.FoundLayerObjectsMap.Models;

internal class MapObject : ViewModelBase
{
    private readonly Layer _layer;

    /// <summary>
    /// Поля объекта
    /// </summary>
    public List<MapObjectField> Fields { get; private set; }

    /// <summary>
    /// Заголовок поля
    /// </summary>
    public string Title { get; private set; }

    /// <summary>
    /// ИД объекта в слое
    /// </summary>
    public int? Gid { get; private set; }

    /// <summary>
    /// Id слоя
    /// </summary>
    public int LayerID { get; private set; }

    public MapObject(string title, Dictionary<string, object> fields, Layer layer)
    {
        Title = title;
        _layer = layer;
        Fields = GetFeatures(fields, layer.Fields);
        Gid = DesktopCoreLib.Helpers.LayerObjectHelper.GetLayerObjectId(fields, _layer.PkField);
        LayerID = layer.Id;
    }

    private List<MapObjectField> GetFeatures(Dictionary<string, object> values, IEnumerable<LayerField> fields)
    {
        var featureList = new List<MapObjectField>();
        // Rows follow the layer's field order, not the dictionary's, and fields with View off are
        // left out.
        var availableFields = fields.Where(w => w.View);

        foreach (var field in availableFields)
        {
            // A viewable field missing from the values dictionary gets no row at all, rather than
            // an empty one.
            if (values.TryGetValue(field.NameDb, out var value))
            {
                // A null attribute value is passed on as empty text.
                featureList.Add(new MapObjectField(field.Title, GetValue(field, value?.ToString() ?? string.Empty)));
            }
        }

        return featureList;
    }

    private string GetValue(LayerField feature, string fieldValue)
    {
        string result = string.Empty;

        switch (feature.FieldType)
        {
            case LayerFieldType.dictionary:
            case LayerFieldType.extendeddictionary:
            case LayerFieldType.parenttable:
            case LayerFieldType.tas:
            case LayerFieldType.objectslist:
            case LayerFieldType.tasmultiple:
                // Blank text stays empty; otherwise the text must be JSON for
                // LayerDictionaryValue, or the parser throws to the caller. For example, RefValue
                // 12 with RefValueName "Road" gives "[12] Road", and the JSON literal null leaves
                // the result empty.
                if (!string.IsNullOrWhiteSpace(fieldValue))
                {
                    var fieldDictionaryValue = Newtonsoft.Json.JsonConvert.DeserializeObject<LayerDictionaryValue>(fieldValue);

                    if (fieldDictionaryValue is not null)
                    {
                        result = $"[{fieldDictionaryValue.RefValue}] {fieldDictionaryValue.RefValueName}";
                    }
                }

                break;
            case LayerFieldType.date:
                // The text must be a whole number of milliseconds; anything else leaves the result
                // empty instead of throwing.
                if (!long.TryParse(fieldValue, out var d))
                {
                    break;
                }

                result = ActiveMapLayersRestAPI.Helpers.TimeExtensions.ToLocalTimeFromMS(d).ToString("dd.MM.yyyy");

                break;
            case LayerFieldType.datetime:
                {
                    // The braces give dt its own scope inside this case; non-numeric text again
                    // yields an empty string.
                    if (!long.TryParse(fieldValue, out var dt))
                    {
                        break;
                    }

                    result = ActiveMapLayersRestAPI.Helpers.TimeExtensions.ToLocalTimeFromMS(dt).ToString("dd.MM.yyyy HH:mm");

                    break;
                }

            default:
                // Every other field type is shown exactly as the raw text.
                result = fieldValue;

                break;
        }

        return result;
    }
}
