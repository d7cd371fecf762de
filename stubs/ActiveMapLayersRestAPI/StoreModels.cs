// Stand-in for the map-layer server: the shapes in which the local store keeps layer objects,
// their files and dictionaries, and the sections that hold them.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ActiveMapLayersRestAPI.StandIn
{
    public static class LayerSections
    {
        public const string Layers = "layers";
        public const string LayerGroups = "layerGroups";
        public const string Features = "features";
        public const string LayerFiles = "layerFiles";
        public const string LayerDictionaries = "layerDictionaries";
        public const string Baselayers = "baselayers";
        public const string Reports = "reports";
        public const string SavedReports = "savedReports";
        public const string MapSettings = "mapSurferSettings";
        public const string MapUserRoles = "mapUserRoles";
        public const string Addresses = "addresses";
    }

    public class StoredFeature
    {
        public int LayerId { get; set; }
        public int Id { get; set; }
        public Dictionary<string, object> Attributes { get; set; } = new();

        /// <summary>GeoJSON geometry (lon/lat), or null.</summary>
        public JObject Geometry { get; set; }
    }

    public class StoredLayerFile
    {
        public int Id { get; set; }
        public string Uuid { get; set; }
        public int LayerId { get; set; }

        /// <summary>0 while uploaded but not yet attached to an object.</summary>
        public int ObjectId { get; set; }

        /// <summary>"file", "photo" or "page".</summary>
        public string Kind { get; set; }
        public string Name { get; set; }
        public string StoredName { get; set; }
        public string Url { get; set; }
        public string Description { get; set; }
        public double? Width { get; set; }
        public double? Height { get; set; }
    }

    public class StoredDictionary
    {
        public int LayerId { get; set; }
        public string Name { get; set; }
        public List<Models.Rest.LayerDictionaryValue> Values { get; set; } = new();
    }

    public class StoredAddress
    {
        public string Address { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
    }
}
