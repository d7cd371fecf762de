/*
 * Caches server configuration fetched through IConfigurationService for the life of the instance.
 * The main configuration, the service-object list and the Java options are each fetched on first
 * request and reused afterwards, while the full JObject configuration is fetched on every call.
 * ReloadConfiguration clears the first two caches and fetches both again.
 * GetCerebellumConfigSynchronously only reads the cache, so it returns null until an async load
 * has run.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CerebellumRestLib.Models.Base;
using CerebellumRestLib.Models.JSON.Entities.Configurations;
using CerebellumRestLib.Models.RequestParams;
using CerebellumRestLib.Queries.Services.Abstract;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace DesktopCoreLib.Services.CerebellumConfigurationProvider
{
    public class CerebellumConfigurationProvider : ICerebellumConfigurationProvider
    {
        private readonly ILogger<CerebellumConfigurationProvider> _logger;
        public readonly IConfigurationService _configurationService;
        public CerebellumRestLib.Models.JSON.Entities.Configurations.Configuration _config;
        public IEnumerable<ServiceObjects> _serviceObjectsConfig;
        private JavaOptionsConfiguration _javaOptionsConfiguration;

        public CerebellumConfigurationProvider(ILogger<CerebellumConfigurationProvider> logger, IConfigurationService configurationService)
        {
            _logger = logger;
            _configurationService = configurationService;
        }

        public CerebellumRestLib.Models.JSON.Entities.Configurations.Configuration GetCerebellumConfigSynchronously()
        {
            return _config;
        }

        public async Task<CerebellumRestLib.Models.JSON.Entities.Configurations.Configuration> GetCerebellumConfig()
        {
            _logger.LogDebug($"Get cerebellum configurations");

            if (_config == null)
            {
                _config = await _configurationService.GetConfiguration();

                // A server answer without DesktopTasks gets default values, with PhotoDistance set
                // to 200, so callers can read DesktopTasks without a null check.
                if (_config.DesktopTasks == null)
                {
                    _config.DesktopTasks = new DesktopTasks
                    {
                        UseCustomWorkTypesSort = false,
                        PhotoDistance = 200,
                        DefaultValues = new DefaultValues(),
                        DefaultVisibleLayers = new DefaultVisibleLayers()
                    };
                }
            }

            return _config;
        }

        public async Task<JObject> GetCerebellumConfigAll()
        {
            return await _configurationService.GetAllConfiguration();
        }

        public async Task<IEnumerable<ServiceObjects>> GetServiceObjectsConfiguration()
        {
            if (_serviceObjectsConfig == null)
            {
                // A single request with a limit of 100000 loads the whole list as one page; no
                // further pages are requested.
                var response = await _configurationService.GetServiceObjectsConfigurations(new MappingListRequest()
                {
                    Limit = 100000
                });

                _serviceObjectsConfig = response.Items;
            }

            return _serviceObjectsConfig;
        }

        public async Task<CerebellumRestLib.Models.JSON.Entities.Configurations.Configuration> ReloadConfiguration()
        {
            _logger.LogDebug($"Reload current configuration");
            // Clearing _config first is what makes GetCerebellumConfig fetch again instead of
            // returning the cached object. The service objects are fetched directly here rather
            // than through GetServiceObjectsConfiguration.
            _config = null;
            _serviceObjectsConfig = null;

            _config = await GetCerebellumConfig();
            var response = await _configurationService.GetServiceObjectsConfigurations(new MappingListRequest()
            {
                Limit = 100000
            });
            _serviceObjectsConfig = response.Items;

            return _config;
        }
        public async Task<CerebellumRestLib.Models.JSON.Entities.Configurations.JavaOptionsConfiguration> GetJavaOptionsConfiguration()
        {
            _logger.LogDebug($"Get java options configurations");

            // Cached the same way as the main configuration, but ReloadConfiguration leaves it
            // untouched.
            if (_javaOptionsConfiguration == null)
            {
                _javaOptionsConfiguration = await _configurationService.GetJavaOptionConfiguration();
            }

            return _javaOptionsConfiguration;
        }

    }
}
