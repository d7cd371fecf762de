// Stand-in for ActiveMapLayersRestAPI's services other than layers: session, base layers, object
// files, users, geocoding and settings, all answered from the local store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Models.Result;
using ActiveMapLayersRestAPI.Providers.Abstract;
using ActiveMapLayersRestAPI.Services.Abstract;
using ActiveMapLayersRestAPI.StandIn;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.StandIn;
using Microsoft.Extensions.Logging;
using WebException = ActiveMapLayersRestAPI.Helpers.WebException;

namespace ActiveMapLayersRestAPI.Providers
{
    /// <summary>The map-layer session follows the task server's signed-in user.</summary>
    public class CerebellumUserProvider : IMapSurferUserProvider
    {
        private readonly ICurrentUserProvider _currentUserProvider;
        private AuthInfo _authInfo;

        public CerebellumUserProvider(ICurrentUserProvider currentUserProvider)
        {
            _currentUserProvider = currentUserProvider;
            // The session's address is the local file server: its WMS answers there.
            FileServer.Instance.Route(Services.WmsMap.Path, Services.WmsMap.GetMap);
        }

        public AuthInfo GetCurrentUser()
        {
            if (_authInfo != null)
                return _authInfo;
            var user = _currentUserProvider.GetCurrentUser();
            return user == null ? null : new AuthInfo
            {
                Url = user.Uri?.ToString(),
                Login = user.Username,
                Password = user.Password,
                Token = user.Token,
                Ttl = int.MaxValue,
                LastUpdate = DateTime.Now,
            };
        }

        public void UpdateUser(AuthInfo authInfo, string lang) => _authInfo = authInfo;
    }
}

namespace ActiveMapLayersRestAPI.Services
{
    public class RequestHandler : IRequestHandler
    {
        private readonly IMapSurferUserProvider _userProvider;

        public RequestHandler(ILogger<RequestHandler> logger, IMapSurferUserProvider userProvider, HttpClient httpClient)
        {
            _userProvider = userProvider;
        }

        public string BaseUrl => _userProvider?.GetCurrentUser()?.Url ?? FileServer.Instance.BaseUri;
    }

    public class BaselayersService : IBaselayersService
    {
        /// <summary>The stored base layers; "{standin}" in a tile address stands for the local file server.</summary>
        public Task<IEnumerable<Baselayer>> GetBaselayers(string device)
        {
            var layers = LocalStore.Instance.List<Baselayer>(LayerSections.Baselayers);
            foreach (var layer in layers)
                layer.Url = layer.Url?.Replace("{standin}", FileServer.Instance.BaseUri);
            return Task.FromResult<IEnumerable<Baselayer>>(layers);
        }
    }

    /// <summary>Files of layer objects: uploads are copied into the store and served by the local file server.</summary>
    public class ServiceObjectFileService : IServiceObjectFileService
    {
        internal const string Folder = "layer_files";
        private static readonly HttpClient Http = new();

        public async Task<Stream> DownloadFile(string url)
        {
            var local = FileServer.Instance.BaseUri + Folder + "/";
            if (url != null && url.StartsWith(local, StringComparison.Ordinal))
            {
                var path = LocalStore.Instance.StoredFilePath(Folder, Uri.UnescapeDataString(url.Substring(local.Length)));
                if (!File.Exists(path))
                    throw new WebException(HttpStatusCode.NotFound, "Файл не найден");
                return File.OpenRead(path);
            }

            return await Http.GetStreamAsync(url);
        }

        public Task<UploadedFile> UploadFile(FileInfo file, bool isPhoto)
        {
            var stored = new StoredLayerFile
            {
                Id = LocalStore.Instance.NextId("layerFile"),
                Uuid = Guid.NewGuid().ToString(),
                Kind = isPhoto ? "photo" : "file",
                Name = file.Name,
                StoredName = LocalStore.Instance.StoreFile(file.FullName, Folder),
            };
            LocalStore.Instance.Update<List<StoredLayerFile>, StoredLayerFile>(LayerSections.LayerFiles, files =>
            {
                files.Add(stored);
                return stored;
            });
            return Task.FromResult(new UploadedFile { Data = new List<string> { stored.Uuid } });
        }
    }

    public class ActiveMapUsersService : IActiveMapUsersService
    {
        public Task<List<UserRole>> GetUserRoles() => Task.FromResult(LocalStore.Instance.List<UserRole>(LayerSections.MapUserRoles));
    }

    /// <summary>Address search over the addresses of the store and the titles of the layer objects.</summary>
    public class GeocodingSearchService : IGeocodingSearchService
    {
        public GeocodingSearchService(IRequestHandler requestHandler, ILogger<GeocodingSearchService> logger)
        {
        }

        public Task<IEnumerable<GeocodingGroup>> GetAddresses(string text, double[] extent, IEnumerable<int> layerIds)
        {
            var ids = layerIds?.ToList() ?? new List<int>();
            var groups = new List<GeocodingGroup>();
            foreach (var layer in LocalStore.Instance.List<Layer>(LayerSections.Layers).Where(l => l.IsLayer && (ids.Count == 0 || ids.Contains(l.Id))))
            {
                var items = new List<GeocodingItem>();
                foreach (var feature in LayersService.Features(layer.Id))
                {
                    var title = ReportBuilder.Title(layer, feature);
                    var points = StoredGeometry.Points(feature.Geometry).ToList();
                    if (points.Count == 0 || string.IsNullOrWhiteSpace(text) || !title.Contains(text.Trim(), StringComparison.CurrentCultureIgnoreCase))
                        continue;
                    var point = new GeocodingPoint { Lon = points.Average(p => p[0]), Lat = points.Average(p => p[1]) };
                    if (Outside(point, extent))
                        continue;
                    items.Add(new GeocodingItem { PkId = feature.Id, Label = title, Title = title, SubTitle = layer.Title, Point = point });
                }

                if (items.Count > 0)
                    groups.Add(new GeocodingGroup { LayerId = layer.Id, Layer = layer.Title, Items = items });
            }

            return Task.FromResult<IEnumerable<GeocodingGroup>>(groups);
        }

        public Task<IEnumerable<GeocodingGroup>> GetCoordinates(string address, double[] extent)
        {
            var items = LocalStore.Instance.List<StoredAddress>(LayerSections.Addresses)
                .Where(a => !string.IsNullOrWhiteSpace(address) && a.Address.Contains(address.Trim(), StringComparison.CurrentCultureIgnoreCase))
                .Select((a, i) => new GeocodingItem { PkId = i + 1, Label = a.Address, Title = a.Address, Point = new GeocodingPoint { Lat = a.Lat, Lon = a.Lon } })
                .Where(a => !Outside(a.Point, extent))
                .ToList();
            var groups = items.Count == 0 ? new List<GeocodingGroup>() : new List<GeocodingGroup> { new() { Items = items } };
            return Task.FromResult<IEnumerable<GeocodingGroup>>(groups);
        }

        private static bool Outside(GeocodingPoint p, double[] extent) =>
            extent != null && extent.Length >= 4 && (p.Lon < extent[0] || p.Lat < extent[1] || p.Lon > extent[2] || p.Lat > extent[3]);
    }

    public class MapSurferSettingsService : IMapSurferSettingsService
    {
        public Task<MapSurferSettings> GetMapSurferSettings() => Task.FromResult(LocalStore.Instance.Get<MapSurferSettings>(LayerSections.MapSettings));
    }
}
