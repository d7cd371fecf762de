/*
 * Factory contract for the Mapsui layers of a task map. It builds a TMS base layer from a
 * Baselayer, a WMS layer filtered by a CQL string, and layers for task points, photo points and
 * video tracks.
 */
using ActiveMapLayersRestAPI.Models.Result;
using ActiveMapLayersRestAPI.Models.Rest;
using Mapsui.Layers;

namespace IxleZo.Services.MapServices
{
    internal interface ILayersCreatorService
    {
		ILayer CreateBaseMapTmsLayer(Baselayer baselayer);
		/// <summary>
		/// Only this layer is typed as WritableLayer, so callers can add features to it directly.
		/// </summary>
		WritableLayer CreateMapTasksPointLayer();
        ILayer CreateTaskPointLayer();
        ILayer CreateTaskPhotoPointsLayer();
        ILayer CreateVideoTrackLayer();
        ILayer CreateLayerMapSurferWMS(string cqlFilter, ActiveMapLayersRestAPI.Models.Rest.Layer layer);

        string TaskPointLayerName { get; }

    }
}
