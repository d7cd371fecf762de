// Stand-in for the two servers' client libraries: the layer groups and the service-object settings
// of a new layer, which the map-layer client (ActiveMapLayersRestAPI stand-in) sends and returns. They
// live in the namespace the client's layer-creation code imports.
namespace CerebellumRestLib.Models.JSON.Models
{
    public class LayerGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>Whether a new layer's objects can be task service objects, and how they are titled.</summary>
    public class ServiceObjects
    {
        public bool Turned { get; init; }
        public string[] TitleFields { get; set; }
        public string TitleFormat { get; set; }
    }
}
