/*
 * Builds the Mapsui layers the map shows: in-memory and writable vector layers for task points,
 * map-task points, photo points and video tracks, plus BruTile-backed tile layers for the base map
 * and for WMS layers. Map-task points get a theme style that picks a symbol for each feature from
 * its selection flag and stage, and the stage symbols are cached in a dictionary shared across
 * calls. The WMS tile source takes its URL and token from the current user when the layer is
 * created, so a user must be available by then.
 */
using ActiveMapLayersRestAPI.Models.Result;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Providers.Abstract;

using BruTile;
using BruTile.Cache;
using BruTile.Predefined;
using BruTile.Web;
using BruTile.Wmsc;

using DesktopCoreLib.Extensions;
using DesktopCoreLib.Services.AppDictionariesService;

using Mapsui;
using Mapsui.Layers;
using Mapsui.Styles;
using Mapsui.Tiling.Fetcher;
using Mapsui.Tiling.Layers;
using Mapsui.Tiling.Rendering;
using Mapsui.UI.Avalonia;

using System;
using System.Collections.Generic;
using System.Linq;

namespace IxleZo.Services.MapServices
{
    internal class LayersCreatorService : ILayersCreatorService
    {
        private readonly IAppDictionariesService _appDictionariesService;
        private readonly IMapSurferUserProvider _mapSurferUserProvider;
        private readonly IPersistentCache<byte[]> _defaultCache;
        /// <summary>
        /// Symbol styles keyed by stage id, filled lazily by StyleByStages; once an id is stored,
        /// later colour changes from the dictionary service are not reflected for it.
        /// </summary>
        private readonly Dictionary<int, IStyle> _stagePointStyles;
        /// <summary>
        /// One shared instance, returned for every selected feature whatever its stage.
        /// </summary>
        private readonly SymbolStyle _selectedPointStyle = new SymbolStyle
            {
                SymbolScale = 0.5,
                Fill = new Mapsui.Styles.Brush(Color.Red),
                Outline = new Pen() { Color = Color.Gray, Width = 2 }
            };

        public LayersCreatorService(IAppDictionariesService appDictionariesService, IMapSurferUserProvider mapSurferUserProvider)
        {
            _appDictionariesService = appDictionariesService;
            _mapSurferUserProvider = mapSurferUserProvider;

            _stagePointStyles = new Dictionary<int, IStyle>();
            _appDictionariesService.GetStages();
        }
        /// <summary>
        /// Both the task point layer and the map-tasks layer use this name, so a map holding both
        /// has two layers called "Points".
        /// </summary>
        public string TaskPointLayerName => "Points";
        public string TaskPhotoPointsLayerName => "PhotoPoints";
        public string TaskVideoTrackLayerName => "VideoTracks";
        /// <summary>
        /// Task, map-task and photo layers are the ones the map wrappers ask for feature info when
        /// the map is clicked.
        /// </summary>
        public ILayer CreateTaskPointLayer() => new MemoryLayer
        {
            Name = TaskPointLayerName,
            Style = CreateTaskLayerStyle()
        };

        /// <summary>
        /// Unlike CreateTaskPointLayer, this is a WritableLayer styled per feature by stage rather
        /// than with one fixed symbol.
        /// </summary>
        public WritableLayer CreateMapTasksPointLayer() => new WritableLayer
        {
            Name = TaskPointLayerName,
            Style = CreateMapTasksLayerStyle()
        };

        /// <summary>
        /// A null style means no layer-wide style is set here.
        /// </summary>
        public ILayer CreateTaskPhotoPointsLayer() => new WritableLayer()
        {
            Name = TaskPhotoPointsLayerName,
            Style = null,
        };

        public ILayer CreateVideoTrackLayer() => new WritableLayer()
        {
            Name = TaskVideoTrackLayerName,
            Style = GetVectorStyle(),
        };
        public ILayer CreateBaseMapTmsLayer(Baselayer baselayer) => new TileLayer(CreateBaseMapTileSource(baselayer))
        {
            Name = "basemap"
        };

        /// <summary>
        /// The filter is baked into the tile source URL, so applying a different filter means
        /// creating a new layer.
        /// </summary>
        public ILayer CreateLayerMapSurferWMS(string cqlFilter, ActiveMapLayersRestAPI.Models.Rest.Layer layer) => new TileLayer(CreateTileSource(cqlFilter, layer))
        {
            Name = layer.NameDb
        };

        /// <summary>
        /// The theme style calls StyleByStages for each feature when it is drawn.
        /// </summary>
        private IStyle CreateMapTasksLayerStyle() => new Mapsui.Styles.Thematics.ThemeStyle(StyleByStages);

        private IStyle StyleByStages(IFeature feature)
        {
            // Only a bool true counts as selected; a missing or non-bool value falls through to
            // the stage lookup.
            if (feature["selected"] is bool selected && selected)
                return _selectedPointStyle;

            // Convert.ToInt32 turns a missing (null) stage into 0, so such features share id 0's
            // style; a non-numeric string throws.
            var stageId = Convert.ToInt32(feature["stage"]);
            if (_stagePointStyles.TryGetValue(stageId, out var style))
                return style;

            // Reached only on a cache miss; alpha is forced to 255 so the stage colour is drawn
            // opaque.
            var stage = _appDictionariesService.GetStages().FirstOrDefault(w => w.Id == stageId);
            if (stage != null)
            {
                var color = stage.Color;
                var stageStyle = new SymbolStyle
                {
                    SymbolScale = 0.4,
                    Fill = new Mapsui.Styles.Brush(new Color(color.R, color.G, color.B, 255)),
                    Outline = new Pen() { Color = Color.Gray, Width = 2 }
                };
                _stagePointStyles.Add(stageId, stageStyle);
                return stageStyle;
            }
            // An id with no matching stage gets a white fill and is cached too, so the service is
            // not searched again for it.
            var noStageStyle = new SymbolStyle
            {
                SymbolScale = 0.4,
                Fill = new Mapsui.Styles.Brush(new Color(255, 255, 255, 255)),
                Outline = new Pen() { Color = Color.Gray, Width = 2 }
            };
            _stagePointStyles.Add(stageId, noStageStyle);
            return noStageStyle;
        }

        private IStyle CreateTaskLayerStyle() => new SymbolStyle
        {
            SymbolScale = 0.3,
            Fill = new Mapsui.Styles.Brush(new Color(213, 50, 30, 255)),
            Outline = new Pen() { Color = Color.Gray, Width = 1 }
        };

        private VectorStyle GetVectorStyle() => new VectorStyle()
        {
            Fill = new Mapsui.Styles.Brush(new Color(126, 214, 214, 180)),
            Line = new Pen(new Color(50, 127, 190, 240), 2),
            Outline = new Pen(new Color(255, 255, 255, 240), 2)
        };

        private IStyle CreateTaskPointsLayerStyle() => new SymbolStyle
        {
            Fill = new Mapsui.Styles.Brush(new Color(30, 250, 30, 255)),
            Outline = new Pen() { Color = Color.Gray, Width = 1 }
        };

        /// <summary>
        /// The cache name joins the id and the URL host with dots replaced, e.g. id 3 and host
        /// a.b.c give "3_a_b_c"; a relative or malformed Url makes new Uri throw.
        /// </summary>
        private HttpTileSource CreateBaseMapTileSource(Baselayer baselayer)
            => new(new GlobalSphericalMercator(),
                   baselayer.Url,
                   persistentCache: _defaultCache,
                   name: $"{baselayer.Id}_{new Uri(baselayer.Url).Host.Replace(".", "_")}");


        private ITileSource CreateTileSource(string cqlFilter, ActiveMapLayersRestAPI.Models.Rest.Layer layer)
        {
            // The user is read each time a layer is created, so the token in the URL is the one
            // current at that moment; a null token becomes an empty value.
            var authInfo = _mapSurferUserProvider.GetCurrentUser();
            var token = authInfo.Token;
            // The token is URL encoded before being appended; the filter comes URL encoded from
            // its caller. An empty or whitespace
            // filter leaves cql_filter out entirely.
            var url = authInfo.Url + "service/wms?token=" + Uri.EscapeDataString(token ?? "") + (string.IsNullOrWhiteSpace(cqlFilter) ? "" : "&cql_filter=" + cqlFilter);

            var globalSphericalMercator = new GlobalSphericalMercator
            {
                Format = "image/png", 
                Srs = "EPSG:3857"
            };
            globalSphericalMercator.Validate();

            // transparent=true asks the WMS server for see-through PNG tiles so they can overlay
            // the base map.
            var parameters = new Dictionary<string, string> { { "transparent", "true" } };

            // Each request carries exactly one WMS layer and one style, both taken from the
            // layer's LayerInfo.Info; the tile source is named after NameDb like its layer.
            var source = new HttpTileSource(globalSphericalMercator,
                new WmscRequest(new Uri(url), 
                                globalSphericalMercator,
                                new List<string> { layer.LayerInfo.Info.TypeName }.ToList(),
                                new List<string> { layer.LayerInfo.Info.Style }.ToList(),
                                parameters), 
                name: layer.NameDb, persistentCache: _defaultCache);

            return source;
        }
    }
}
