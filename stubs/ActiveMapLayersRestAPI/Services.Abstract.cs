// Stand-in for ActiveMapLayersRestAPI: the service and provider contracts the IxleZo client calls,
// with the call shapes of its call sites.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ActiveMapLayersRestAPI.Models.ReportsWS;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Models.Rest.Result;
using ActiveMapLayersRestAPI.Models.Result;
using CerebellumRestLib.Models.JSON.Models;

namespace ActiveMapLayersRestAPI.Providers.Abstract
{
    /// <summary>Sign-in data of the map-layer server.</summary>
    public class AuthInfo
    {
        public string Url { get; init; }
        public string Login { get; init; }
        public string Password { get; init; }
        public string Token { get; init; }
        public int Ttl { get; init; }
        public DateTime LastUpdate { get; init; }
    }

    public interface IMapSurferUserProvider
    {
        AuthInfo GetCurrentUser();

        void UpdateUser(AuthInfo authInfo, string lang);
    }
}

namespace ActiveMapLayersRestAPI.Services.Abstract
{
    public enum ReportType
    {
        ReportLibrary = 0,
        ObjectLibrary = 1,
        TaskLibrary = 2,
    }

    /// <summary>Carries the session of requests to the map-layer server.</summary>
    public interface IRequestHandler
    {
        string BaseUrl { get; }
    }

    public interface ILayersService
    {
        Task<IEnumerable<Layer>> GetDatatablesAll();

        Task<IEnumerable<LayerGroup>> GetGroups();

        Task<IEnumerable<LayerGroup>> GetUserLayerGroups();

        Task<Layer> GetLayerById(int layerId);

        Task<Layer> AddLayer(LayerEdit layer);

        Task<LayerObjects> GetLayerObjects(int layerId, LayerItemsRequestParams request);

        Task<int> GetLayerObjectsCount(int layerId, LayerItemsRequestParams request);

        Task<LayerObject> GetLayerObject(int layerId, long objectId, long? taskId = null);

        Task<IEnumerable<LayerObjectFile>> GetLayerObjectFiles(int layerId, long objectId, long? taskId = null);

        /// <summary>The objects of the layers that the polygon (lon/lat points) touches, by layer type name.</summary>
        Task<Dictionary<string, LayerObjects>> GetLayerObjectsByPolygon(IEnumerable<int> layerIds, Dictionary<int, string> filters, IEnumerable<double[]> polygon, string operation = "INTERSECTS");

        Task<BoundingBox> GetBoundingBox(int layerId, LayerItemsRequestParams request);

        Task<AddFeatureResult> AddFeature(int layerId, Feature feature);

        Task<EditFeatureResult> EditFeature(int layerId, long objectId, Feature feature);

        Task DeleteObject(int layerId, long objectId);

        Task<IEnumerable<LayerDictionaryValue>> GetDictionaryValues(int layerId, string dictionaryName);
    }

    public interface IBaselayersService
    {
        Task<IEnumerable<Baselayer>> GetBaselayers(string device);
    }

    public interface IServiceObjectFileService
    {
        Task<Stream> DownloadFile(string url);

        Task<UploadedFile> UploadFile(FileInfo file, bool isPhoto);
    }

    public interface IReportsService
    {
        Task<IEnumerable<Report>> GetReports(ReportType? reportType = null, int[] taskTypes = null, int[] layerIds = null);

        Task<IEnumerable<ParametrValues>> GetParametrValues(int reportId, int parametrId);

        Task<Stream> DownloadReport(string fileName);

        Task<IEnumerable<ReportItem>> GetSavedReports();
    }

    public interface IActiveMapUsersService
    {
        Task<List<UserRole>> GetUserRoles();
    }

    public interface IGeocodingSearchService
    {
        Task<IEnumerable<GeocodingGroup>> GetAddresses(string text, double[] extent, IEnumerable<int> layerIds);

        Task<IEnumerable<GeocodingGroup>> GetCoordinates(string address, double[] extent);
    }

    public interface IMapSurferSettingsService
    {
        Task<MapSurferSettings> GetMapSurferSettings();
    }

    public interface IGeometryServices
    {
    }

    /// <summary>Search results of one source: a layer (LayerId, Layer) or the address register (no layer).</summary>
    public class GeocodingGroup
    {
        public int? LayerId { get; set; }
        public string Layer { get; set; }
        public List<GeocodingItem> Items { get; set; } = new();
    }

    public class GeocodingItem
    {
        public int PkId { get; set; }
        public string Label { get; set; }
        public string Title { get; set; }
        public string SubTitle { get; set; }
        public GeocodingPoint Point { get; set; }
    }

    public class GeocodingPoint
    {
        public double Lat { get; set; }
        public double Lon { get; set; }
    }
}

namespace ActiveMapLayersRestAPI.Services.ReportsWS
{
    public interface IWebSocketReports
    {
        event EventHandler<ReportsAnswerEventArgs> ReportsAnswerRecieved;

        void Connect(string lang);

        void ReConnect(string lang);

        void Close();

        void SendConnectToReports();

        void SendGetReport(ReportParametrs parametrs);

        void SendCancelReport(ReporTaskId taskId);

        void SendDeleteReport(ReporTaskId taskId);
    }
}
