// Stand-in for ActiveMapLayersRestAPI (the map-layer server client, not served by any registry):
// layers, fields, features and their files, with the members the IxleZo client uses. They are also
// what the local store keeps for the map-layer server.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ActiveMapLayersRestAPI.Models.Rest
{
    /// <summary>Kind of a layer object file. Holds the spellings the client uses.</summary>
    public enum FileType
    {
        Unknow = 0,
        Unknown = 1,
        Image = 2,
        Video = 3,
        Sound = 4,
        Record = 5,
        Other = 6,
        IMAGE = 7,
        VIDEO = 8,
        AUDIO = 9,
        FILE = 10,
        page = 11,
        AUDIO_VIDEO = 12,
        COORD_XML = 13,
        HTML = 14,
        OTHER = 15,
        QGSFILE = 16,
        SHAPEFILE = 17,
        URL = 18,
        audio = 19,
        file = 20,
        photo = 21,
        video = 22,
    }

    /// <summary>Kind of a layer field, with the names the client's call sites use.</summary>
    public enum LayerFieldType
    {
        String,
        Text,
        Int,
        Integer,
        BigInteger,
        Double,
        Real,
        Number,
        Bool,
        Boolean,
        Date,
        DateTime,
        Serial,
        File,
        LIST,
        REFERENCE,
        REFERENCE_READ,
        REFERENCE_LINK,
        REFERENCE_LINK_REV,
        REFERENCE_LIST,
        REFERENCE_LIST_ICON,
        REFERENCES,
        REFERENCE_S_ICON,
        REFERENCE_S_READ,
        REFERENCE_S_LINK,
        REFERENCE_S_LINK_REV,
        REFERENCE_S_LIST,
        REFERENCE_S_LIST_ICON,
        Attachment,
        AttachmentMulti,
        Classifier,
        FieldTripSubject,
        FieldTripSubjectMulti,
        ImmovableObject,
        IntRefBook,
        Item,
        ListReferenceCheckBox,
        ListReferenceLink,
        ListReferenceListBox,
        ListReferencePanel,
        ListReferenceScalList,
        ListReferenceTree,
        MultiPickList,
        MultiTag,
        MultiTreeView,
        MultipleListReferenceCheckBox,
        MultipleListReferenceLink,
        MultipleListReferenceListBox,
        MultipleListReferenceScalList,
        MultipleListReferenceTree,
        MultipleReference,
        Organization,
        OrganizationMulti,
        OuterMultiPickList,
        OuterPickList,
        OuterTreeView,
        Partner,
        PartnerMulti,
        PickList,
        Plast,
        Privacy,
        RefBook,
        RefBookLayer,
        RefBookMany,
        Reference,
        SuggestionTextbox,
        Tag,
        TechnicalState,
        TextRefBook,
        TreeView,
        Unit,
        User,
        UserMulti,
        WellPlatform,
        date,
        datetime,
        dictionary,
        extendeddictionary,
        objectslist,
        parenttable,
        tas,
        tasmultiple,
    }

    public enum SystemCode
    {
        // The client's parts name one kind under several spellings: a map layer, a data table, a dictionary.
        GIS,
        MapCache,
        LAYER = GIS,
        Layer = GIS,
        LAYERS = GIS,
        Table,
        TABLES = Table,
        DataTable = Table,
        DICTIONARIES,
        geoDataDictionary = DICTIONARIES,
    }

    /// <summary>A role as the map-layer server names it; Id is the task server's role number.</summary>
    public class UserRole
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }

    public class LayerAccess
    {
        public bool Read { get; set; }
        public bool Write { get; set; }
        public bool Edit { get; set; }
        public bool ServiceObjects { get; set; }
    }

    public class LayerGroupInfo
    {
        public int? GroupId { get; set; }
    }

    public class LayerInfoDetails
    {
        public string TypeName { get; set; }
        public string Style { get; set; }
        public int? TileSize { get; set; }
    }

    public class LayerInfo
    {
        public string GeometryType { get; set; }
        public LayerInfoDetails Info { get; set; } = new();
    }

    public class TitleFields
    {
        public string[] Fields { get; init; } = Array.Empty<string>();
        public string Format { get; init; }
    }

    public class RefInfo
    {
        public int? TableId { get; set; }
        public int? FieldId { get; set; }
        public int? FieldName { get; set; }
    }

    public class LayerField
    {
        public int Id { get; set; }
        public string NameDb { get; init; }
        public string Title { get; init; }
        public LayerFieldType? FieldType { get; init; }
        public bool View { get; set; } = true;
        public bool ForUpsert { get; set; } = true;
        public RefInfo RefInfo { get; set; }
    }

    public class Layer
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string NameDb { get; set; }
        public bool IsLayer { get; set; }
        public bool EisTable { get; set; }
        public string PkField { get; set; } = "id";
        public SystemCode SystemCode { get; set; }
        public LayerAccess Access { get; set; } = new();
        public LayerGroupInfo GroupInfo { get; set; } = new();
        public LayerInfo LayerInfo { get; set; } = new();
        public List<LayerField> Fields { get; set; } = new();
        public TitleFields TitleFields { get; set; } = new();
        public TitleFields SubTitleFields { get; set; } = new();
    }

    public class Attribute
    {
        public string Name { get; init; }
        public string Title { get; init; }
        public string Type { get; init; }
        public int Order { get; init; }
        public bool View { get; init; }
        public bool ForUpsert { get; init; }
    }

    public class AttributeValue
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class DefaultAccess
    {
        public bool AllRoles { get; init; }
        public bool Read { get; init; }
        public bool ServiceObjects { get; init; }
    }

    public class Styles
    {
        public bool IsBase { get; init; }
        public bool IsSymple { get; init; }
        public string Style { get; init; }
    }

    public class LayerInfoEdit
    {
        public string GeometryType { get; init; }
        public bool IsEditable { get; init; }
        public bool IsStyleEditable { get; init; }
        public Styles Styles { get; init; }
    }

    public class LayerEdit
    {
        public string Name { get; init; }
        public string Title { get; init; }
        public int? ClusterId { get; init; }
        public string SystemCode { get; init; }
        public int? GroupId { get; set; }
        public Attribute[] Attributes { get; set; } = Array.Empty<Attribute>();
        public DefaultAccess[] DefaultAccess { get; set; } = Array.Empty<DefaultAccess>();
        public LayerInfoEdit LayerInfoEdit { get; set; }
        public TitleFields TitleFields { get; set; }
        public CerebellumRestLib.Models.JSON.Models.ServiceObjects ServiceObjects { get; set; }
    }

    public class LayerDictionaryValue
    {
        public int? RefValue { get; set; }
        public string RefValueName { get; set; }
    }

    /// <summary>One layer object: its attribute values by field name (geometry as GeoJSON text).</summary>
    public class LayerObject
    {
        public Dictionary<string, object> Features { get; set; } = new();
    }

    public class LayerObjects
    {
        public int TableId { get; set; }
        public string GeomFieldName { get; set; } = "geom";
        public List<Dictionary<string, object>> Features { get; set; } = new();
    }

    public class LayerObjectFileType
    {
        public FileType Name { get; init; }
    }

    public class LayerObjectFile
    {
        public int Id { get; set; }
        public string FileName { get; init; }
        public string Url { get; init; }
        public LayerObjectFileType Type { get; init; }
        public double? Width { get; init; }
        public double? Height { get; init; }
        public bool AsUrl { get; init; }
    }

    public class Size
    {
        public double? Width { get; init; }
        public double? Height { get; init; }
    }

    public class FeatureFile
    {
        public string Uuid { get; init; }
        public string Name { get; init; }
    }

    public class FeaturePage
    {
        public int ObjectId { get; init; }
        public string Url { get; init; }
        public string Description { get; init; }
        public Size Size { get; init; }
    }

    [JsonConverter(typeof(FeatureGeomConverter))]
    public class FeatureGeom
    {
        public string Type { get; set; }
    }

    public class PointFeatureGeom : FeatureGeom
    {
        public double[] Coordinates { get; set; }
    }

    public class MultiPointFeatureGeom : FeatureGeom
    {
        public double[][] Coordinates { get; set; }
    }

    public class LineFeatureGeom : FeatureGeom
    {
        public double[][] Coordinates { get; set; }
    }

    public class MultiLineFeatureGeom : FeatureGeom
    {
        public double[][][] Coordinates { get; set; }
    }

    public class PolygonFeatureGeom : FeatureGeom
    {
        public double[][][] Coordinates { get; set; }
    }

    public class MultiPolygonFeatureGeom : FeatureGeom
    {
        public double[][][][] Coordinates { get; set; }
    }

    /// <summary>A layer object to be added or changed.</summary>
    public class Feature
    {
        public int? Id { get; set; }
        public List<AttributeValue> Attributes { get; set; } = new();
        public FeatureGeom Geometry { get; set; }
        public bool RemoveGeometry { get; set; }
        public List<FeatureFile> Files { get; set; } = new();
        public List<FeatureFile> Photos { get; set; } = new();
        public List<FeaturePage> Pages { get; set; } = new();
        public List<string> RemoveFiles { get; set; } = new();
        public List<string> RemovePhotos { get; set; } = new();
        public List<string> RemovePages { get; set; } = new();
    }

    public class EditFeatureResult
    {
        public bool Update { get; set; }
    }

    public class AddFeatureResult
    {
        public int Id { get; set; }
    }

    public class ListItemValue
    {
        public ListItemValue(object id, string name)
        {
            Id = id;
            Name = name;
        }

        public object Id { get; }
        public string Name { get; }
    }

    public class ReportPossibleValues
    {
        public IEnumerable<string> Values { get; set; } = new List<string>();
    }

    public class ReportParameter
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ParameterType { get; set; }
        public string Description { get; set; }
        public string Hint { get; set; }
        public bool Required { get; set; }
        public bool Period { get; set; }
        public bool Lib { get; set; }

        /// <summary>Layer whose objects are the values of a Lib parameter (kept by the stand-in store).</summary>
        public int? LibLayerId { get; set; }
        public object DefaultValue { get; set; }
        public ReportPossibleValues PossibleValues { get; set; } = new();
    }

    public class Report
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string PreferredFormat { get; set; }
        public int ReportType { get; set; }
        public IEnumerable<ReportParameter> Parameters { get; set; } = new List<ReportParameter>();
        public List<int> References { get; set; } = new();
    }

    /// <summary>The uuids of the uploaded files.</summary>
    public class UploadedFile
    {
        public List<string> Data { get; set; } = new();
    }
}

namespace ActiveMapLayersRestAPI.Models.Rest.Result
{
    using ActiveMapLayersRestAPI.Models.Rest;

    public class LayerItemsRequestParams
    {
        public int PageNumber { get; set; } = 1;
        public int Limit { get; init; } = 100;
        public string OrderBy { get; init; }
        public bool ASC { get; init; } = true;
        public string CqlFilter { get; init; }
    }

}

namespace ActiveMapLayersRestAPI.Models.Result
{
    public class BaselayerDevice
    {
        public bool Main { get; set; }
    }

    public class BaselayerDevices
    {
        public BaselayerDevice DesktopCrossPlatform { get; set; } = new();
    }

    public class Baselayer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public BaselayerDevices Devices { get; set; } = new();
    }

    public class BBox
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
    }

    public class BoundingBox
    {
        public BBox BBox { get; set; }
    }

    public class MapSurferSettings
    {
        public string Title { get; set; }
    }
}
