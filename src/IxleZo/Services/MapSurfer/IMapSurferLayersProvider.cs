/*
 * Contract for a set of map layers that Load fills asynchronously and Clear empties. Getters
 * return all layers, grouped layers, visible layers and base layers, and LayerChecked notifies
 * listeners.
 */
using IxleZo.Services.MapSurfer.Models;
using LayerGroup = IxleZo.Services.MapSurfer.Models.LayerGroup;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Models.Result;

namespace IxleZo.Services.MapSurfer
{
    interface IMapSurferLayersProvider
    {
        IEnumerable<Layer> GetLayers();
        Task Load();
        void Clear();
        IEnumerable<LayerGroup> GetGrouppedLayers();
        IEnumerable<RestLayer> GetVisibleLayers();
        IEnumerable<Baselayer> GetBaselayers();
        event EventHandler<LayerCheckedEventArgs> LayerChecked;
    }
}
