/*
 * The stored form of a geometry custom field: its kind, name, description and points in the
 * server's JSON shape ("type" holds POINT, LINE, MULTILINE or POLYGON, which
 * GeometryCustomFieldValueM.ConvertValue reads to pick the class), plus line length and polygon area.
 */
using System;
using DesktopCoreLib.Models.Enums;
using Newtonsoft.Json;

namespace IxleZo.Models.CustomFields
{
    public abstract class GeometryCustomField
    {
        [JsonIgnore]
        public VectorType Type { get; set; }

        [JsonProperty("type")]
        public string TypeName
        {
            get => Type switch { VectorType.POINT => "POINT", VectorType.LINE => "LINE", VectorType.POLYGON => "POLYGON", _ => "MULTILINE" };
            set => Type = Enum.Parse<VectorType>(value, true);
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("pointsCount")]
        public int PointsCount { get; set; }

        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    public class GeometryCustomFieldPoint : GeometryCustomField
    {
        [JsonProperty("points")]
        public double[][] Points { get; set; }
    }

    public class GeometryCustomFieldLine : GeometryCustomField
    {
        [JsonProperty("points")]
        public double[][] Points { get; set; }

        [JsonProperty("distance")]
        public double? Distance { get; set; }
    }

    public class GeometryCustomFieldMultiLine : GeometryCustomField
    {
        [JsonProperty("points")]
        public double[][][] Points { get; set; }

        [JsonProperty("distance")]
        public double? Distance { get; set; }
    }

    public class GeometryCustomFieldPolygon : GeometryCustomField
    {
        [JsonProperty("points")]
        public double[][][] Points { get; set; }

        [JsonProperty("area")]
        public double? Area { get; set; }
    }
}
