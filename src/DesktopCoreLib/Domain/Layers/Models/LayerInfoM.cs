/*
 * Pairs a REST Layer with the name of the group it is shown under. Title reads through to the
 * layer and is null when no layer was given.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using DesktopCoreLib.Helpers;

namespace DesktopCoreLib.Domain.Layers.Models
{
    public class LayerInfoM : VMBase
    {
        private readonly Layer _layer;
        private readonly string _groupName;

        public LayerInfoM(string groupName, Layer layer)
        {
            _groupName = groupName;
            _layer = layer;
        }

        public Layer Layer => _layer;

        public string Title => _layer?.Title;

        public string GroupName => _groupName;
    }
}
