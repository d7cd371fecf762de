/*
 * Builds the application's dependency-injection container and logging at startup. It first loads
 * the NLog configuration and deserializes AppSettings from JSON; the resulting settings object is
 * then captured by several registration lambdas that run only later, when their service is first
 * resolved. Next it registers HTTP clients, the REST API services, map and layer services, view
 * models, factories and the plugin loader and downloader. It then builds the provider into
 * _serviceProvider. Finally it resolves the App logger, the MMLogger service and the geometry
 * styles, so that these exist before any window asks for them.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using ActiveMapLayersRestAPI.Providers;
using ActiveMapLayersRestAPI.Providers.Abstract;
using ActiveMapLayersRestAPI.Services;
using ActiveMapLayersRestAPI.Services.Abstract;
using ActiveMapLayersRestAPI.Services.ReportsWS;
using Avalonia;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.Events;
using CerebellumRestLib.Queries.Providers;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Controls.FileInfoWindow.Fabrics;
using IxleZo.Controls.FoundLayerObjectsMap.Fabric;
using IxleZo.Controls.LayerObjectSearch.ViewModels;
using IxleZo.Controls.LoggerManager.ViewModels;
using IxleZo.Controls.Notification.ViewModels;
using IxleZo.Controls.OrgSelected.Abstract;
using IxleZo.Controls.RestLayers.ViewModels;
using IxleZo.Controls.UserAvatar.Interfaces;
using IxleZo.Controls.UserAvatar.ViewModels;
using IxleZo.Fabrics.CustomFieldValueModelFabric;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Fabrics.TaskEditVMFabric;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Fabrics.TasksVMFabric;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.LayersDataEdit.Abstract;
using IxleZo.LayersDataEdit.ViewModels;
using IxleZo.Models.Settings;
using IxleZo.Models.TaskModels;
using IxleZo.Schedules.ExcelServices;
using IxleZo.Schedules.ExcelServices.Import;
using IxleZo.Schedules.ExcelServices.Import.Abstract;
using IxleZo.Schedules.ViewModels;
using IxleZo.Schedules.ViewModels.Abstract;
using IxleZo.Services.AppEvents;
using IxleZo.Services.AppUpdaterService;
using IxleZo.Services.BrandProperties;
using IxleZo.Services.ChangeClusterServices;
using IxleZo.Services.ClipboardService;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.EnterTaskLocationService;
using IxleZo.Services.ExcelServices;
using IxleZo.Services.ExportFiles;
using IxleZo.Services.ExportFiles.ExportFileGroupping.ViewModels;
using IxleZo.Services.ExportToExcelService;
using IxleZo.Services.ExportToExcelService.ExportTemplate;
using IxleZo.Services.ExportToExcelService.Fabric;
using IxleZo.Services.ImportExcelService;
using IxleZo.Services.LayersDataDefaultFilterService;
using IxleZo.Services.LayersDictionaryesProvider;
using IxleZo.Services.MapServices;
using IxleZo.Services.MapSurfer;
using IxleZo.Services.MMLoggerService;
using IxleZo.Services.NotificationService;
using IxleZo.Services.SettingsManagerService;
using IxleZo.Services.SpoofingWindowService;
using IxleZo.Services.TaskCreationFabric;
using IxleZo.Services.ViewsService;
using IxleZo.TaskCreation.ViewModels;
using IxleZo.TaskEdit.ViewModels;
using IxleZo.ViewModels;
using IxleZo.ViewModels.CustomFields;
using IxleZo.ViewModels.CustomFields.GeometryCustomFieldInfo.Fabric;
using IxleZo.ViewModels.CustomFields.Interfaces;
using IxleZo.ViewModels.Filter;
using DesktopCoreLib.Models.Files;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.AppEvents;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.CommentsNotificationService;
using DesktopCoreLib.Services.CommentsVMServices;
using DesktopCoreLib.Services.FileInfoService;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.FilterDateServices;
using DesktopCoreLib.Services.LayersDictionaryesProvider;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.LoggerManager;
using DesktopCoreLib.Services.OrganizationsManager;
using DesktopCoreLib.Services.PerformersManager;
using DesktopCoreLib.Services.PluginsDownloader.Extensions;
using DesktopCoreLib.Services.ProcessService;
using DesktopCoreLib.Services.PublicOrgUseServices;
using DesktopCoreLib.Services.SelectedCluster;
using DesktopCoreLib.Services.TimeService;
using Mapsui.UI.Avalonia;
using MapsuiLayerEdit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.Extensions.Logging;
using PluginLoader.Extensions;
using ReportGeneratorLibrary.Models.Settings;
using ReportGeneratorLibrary.Services;

namespace IxleZo
{
    public partial class App : Application
    {
        private void InitializeServices()
        {
            // Loaded before the logging builder below calls AddNLog, so the NLog provider picks up
            // this file's targets and rules. The path is relative and resolves against the
            // process's current working directory, not the executable's folder.
            LogManager.Configuration = new XmlLoggingConfiguration("./Data/nlog.config");
            // File.ReadAllText throws if the file is absent, which stops startup here. The
            // resulting _appSettings is read later by the UpdateServer base address, the
            // DataPath-based caches and the plugin URL, so it must be assigned before the provider
            // is built.
            _appSettings = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText("./Configurations/AppSettings.json"));

            // AddLogging returns the same ServiceCollection, so one variable holds both the
            // logging setup and every later registration.
            var services = new ServiceCollection().AddLogging(loggingBuilder =>
            {
                // Removes the default providers so that log output goes only through NLog.
                loggingBuilder.ClearProviders();
                // Trace is the lowest level, so nothing is dropped at this stage and filtering is
                // left entirely to the rules in nlog.config.
                loggingBuilder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
                loggingBuilder.AddNLog();
            });

            // Named client, obtained by its name through IHttpClientFactory. The 30-minute timeout
            // allows long uploads and downloads. The handler decompresses gzip and deflate
            // responses and routes requests through the system default proxy.
            services.AddHttpClient("CerebellumHttp", httpClient =>
                {
                    httpClient.Timeout = TimeSpan.FromMinutes(30);
                    httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(_httpUserAgent);
                })
                .ConfigurePrimaryHttpMessageHandler(c => new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                    Proxy = WebRequest.DefaultWebProxy
                });

            // Same settings as the Cerebellum client, plus a base address. The configure lambda
            // runs when a client is created, not at registration, so a null or malformed
            // UpdateServer throws a UriFormatException or ArgumentNullException only on first use
            // of this client.
            services.AddHttpClient("GsAppBuilderHttp", httpClient =>
                {
                    httpClient.Timeout = TimeSpan.FromMinutes(30);
                    httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(_httpUserAgent);
                    httpClient.BaseAddress = new Uri(_appSettings.UpdateServer);
                })
                .ConfigurePrimaryHttpMessageHandler(c => new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                    Proxy = WebRequest.DefaultWebProxy
                });

            // Unnamed HttpClient registration. Because it is transient, every resolution builds a
            // new client with its own handler. This handler sets decompression but no Proxy,
            // unlike the two named clients.
            services.AddTransient(provider =>
            {
                var client = new HttpClient(new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                });
                client.Timeout = TimeSpan.FromMinutes(30);
                client.DefaultRequestHeaders.UserAgent.ParseAdd(_httpUserAgent);
                return client;
            });

            // The Cerebellum REST services below are singletons, so all consumers share one
            // instance of each for the life of the provider.
            services.AddSingleton<IAuthorizationService, AuthorizationService>();
            services.AddSingleton<ISystemService, SystemInfoService>();
            services.AddSingleton<CerebellumRestLib.IRequestHandler, CerebellumRestLib.RequestHandler>();
            // Built by hand rather than by the container so that the TokenObsoleted event can be
            // wired to App before anyone uses the provider. Because the registration is a
            // singleton, this subscription happens once.
            services.AddSingleton<ICurrentUserProvider, CurrentUserProvider>(provider =>
            {
                var userProvider = new CurrentUserProvider(provider.GetService<CerebellumRestLib.IRequestHandler>(), null);
                // The async lambda forwards the event and its arguments unchanged to App's
                // handler. The raising code does not wait for the handler's awaited work to
                // finish.
                userProvider.TokenObsoleted += async (object s, TokenObsoletedEventArgs e) =>
                {
                    await CurrentUserProviderTokenObsoletedHandler(s, e);
                };
                return userProvider;
            });
            services.AddSingleton<IConfigurationService, ConfigurationService>();
            services.AddSingleton<IAttachmentsService, AttachmentsService>();
            services.AddSingleton<IDictionariesService, DictionariesService>();
            services.AddSingleton<IUsersService, UsersService>();
            services.AddSingleton<IOrganizationsService, OrganizationsService>();
            services.AddSingleton<ICapabilityServiceV2, CapabilityServiceV2>();
            services.AddSingleton<IClustersService, ClustersService>();
            services.AddSingleton<IContractsService, ContractsService>();
            services.AddSingleton<IAttachmentsService, AttachmentsService>();
            services.AddSingleton<ITasksServiceV2, TasksServiceV2>();
            services.AddSingleton<IServiceObjectsService, ServiceObjectService>();
            services.AddSingleton<ICapabilityServiceV2, CapabilityServiceV2>();
            services.AddSingleton<ICapabilitiesHelper, CapabilitiesHelper>();
            services.AddSingleton<IChatsService, ChatsService>();
            services.AddSingleton<ITimetableServices, TimetableServices>();
            services.AddSingleton<IFilesLoaderService, FilesLoaderService>();
            services.AddSingleton<IUsersLocationService, UsersLocationService>();

            services.AddSingleton<IVersionService, VersionService>();
            services.AddSingleton<IMapSurferUserProvider, CerebellumUserProvider>();
            // The factory passes the transient HttpClient registered above. Since this
            // RequestHandler is a singleton, it keeps that one client for the rest of the
            // application's lifetime.
            services.AddSingleton<ActiveMapLayersRestAPI.Services.Abstract.IRequestHandler, ActiveMapLayersRestAPI.Services.RequestHandler>(provider =>
                new ActiveMapLayersRestAPI.Services.RequestHandler(
                    provider.GetService<ILogger<ActiveMapLayersRestAPI.Services.RequestHandler>>(),
                    provider.GetService<IMapSurferUserProvider>(),
                    provider.GetService<HttpClient>()));
            services.AddSingleton<ILayersService, LayersService>();
            services.AddSingleton<IBaselayersService, BaselayersService>();
            services.AddSingleton<IServiceObjectFileService, ServiceObjectFileService>();
            services.AddSingleton<IReportsService, ReportsService>();
            services.AddSingleton<IActiveMapUsersService, ActiveMapUsersService>();
            // Explicit factory so that the geocoding service receives the ActiveMapLayersRestAPI
            // request handler rather than the Cerebellum one of the same interface name.
            services.AddSingleton<IGeocodingSearchService, GeocodingSearchService>(provider =>
                new GeocodingSearchService(
                    provider.GetService<ActiveMapLayersRestAPI.Services.Abstract.IRequestHandler>(),
                    provider.GetService<ILogger<GeocodingSearchService>>()));
            services.AddSingleton<IWebSocketReports, WebSocketReports>();
            services.AddSingleton<IReportsService, ReportsService>();
            services.AddSingleton<IActiveMapUsersService, ActiveMapUsersService>();
            services.AddSingleton<IGeocodingSearchService, GeocodingSearchService>(provider =>
                new GeocodingSearchService(
                    provider.GetService<ActiveMapLayersRestAPI.Services.Abstract.IRequestHandler>(),
                    provider.GetService<ILogger<GeocodingSearchService>>()));
            services.AddSingleton<IReportsService, ReportsService>();

            // The factory runs on the first resolution of IReportService; as a singleton it does
            // so once. That resolution can only happen after BuildServiceProvider, and by then
            // _appLogger, which the catch block uses, has been assigned.
            services.AddSingleton<IReportService, ReportService>(provider =>
            {
                // Path.Combine keeps the leading "./", so a working directory of C:\App gives
                // C:\App\./Data/ReportTemp/, which the file system treats the same as
                // C:\App\Data\ReportTemp\.
                var tempFolder = Path.Combine(Directory.GetCurrentDirectory(), "./Data/ReportTemp/");
                if (Directory.Exists(tempFolder))
                {
                    // Only files directly in the folder are deleted; subfolders and their contents
                    // are left in place. A missing folder is skipped and is not created here.
                    foreach (var file in Directory.GetFiles(tempFolder))
                    {
                        // A file that cannot be deleted, for example because it is locked, is
                        // logged and skipped, so one failure does not stop the rest of the cleanup
                        // or the construction of the service.
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            _appLogger.LogError(ex, "Error in method for delete old report files");
                        }
                    }
                }

                // The same tempFolder that was just emptied becomes the module's temp path, so
                // each start begins with no leftover report files.
                return new ReportService(
                    provider.GetService<ILogger<ReportService>>(),
                    provider.GetService<IReportsService>(),
                    provider.GetService<IWebSocketReports>(),
                    new ModuleSettings { TempFolderPath = tempFolder },
                    "ru");
            });
            services.AddSingleton<IMapSurferSettingsService, MapSurferSettingsService>();

            // Registers the already deserialized instance itself, so every consumer sees the same
            // AppSettings object, and changes made by one consumer are seen by all.
            services.AddSingleton(_appSettings);
            services.AddSingleton<IViewsService, ViewsService>();
            services.AddSingleton<ITasksVMFabric, TasksVMFabric>();
            // Resolving ITasksVM yields a new TasksVM every time. The concrete TasksVM
            // registration further down is a singleton, so code that asks for TasksVM by class
            // gets one shared instance, distinct from the ITasksVM ones.
            services.AddTransient<ITasksVM, TasksVM>();
            services.AddSingleton<IDialogOpenService, DialogOpenService>();
            services.AddSingleton<ISettingsManagerService, SettingsManagerService>();
            // The cache service receives the provider itself, so it can resolve other services
            // later, together with the configured data folder.
            services.AddSingleton<ITaskFileCacheService, TaskFileCacheService>(provider =>
                new TaskFileCacheService(provider, _appSettings.DataPath));
            services.AddSingleton<IAppDictionariesService, AppDictionariesService>();
            services.AddSingleton<ICerebellumConfigurationProvider, CerebellumConfigurationProvider>();
            services.AddSingleton<ILocalizationService, LocalizationService>();
            services.AddSingleton<IAppEvents, AppEvents>();
            services.AddSingleton<IPerformersManager, PerformersManager>();
            services.AddSingleton<IOrganizationsManager, OrganizationsManager>();
            services.AddSingleton<IProcessService, ProcessService>();
            services.AddSingleton<ICustomFieldValueModelFabric, CustomFieldValueModelFabric>();
            services.AddSingleton<ILayersCreatorService, LayersCreatorService>();
            // Transient, so each map view gets its own wrapper instead of sharing one control.
            services.AddTransient<Services.MapControlWrapper.IMapControl, Services.MapControlWrapper.MapControlWrapper>();
            services.AddSingleton<IBrandProperties, BrandProperties>();
            services.AddSingleton<ITabControlIndexService, TabControlIndexService>();
            services.AddSingleton<INotificationService, NotificationService>();
            services.AddSingleton<IMapSurferLayersProvider, MapSurferLayersProvider>();
            services.AddSingleton<IExcelFieldsExportViewFabric, ExcelFieldsExportViewFabric>();
            services.AddSingleton<IExportFileGroupping, ExportFileGroupping>();
            services.AddSingleton<IExportFiles, ExportFiles>();
            // Mapsui's Avalonia control is transient because each view that hosts a map needs its
            // own control instance.
            services.AddTransient<MapControl>();
            services.AddTransient<ILayerEditManager, LayerEditManager>();
            // The task-creation view models are transient, so each opened creation window starts
            // with fresh state.
            services.AddTransient<TaskCreationVM>();
            services.AddTransient<TaskCreationMetadataVM>();
            services.AddTransient<TaskCreationFilesVM>();
            services.AddTransient<TaskCreationCustomFieldsVM>();
            services.AddTransient<TaskCreationMapVM>();
            // The main window, filter and notification view models are singletons, shared by every
            // view that resolves them.
            services.AddSingleton<MainWindowVM>();
            services.AddSingleton<MainFilterVM>();
            services.AddSingleton<TasksVM>();
            services.AddTransient<TaskEditMapVM>();
            services.AddTransient<LayerObjectSearchVM>();
            services.AddSingleton<NotificationVM>();
            services.AddSingleton<ExcelTemplateService>();
            services.AddSingleton<IScheduleImportServices, ScheduleImportServices>();
            services.AddSingleton<IExcelImportPreviewTableVMFabric, ExcelImportPreviewTableVMFabric>();
            services.AddSingleton<ITaskCreationWindowFabric, TaskCreationWindowFabric>();
            services.AddSingleton<IOrgSelectedService, OrgSelectedService>();
            services.AddSingleton<IExportToExcelService, ExportToExcelService>();
            services.AddSingleton<IExcelTaskImporter, ExcelTaskImporter>();
            services.AddSingleton<IImportExcelService, ImportExcelService>();
            services.AddTransient<ITimerService, TimerService>();
            services.AddSingleton<ITimerServiceFabric, TimerServiceFabric>();
            services.AddSingleton<ITimeService, TimeService>();
            services.AddSingleton<IFilterDateServices, FilterDateServices>();
            services.AddSingleton<ITaskModelFabric, TaskModelFabric>();
            services.AddSingleton<ITaskEditVMFabric, TaskEditVMFabric>();
            services.AddSingleton<IProgressBarServiceFabric, ProgressBarServiceFabric>();
            services.AddSingleton<IFileService, FileService>();
            services.AddSingleton<IOpenScheduleDialog, OpenScheduleDialog>();
            services.AddSingleton<ILoggerManagerFields, LoggerManagerFields>();
            services.AddSingleton<ILoggerManager, LoggerManager>();
            services.AddSingleton<ILoggerManagerService, LoggerManagerService>();
            services.AddSingleton<LoggerManagerVM>();
            services.AddSingleton<ISelectedCluster, SelectedCluster>();
            services.AddSingleton<ILayersDictionaryesProvider, LayersDictionaryesProvider>();
            services.AddSingleton<IPublicOrgUseServices, PublicOrgUseServices>();
            services.AddSingleton<ICommentsVMServices, CommentsVMServices>();
            services.AddSingleton<IClipboardService, ClipboardService>();
            services.AddSingleton<IFileMFabric, FileMFabric>();
            services.AddSingleton<IExcelFileServices, ExcelFileServices>();
            services.AddSingleton<IExcelLoaderServices, ExcelLoaderServices>();
            services.AddSingleton<ScheduleExcelFieldsMapplingServices>();
            services.AddSingleton<ExcelFieldsMapplingServices>();
            services.AddSingleton<IExcelProcessingServices, ExcelProcessingServices>();
            services.AddSingleton<IProcesingScheduleImportedTask, ProcesingScheduleImportedTask>();
            services.AddSingleton<IChangeClusterServices, ChangeClusterServices>();
            // The cache path is built by string concatenation: a DataPath of C:/data gives
            // C:/data/MapLayersCache, and a DataPath that ends in a slash gives a doubled
            // separator.
            services.AddSingleton<IFileCacheCleanerService, FileCacheCleanerService>(provider =>
                new FileCacheCleanerService(
                    provider.GetRequiredService<ILogger<FileCacheCleanerService>>(),
                    _appSettings.DataPath + "/MapLayersCache"));
            services.AddSingleton<IAppUpdaterService, AppUpdaterService>();
            services.AddSingleton<IMMLoggerService, MMLoggerService>();
            services.AddSingleton<ICommentsNotificationService, CommentsNotificationService>();
            services.AddSingleton<UserAvatarVM>();
            services.AddSingleton<ISchedulesStat, SchedulesStatVM>();
            services.AddSingleton<IDefaultFilterService, DefaultFilterService>();
            services.AddSingleton<ILayerObjectFilesService, LayerObjectFilesService>();
            services.AddSingleton<ILayerObjectsImportService, LayerObjectsImportService>();
            services.AddSingleton<ILayerObjectsExportService, LayerObjectsExportService>();
            // A second, separate map-control wrapper interface, also transient, used by the map
            // task controls.
            services.AddTransient<Controls.MapTasks.Wrappers.IMapControlWrapper, Controls.MapTasks.Wrappers.MapControlWrapper>();
            services.AddSingleton<IGeometryStyles, GeometryStyles>();
            services.AddTransient<IGeometryCustomFieldsVM, GeometryCustomFieldsVM>();
            services.AddTransient<ICustomFieldsMapControl, CustomFieldsMapControl>();
            services.AddSingleton<IEditUserProfile, EditUserProfile>();
            services.AddSingleton<IEnterTaskPoint, EnterTaskPoint>();
            services.AddSingleton<IGeometryCustomFieldInfoFabric, GeometryCustomFieldInfoFabric>();
            services.AddSingleton<IFoundLayerObjectsMapViewFabric, FoundLayerObjectsMapViewFabric>();
            services.AddSingleton<RestLayersVM>();
            services.AddSingleton<IFileInfoViewFabric, FileInfoViewFabric>();
            services.AddSingleton<IScheduleExportServices, ScheduleExportServices>();
            services.AddSingleton<ISpoofingWindowService, SpoofingWindowService>();
            services.AddSingleton<IFileInfoFabric, FileInfoFabric>();

            // The loader and the downloader are both given the result of GetPluginsFolder, so
            // downloaded plugins land where the loader looks for them.
            services.AddPluginLoader(GetPluginsFolder());
            // The download source comes from PluginsUrl in AppSettings.
            services.AddPluginDownloader(_appSettings.PluginsUrl, GetPluginsFolder());

            // The static LayerEditManager is configured before the provider exists. It gets the
            // same arguments that are later passed to IGeometryStyles.Init, so layer editing and
            // geometry custom fields use the same orange and dark-gray colors and the same final
            // value.
            LayerEditManager.Init(null, null, null, null, null, null, Mapsui.Styles.Color.Orange, Mapsui.Styles.Color.DarkGray, null, 4);

            SetResourceLocalizationValues();

            // The provider is built from the registrations made up to this point; services added
            // to the collection afterwards are not seen by it. Singletons are created lazily, on
            // their first resolution.
            _serviceProvider = services.BuildServiceProvider();
            // Assigned immediately after the build, so the report-service factory's error logging
            // has a logger by the time that factory can run.
            _appLogger = _serviceProvider.GetRequiredService<ILogger<App>>();
            _appLogger.LogInformation("Start Application");
            // Resolved eagerly so that this singleton is constructed at startup rather than on
            // first use elsewhere.
            _mMLoggerService = _serviceProvider.GetRequiredService<IMMLoggerService>();

            // GetService returns null for an unregistered type; IGeometryStyles is registered
            // above as a singleton, so this call creates the shared instance that other services
            // will receive.
            var geometryStyles = _serviceProvider.GetService<IGeometryStyles>();
            geometryStyles.Init(null, null, null, null, null, null, Mapsui.Styles.Color.Orange, Mapsui.Styles.Color.DarkGray, null, 4);
        }
    }
}
