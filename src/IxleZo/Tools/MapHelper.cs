/*
 * Converts geometry between the application's JSON feature models, NetTopologySuite geometries and
 * the Mapsui map control. GetFeatureGeom picks a concrete FeatureGeom type by searching the JSON
 * text for geometry type names, and GetGeometry turns that typed result into an NTS geometry
 * through coordinate extension methods. The other methods work on the control's layer collection,
 * matched by layer name, and on extents passed as four-element arrays of min X, min Y, max X, max
 * Y, which SetMapExtent treats as longitude and latitude.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using IxleZo.Extensions;
using IxleZo.LayersDataEdit.Models;
using IxleZo.Models.Settings;
using IxleZo.Models.TaskModels.Map;
using IxleZo.Services.MapServices;
using DesktopCoreLib.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NetTopologySuite;
using NetTopologySuite.Geometries;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxleZo.Tools
{
    internal static class MapHelper
    {
        public const string PHOTO_POINTS_LAYER_NAME = "PhotoPoints";
        public const string VIDEO_TRACK_LAYER_NAME = "VideoTracks";

        public static FeatureGeom GetFeatureGeom(string geom)
        {
            if (geom is null || string.IsNullOrEmpty(geom.ToString()))
                return null;

            // The type is chosen by substring search over the whole text, not by parsing a type
            // field, and Point is tested before Line and Polygon, so any text containing "Point"
            // anywhere goes down this branch.
            if (geom.Contains("Point"))
            {
                // The Multi test must come first inside each branch because "MultiPoint" also
                // contains "Point"; the same holds for the line and polygon pairs below.
                if (geom.Contains("MultiPoint"))
                    return JsonConvert.DeserializeObject<MultiPointFeatureGeom>(geom);
                
                return JsonConvert.DeserializeObject<PointFeatureGeom>(geom);
            }

            // "Line" matches both "LineString" and "MultiLineString".
            if (geom.Contains("Line"))
            {
                if (geom.Contains("MultiLine"))
                    return JsonConvert.DeserializeObject<MultiLineFeatureGeom>(geom);
                
                return JsonConvert.DeserializeObject<LineFeatureGeom>(geom);
            }

            if (geom.Contains("Polygon"))
            {
                if (geom.Contains("MultiPolygon"))
                    return JsonConvert.DeserializeObject<MultiPolygonFeatureGeom>(geom);
                
                return JsonConvert.DeserializeObject<PolygonFeatureGeom>(geom);
            }

            // Text with none of the three names yields null, as does null or empty input.
            return null;
        }

        /// <summary>
        /// Dispatches on the runtime type of the feature model and returns null for null or any
        /// unlisted type.
        /// </summary>
        public static NetTopologySuite.Geometries.Geometry GetGeometry(FeatureGeom geom) {
            switch (geom)
            {
                case MultiPointFeatureGeom mp:
                    {
                        return new NetTopologySuite.Geometries.MultiPoint(
                            mp.Coordinates.Select(w => w.GetCoordinate().GetPoint()).ToArray());
                    }
                case PointFeatureGeom p:
                    {
                        return p.Coordinates.GetCoordinate().GetPoint();
                    }
                case MultiLineFeatureGeom ml:
                    {
                        return new NetTopologySuite.Geometries.MultiLineString(
                            ml.Coordinates.Select(w => w.GetCoordinates().GetLine()).ToArray());
                    }
                case LineFeatureGeom l:
                    {
                        return l.Coordinates.Select(w => w.GetCoordinate()).ToArray().GetLine();
                    }
                case MultiPolygonFeatureGeom mpp:
                    {
                        // Only the first entry of the outer coordinate array is read, and each
                        // ring inside it becomes a separate polygon without holes.
                        return new NetTopologySuite.Geometries.MultiPolygon(
                            mpp.Coordinates.FirstOrDefault().Select(w => w.Select(c => c.GetCoordinate()).ToArray().GetLinearRing()).Select(w => w.GetPolygon()).ToArray());
                    }
                case PolygonFeatureGeom pp:
                    {
                        // Only the first ring, the outer shell, is converted, so the polygon comes
                        // out without inner rings.
                        return pp.Coordinates.FirstOrDefault().Select(w => w.GetCoordinate()).ToArray().GetLinearRing().GetPolygon();
                    }
                default:
                    {
                        return null;
                    }
            }
        }


        /// <summary>
        /// Returns the midpoint of an extent; for example [10, 20, 30, 60] gives x = 10 + (30 - 10)
        /// / 2 = 20 and y = 20 + (60 - 20) / 2 = 40. The array needs at least four entries.
        /// </summary>
        public static IxleZo.LayersDataEdit.Models.Point GetCentroind(this double[] mapExtent)
        {
            var x =  mapExtent[0]  +  (mapExtent[2] - mapExtent[0]) / 2;
            var y =  mapExtent[1]  +  (mapExtent[3] - mapExtent[1]) / 2;

            return new IxleZo.LayersDataEdit.Models.Point(x, y);
        }

        public static void SetMapExtent(Mapsui.UI.Avalonia.MapControl mapControl, double[] mapExtent)
        {
            // Both corners are projected from longitude and latitude into spherical Mercator
            // metres, the units the navigator works in.
            var p0 = Mapsui.Projections.SphericalMercator.FromLonLat(mapExtent[0], mapExtent[1]);
            var p1 = Mapsui.Projections.SphericalMercator.FromLonLat(mapExtent[2], mapExtent[3]);

            var minPoint = new Mapsui.MPoint(p0.Item1, p0.Item2);
            var maxPoint = new Mapsui.MPoint(p1.Item1, p1.Item2);

            var width = Math.Abs(maxPoint.X - minPoint.X);
            var height = Math.Abs(maxPoint.Y - minPoint.Y);

            // A zero-width or zero-height extent, such as a single point, leaves the view
            // unchanged instead of computing a zero resolution.
            if (width <= 0)
                return;

            if(height <= 0)
                return;

            // The fixed 650 x 1200 fallback is used only while the control has not been laid out
            // yet.
            var zoom = Mapsui.Utilities.ZoomHelper.CalculateResolutionForWorldSize(
                width,
                height,
                mapControl.Bounds.Width > 0 ? mapControl.Bounds.Width : 650,
                mapControl.Bounds.Height > 0 ? mapControl.Bounds.Height : 1200,
                Mapsui.MBoxFit.Fit);

            // Replaces the computed resolution with one taken from the navigator's own resolution
            // levels, so the map lands on a defined level.
            zoom = Mapsui.Utilities.ZoomHelper.GetResolutionToZoomIn(
                mapControl.Map.Navigator.Resolutions,
                zoom);

            // Only the centre of this rectangle is used; how much of it shows depends on the
            // resolution above.
            var viewport = new Mapsui.MRect(minPoint.X, minPoint.Y, maxPoint.X, maxPoint.Y);

            mapControl.Map.Navigator.CenterOnAndZoomTo(viewport.Centroid, zoom);
        }

        /// <summary>
        /// Layers are matched by the layer's NameDb; when checked, the first existing match is
        /// removed before a fresh WMS layer is added, so re-checking replaces it rather than
        /// stacking a copy.
        /// </summary>
        public static void SetVisibleLayer(ILayersCreatorService layersService, Mapsui.UI.Avalonia.MapControl mapControl, 
            bool isChecked, ActiveMapLayersRestAPI.Models.Rest.Layer layer)
        {
            if (isChecked)
            {
                var lr = mapControl.Map.Layers.FirstOrDefault(w => w.Name == layer.NameDb);

                if (lr != null)
                    mapControl.Map.Layers.Remove(lr);

                var wmsLayer = layersService.CreateLayerMapSurferWMS(null, layer);

                // The new layer is appended at the end of the collection, which Mapsui draws above
                // the earlier layers.
                AddLayer(mapControl, wmsLayer);
            }
            else
            {
                var lr = mapControl.Map.Layers.FirstOrDefault(w => w.Name == layer.NameDb);

                if (lr != null)
                    mapControl.Map.Layers.Remove(lr);
            }
        }

        public static void AddLayer(Mapsui.UI.Avalonia.MapControl mapControl, Mapsui.Layers.ILayer layer)
        {
            mapControl.Map.Layers.Add(layer);
        }


        public static void InsertLayer(Mapsui.UI.Avalonia.MapControl mapControl, Mapsui.Layers.ILayer layer, int index = 0)
        {
            // Index 0 puts the layer at the bottom of the drawing order, beneath existing layers.
            mapControl.Map.Layers.Insert(index, layer);
        }

        /// <summary>
        /// Builds a closed square ring of five points around the map point, half-side 0.0001; for X
        /// = 10, Y = 20 the corners run 9.9999/20.0001, 9.9999/19.9999, 10.0001/19.9999,
        /// 10.0001/20.0001 and back to the first.
        /// </summary>
        public static IEnumerable<double[]> GetPolygon(MapPoint mapPoint)
        {
            var p0 = new double[] { mapPoint.X - 0.0001, mapPoint.Y + 0.0001 };
            var p1 = new double[] { mapPoint.X + 0.0001, mapPoint.Y - 0.0001 };

            var isolines = new List<double[]>();

            isolines.Add(new double[] { p0[0], p0[1] });
            isolines.Add(new double[] { p0[0], p1[1] });
            isolines.Add(new double[] { p1[0], p1[1] });
            isolines.Add(new double[] { p1[0], p0[1] });
            isolines.Add(new double[] { p0[0], p0[1] });

            return isolines;
        }

        public static void RemoveLayer(Mapsui.UI.Avalonia.MapControl mapControl, string layerName)
        {
            // Only the first layer with that name is removed; a missing name does nothing.
            var lr = mapControl.Map.Layers.FirstOrDefault(w => w.Name == layerName);

            if (lr != null)
                mapControl.Map.Layers.Remove(lr);
        }
    }
}
