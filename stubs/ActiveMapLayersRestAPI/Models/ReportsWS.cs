// Stand-in for ActiveMapLayersRestAPI: the messages of the reports web socket, and the GeoJSON
// geometry reader of the layer models.
using System;
using System.Collections.Generic;
using ActiveMapLayersRestAPI.Models.Rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ActiveMapLayersRestAPI.Models.ReportsWS
{
    public class ReportItem
    {
        public string TaskId { get; set; }
        public int ReportId { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public string Format { get; set; }

        /// <summary>0 failed, 1 ready, 2 in work, 3 cancelled, 4 in queue.</summary>
        public int Status { get; set; }
    }

    public class ReportDeleteInfo
    {
        public string TaskId { get; set; }
        public string Text { get; set; }
    }

    public class Command
    {
        public string Name { get; set; }
    }

    public class Command<T> : Command
    {
        public T Data { get; init; }
    }

    public class AnswerConnectedToReports : Command<IEnumerable<ReportItem>>
    {
    }

    public class AnswerReportInQueue : Command<ReportItem>
    {
    }

    public class AnswerReportInWork : Command<ReportItem>
    {
    }

    public class AnswerReportReady : Command<ReportItem>
    {
    }

    public class AnswerReportCanceled : Command<ReportItem>
    {
    }

    public class AnswerReportDeleted : Command<ReportDeleteInfo>
    {
    }

    public class ReportsAnswerEventArgs : EventArgs
    {
        public ReportsAnswerEventArgs(Command answer) => ReportAnswerData = answer;
        public Command ReportAnswerData { get; }
    }

    public class ParametrValues
    {
        public object Id { get; set; }
        public string Name { get; set; }
    }

    public class ParametrValue
    {
        public string Name { get; init; }
        public string Type { get; init; }
        public object Value { get; init; }
    }

    public class ReportParametrs
    {
        public int ReportId { get; init; }
        public string FileType { get; init; }
        public List<ParametrValue> Params { get; init; } = new();
    }

    public class ReporTaskId
    {
        public string TaskId { get; init; }
    }
}

namespace ActiveMapLayersRestAPI.Models.Rest
{
    /// <summary>Reads a GeoJSON geometry into the FeatureGeom class that its "type" names.</summary>
    public class FeatureGeomConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => typeof(FeatureGeom).IsAssignableFrom(objectType);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            var json = JObject.Load(reader);
            var type = objectType != typeof(FeatureGeom) ? objectType : ((string)json["type"] ?? (string)json["Type"]) switch
            {
                "Point" => typeof(PointFeatureGeom),
                "MultiPoint" => typeof(MultiPointFeatureGeom),
                "LineString" => typeof(LineFeatureGeom),
                "MultiLineString" => typeof(MultiLineFeatureGeom),
                "Polygon" => typeof(PolygonFeatureGeom),
                "MultiPolygon" => typeof(MultiPolygonFeatureGeom),
                _ => typeof(FeatureGeom),
            };
            var geom = (FeatureGeom)Activator.CreateInstance(type);
            serializer.Populate(json.CreateReader(), geom);
            return geom;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}
