using System;
using Avalonia.Controls;
using Mapsui;
using Mapsui.Nts;
using Mapsui.UI.Avalonia;
using MapsuiLayerEdit;

namespace IxleZo.ExternalLayerObjectsMap
{
    /// <summary>
    /// A map with a geometry editor on it: reports each edited geometry through MapObjectUpdate.
    /// </summary>
    public class MapControlForEdit : UserControl
    {
        private LayerEditManager _editManager;

        public MapControl MapControl { get; private set; }

        public Map mapInternal => MapControl?.Map;

        public double MaxZoom { get; set; }

        public bool IsDebugEnabled { get; set; }

        public event EventHandler<GeometryFeature> MapObjectUpdate;

        public void Init()
        {
            MapControl = new MapControl();
            Content = MapControl;
            _editManager = new LayerEditManager(MapControl)
            {
                EditedGeom = geom => MapObjectUpdate?.Invoke(this, geom)
            };
        }
    }
}
