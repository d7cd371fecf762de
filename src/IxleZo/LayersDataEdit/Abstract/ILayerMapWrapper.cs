/*
 * Contract for the map wrapper that shows a whole layer. It reloads the layer with an optional CQL
 * filter, zooms to a bounding box, and selects objects by id and geometry JSON, moving to them by
 * default. It switches cursors for adding, filtering by rectangle or polygon, panning and no
 * action.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Models.Result;
using Mapsui.Nts;
using Mapsui.UI.Avalonia;
using MapsuiLayerEdit;
using System;
using System.Collections.Generic;

namespace IxleZo.LayersDataEdit.Abstract;

internal interface ILayerMapWrapper : IDisposable
{
    void ReloadLayer(string? cqlFilter); 
    void SetBbox(BoundingBox bbox); 
    void SelectObjectsInMap(Dictionary<int, string> objIdsWithGeomJson, bool moveToObj = true); 
    double[]? GetMapExtent();
    void SetAddGeomCursor();
    void SetFilterRectangleCursor();
    void SetFilterPolygonCursor();
    void SetMoveInMapCursor();
    void SetNoneInMapCursor();
    double? GetScale();
    /// <summary>
    /// CreatedGeom and MapClicked are settable delegate properties rather than events, so assigning
    /// one replaces the handler already set.
    /// </summary>
    Action<GeometryFeature>? CreatedGeom { get; set ; }
    Action<MapClickEventArgs>? MapClicked { get; set; }
    EMapActionMode Mode { get; }
    MapControl MapControl { get; }
    void Load(Layer layer);
}
