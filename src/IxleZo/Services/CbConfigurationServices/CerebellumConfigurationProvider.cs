/*
 * Caches configuration fetched from the configuration service. The main configuration, the service
 * objects list and the Java options are each requested once and then served from fields until
 * ReloadConfiguration clears and refetches the first two. The synchronous getter returns only the
 * cached main configuration, so it yields null until GetCerebellumConfig or ReloadConfiguration
 * has completed. The full configuration JSON is fetched on every call.
 */
using CerebellumRestLib.Models.JSON.Entities.Configurations;
using CerebellumRestLib.Queries.Services.Abstract;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace IxleZo.Services.CbConfigurationServices;

internal class CerebellumConfigurationProvider : ICerebellumConfigurationProvider
{
    private readonly ILogger<CerebellumConfigurationProvider> _logger;
    public readonly IConfigurationService _configurationService;
    public Configuration _config;
    public IEnumerable<ServiceObjects> _serviceObjectsConfig;
    private JavaOptionsConfiguration _javaOptionsConfiguration;

    public CerebellumConfigurationProvider(ILogger<CerebellumConfigurationProvider> logger, IConfigurationService configurationService)
    {
        _logger = logger;
        _configurationService = configurationService;
    }

    public Configuration GetCerebellumConfigSynchronously()
    {
        return _config;
    }

    public async Task<Configuration> GetCerebellumConfig()
    {
        _logger.LogDebug("Get cerebellum configurations");

        if (_config == null)
        {
            _config = await _configurationService.GetConfiguration();
            // When the server sends no desktop task section, a built-in one is filled in: custom
            // sort off, a photo distance of 200, a default search name and a default raster tile
            // layer in spherical Mercator. Callers can then read this section without null checks.
            if (_config.DesktopTasks == null)
            {
                _config.DesktopTasks = new DesktopTasks
                {
                    UseCustomWorkTypesSort = false,
                    PhotoDistance = 200,
                    UseDefaultSearch = "geo4me",
                    DefaultRastrLayer = new DefaultRastrLayer
                    {
                        TmsUrl = "https://abasemap|bbasemap|cbasemap.geo4.me/worldmap/$(z)/$(x)/$(y).png",
                        ProjExternalLayer = "+proj=merc +a=6378137 +b=6378137 +lat_ts=0.0 +lon_0=0.0 +x_0=0.0 +y_0=0 +k=1.0 +units=m +nadgrids=@null +no_defs",
                        MapCacheFolder = "mapcachegeo4me",
                    },
                    DefaultValues = new DefaultValues(),
                    DefaultVisibleLayers = new DefaultVisibleLayers(),
                };
            }
        }

        return _config;
    }

    public async Task<JObject> GetCerebellumConfigAll() => await _configurationService.GetAllConfiguration();

    public async Task<IEnumerable<ServiceObjects>> GetServiceObjectsConfiguration()
    {
        // Requests up to 100000 items in a single page and keeps only that page's Items.
        if (_serviceObjectsConfig == null)
            _serviceObjectsConfig = (await _configurationService.GetServiceObjectsConfigurations(new()
            {
                Limit = 100000
            }))
                .Items;

        return _serviceObjectsConfig;
    }

    public async Task<Configuration> ReloadConfiguration()
    {
        _logger.LogDebug("Reload current configuration");

        // Clearing the main configuration forces GetCerebellumConfig to fetch anew. Service
        // objects are fetched directly, without the null check, and Java options stay cached.
        _config = null;
        _serviceObjectsConfig = null;

        _config = await GetCerebellumConfig();
        _serviceObjectsConfig = (await _configurationService.GetServiceObjectsConfigurations(new()
        {
            Limit = 100000
        }))
            .Items;

        return _config;
    }

    public async Task<JavaOptionsConfiguration> GetJavaOptionsConfiguration()
    {
        _logger.LogDebug("Get java options configurations");

        if (_javaOptionsConfiguration == null)
        {
            _javaOptionsConfiguration = await _configurationService.GetJavaOptionConfiguration();
        }

        return _javaOptionsConfiguration;
    }
}
