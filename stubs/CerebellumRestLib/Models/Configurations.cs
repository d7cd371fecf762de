// Stand-in for CerebellumRestLib (task server client): the server's configuration for desktop clients.
using System.Collections.Generic;

namespace CerebellumRestLib.Models.JSON.Entities.Configurations
{
    public class Configuration
    {
        public DesktopTasks DesktopTasks { get; set; }
        public PermissionsAndVisibility PermissionsAndVisibility { get; set; }
        public MobileAppConfig MobileAppConfig { get; set; }
    }

    public class MobileAppConfig
    {
        public PhotoComparison PhotoComparison { get; set; }
    }

    public class PhotoComparison
    {
        public double? AllowablePercentage { get; set; }
    }

    public class PermissionsAndVisibility
    {
        public OnOption AllowAssignTasksToClientOrganizations { get; set; }
    }

    public class OnOption
    {
        public bool On { get; set; }
    }

    public class DesktopTasks
    {
        public DefaultValues DefaultValues { get; init; }
        public DefaultVisibleLayers DefaultVisibleLayers { get; init; }
        public DefaultRastrLayer DefaultRastrLayer { get; init; }
        public int PhotoDistance { get; init; }
        public bool UseCustomWorkTypesSort { get; init; }
        public string UseDefaultSearch { get; init; }
        public bool AutoApplyFilter { get; init; }
        public DesktopClient IxleZo { get; init; }
    }

    public class DesktopClient
    {
        public Plugin[] Plugins { get; set; } = System.Array.Empty<Plugin>();
    }

    public class Plugin
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public bool? EnabledPlugin { get; set; }
    }

    public class DefaultValues
    {
        public int? CreaterOrgId { get; init; }
        public int? PriorityId { get; init; }
        public int? WorkTypeId { get; init; }
        public string Title { get; init; }
        public string Text { get; init; }
    }

    public class DefaultVisibleLayers
    {
        public List<int> Layers { get; set; } = new();
    }

    public class DefaultRastrLayer
    {
        public string TmsUrl { get; init; }
        public string ProjExternalLayer { get; init; }
        public string MapCacheFolder { get; init; }
    }

    public class JavaOptionsConfiguration
    {
        public Dictionary<string, string> Options { get; set; } = new();
    }

    public class LayerRef
    {
        public int Id { get; set; }
    }

    public class FieldsMapping
    {
        public string Type { get; set; }
        public string Format { get; set; }
        public string[] Fields { get; set; } = System.Array.Empty<string>();
        public int? CustomFieldId { get; set; }
    }

    public class ServiceObjects
    {
        public LayerRef Layer { get; set; }
        public bool Turned { get; init; }
        public string GeoJsonField { get; set; }
        public List<FieldsMapping> FieldsMapping { get; set; } = new();
    }
}
