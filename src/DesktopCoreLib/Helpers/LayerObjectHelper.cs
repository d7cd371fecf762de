/*
 * Reads values from a layer object's attribute dictionary, guided by the layer's field metadata.
 * GetLayerObjectText turns JSON-encoded reference and list fields into display names.
 * GetLayerObjectRefValue returns the stored reference value instead. GetLayerObjectId reads one
 * key as an int, and GetSelectedObject copies a LayerObject's features into a new dictionary. In
 * the two value readers a missing key yields an empty string and a present null stays null.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Models.Rest.Result;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace DesktopCoreLib.Helpers
{
    public class LayerObjectHelper
    {
        public static object GetLayerObjectText(Dictionary<string, object> values, string fieldName, Layer layer)
        {
            // Fields are matched on NameDb exactly. When no field matches, the raw dictionary
            // value is returned without conversion.
            var metafield = layer.Fields.FirstOrDefault(w => w.NameDb == fieldName);

            if (metafield != null)
            {
                object outValue;

                // A missing key gives "" while a stored null gives null, so callers can tell the
                // two apart.
                if (!values.TryGetValue(metafield.NameDb, out outValue))
                {
                    return "";
                }

                if (outValue == null)
                {
                    return null;
                }

                if (metafield.FieldType == LayerFieldType.LIST ||
                    metafield.FieldType == LayerFieldType.REFERENCE ||
                    metafield.FieldType == LayerFieldType.REFERENCE_READ ||
                    metafield.FieldType == LayerFieldType.REFERENCE_LINK ||
                    metafield.FieldType == LayerFieldType.REFERENCE_LINK_REV ||
                    metafield.FieldType == LayerFieldType.REFERENCE_LIST ||
                    metafield.FieldType == LayerFieldType.REFERENCE_LIST_ICON)
                {
                    // Single-reference and list values hold one JSON object, and only its display
                    // name is returned.
                    return JsonConvert.DeserializeObject<LayerDictionaryValue>(outValue.ToString()).RefValueName;
                }

                if (metafield.FieldType == LayerFieldType.REFERENCES ||
                    metafield.FieldType == LayerFieldType.REFERENCE_S_ICON ||
                    metafield.FieldType == LayerFieldType.REFERENCE_S_READ ||
                    metafield.FieldType == LayerFieldType.REFERENCE_S_LINK ||
                    metafield.FieldType == LayerFieldType.REFERENCE_S_LINK_REV ||
                    metafield.FieldType == LayerFieldType.REFERENCE_S_LIST ||
                    metafield.FieldType == LayerFieldType.REFERENCE_S_LIST_ICON)
                {
                    // Multi-reference values hold a JSON array. Names are joined with ", ", so
                    // entries named A and B give "A, B", and an empty array gives null.
                    var obj = JsonConvert.DeserializeObject<IEnumerable<LayerDictionaryValue>>(outValue.ToString());
                    if (obj == null || !obj.Any())
                    {
                        return null;
                    }
                    return string.Join(", ", obj.Select(w => w.RefValueName));
                }

                // Any other field type is returned exactly as stored.
                return outValue;
            }

            object value;

            if (!values.TryGetValue(fieldName, out value))
            {
                return "";
            }

            return value;
        }

        public static object GetLayerObjectRefValue(Dictionary<string, object> values, string fieldName, Layer layer)
        {
            var metafield = layer.Fields.FirstOrDefault(w => w.NameDb == fieldName);

            if (metafield != null)
            {
                object outValue;

                if (!values.TryGetValue(metafield.NameDb, out outValue))
                {
                    return "";
                }

                if (outValue == null)
                {
                    return null;
                }

                if (metafield.FieldType == LayerFieldType.LIST ||
                    metafield.FieldType == LayerFieldType.REFERENCE ||
                    metafield.FieldType == LayerFieldType.REFERENCE_READ ||
                    metafield.FieldType == LayerFieldType.REFERENCE_LINK ||
                    metafield.FieldType == LayerFieldType.REFERENCE_LINK_REV ||
                    metafield.FieldType == LayerFieldType.REFERENCE_LIST ||
                    metafield.FieldType == LayerFieldType.REFERENCE_LIST_ICON)
                {
                    // Same single-reference types as in GetLayerObjectText, but the stored
                    // RefValue is returned. Multi-reference fields are not parsed here and come
                    // back raw.
                    return JsonConvert.DeserializeObject<LayerDictionaryValue>(outValue.ToString()).RefValue;
                }

                return outValue;
            }

            object value;
            if (!values.TryGetValue(fieldName, out value))
            {
                return "";
            }

            return value;
        }

        public static int GetLayerObjectId(Dictionary<string, object> features, string pkFiled)
        {
            object value;

            if (features.TryGetValue(pkFiled, out value))
            {
                // A null value converts to 0, the same as a missing key. A non-numeric string
                // throws.
                return System.Convert.ToInt32(value);
            }

            return 0;
        }

        public static Dictionary<string, object> GetSelectedObject(LayerObject obj)
        {
            if (obj == null)
            {
                return null;
            }

            // A new dictionary is filled, so adding or removing keys later does not affect
            // obj.Features. Add throws on a repeated key.
            Dictionary<string, object> result = new Dictionary<string, object>();

            foreach (var entity in obj.Features)
            {
                result.Add(entity.Key, entity.Value);
            }

            return result;
        }
    }
}
