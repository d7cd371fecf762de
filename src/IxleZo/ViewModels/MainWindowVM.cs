/*
 * View model for the main window. The constructor pulls its services from the dependency
 * container. Init must then hand it the window owner, and Load brings in clusters, dictionaries,
 * tasks, capabilities, notifications, the avatar, map layers and plugins, and starts the update
 * timer. The commands open secondary windows, run the .xlsx import, update and template flows and
 * layer creation, reload dictionaries, switch cluster and install updates. Long steps usually show
 * a UserTask in the shared progress service while they run and report failures through the dialog
 * service. The map tasks and layers windows are cached and hidden rather than closed, so later
 * commands reuse them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using CerebellumRestLib;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using CerebellumRestLib.WS;
using IxleZo.AboutBox.ViewModels;
using IxleZo.AboutBox.Views;
using IxleZo.Controls.LoggerManager.ViewModels;
using IxleZo.Controls.LoggerManager.Views;
using IxleZo.Controls.MapSurferReportGenerator.View;
using IxleZo.Controls.MapSurferReportGenerator.ViewModels;
using IxleZo.Controls.MapTasks.ViewModels;
using IxleZo.Controls.MapTasks.Views;
using IxleZo.Controls.RestLayers.ViewModels;
using IxleZo.Controls.UserAvatar.ViewModels;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.Interfaces;
using IxleZo.LayersDataEdit.Abstract;
using IxleZo.LayersDataEdit.ViewModels;
using IxleZo.LayersDataEdit.Views;
using IxleZo.Models;
using IxleZo.Models.Settings;
using IxleZo.Models.TaskModels;
using IxleZo.Services.AppUpdaterService;
using IxleZo.Services.BrandProperties;
using IxleZo.Services.ChangeClusterServices;
using IxleZo.Services.ClipboardService;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ExportToExcelService;
using IxleZo.Services.ExportToExcelService.ExportTemplate;
using IxleZo.Services.ImportExcelService;
using IxleZo.Services.ImportExcelService.ExcelImportPreviewTable.ViewModels;
using IxleZo.Services.ImportExcelService.ExcelImportPreviewTable.Views;
using IxleZo.Services.MapSurfer;
using IxleZo.Services.NotificationService;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.SettingsManagerService;
using IxleZo.Services.SpoofingWindowService;
using IxleZo.Services.TaskCreationFabric;
using IxleZo.Services.WindowOwner;
using IxleZo.TaskCreation.ViewModels;
using IxleZo.TaskCreation.Views;
using IxleZo.ViewModels.Filter;
using IxleZo.Views;
using DesktopCoreLib.Helpers;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.LayersDictionaryesProvider;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.PluginsDownloader;
using DesktopCoreLib.Services.TimeService;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Providers.Abstract;
using ActiveMapLayersRestAPI.Services.Abstract;
using DynamicData.Aggregation;
using DynamicData.Binding;
using MsBox.Avalonia.Enums;
using PluginBase;
using PluginLoader;
using ReactiveUI;
using UserRole = CerebellumRestLib.Models.Enums.UserRole;
using ReportGeneratorLibrary.Models;
using System.Net;
using Microsoft.Extensions.Logging;
using ActiveMapLayersRestAPI.Helpers;
using Microsoft.Extensions.DependencyInjection;
using IxleZo.Schedules.ExcelServices;
using IxleZo.Schedules.ExcelServices.Import.Abstract;
using IxleZo.Schedules.ViewModels;
using IxleZo.Schedules.Views;

namespace IxleZo.ViewModels
{
    partial class MainWindowVM : ViewModelBase
    {
        /// <summary>
        /// Kept for the lifetime of the view model because most windows, view models and helper
        /// services are resolved only when a command runs, not up front.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly IAppDictionariesService _appDictionariesService;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly MainFilterVM _mainFilterVM;
        private readonly TasksVM _tasks;
        private readonly IProgressBarServiceFabric _progressBarServiceFabric;
        /// <summary>
        /// Created once in the constructor from the factory. Most UserTask entries raised in this
        /// class go through this one instance, and it is also exposed to the view as
        /// ProgressHelper.
        /// </summary>
        private readonly IProgressBarService _progressHelper;
        private readonly CerebellumRestLib.Helpers.ICapabilitiesHelper _capabilityService;
        private readonly ILocalizationService _ls;        
        private readonly ILogger<MainWindowVM> _logger;        
        private readonly IFileCacheCleanerService _fileCacheCleanerService;
        private readonly ITaskFileCacheService _taskFileCacheService;
        private readonly IAppUpdaterService _appUpdaterService;
        /// <summary>
        /// Periodic new-version check. The constructor configures it and stops it, and Load starts
        /// it once the initial load has got that far.
        /// </summary>
        private readonly ITimerService _updateAppTimer;
        private readonly ISettingsManagerService _settingsManagerService;
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly IBrandProperties _brandProperties;
        private readonly IxleZo.Services.NotificationService.INotificationService _notificationService;
        private readonly IMapSurferLayersProvider _mapSurferLayersProvider;
        private readonly ILayersService _layersService;
        private readonly IPluginLoaderService _pluginLoaderService;
        private readonly ISpoofingWindowService _spoofingWindowService;
        private readonly IxleZo.Services.ChangeClusterServices.IChangeClusterServices _changeClusterServices;
        private readonly IScheduleImportServices _scheduleImportServices;
       
                      
        /// <summary>
        /// Services fetched with GetRequiredService make construction throw if they are not
        /// registered. The six fetched with GetService come back null instead when no registration
        /// exists.
        /// </summary>
        public MainWindowVM(IServiceProvider serviceProvider)
        {           
            _serviceProvider = serviceProvider;
            _appDictionariesService = _serviceProvider.GetRequiredService<IAppDictionariesService>();
            _dialogOpenService = _serviceProvider.GetRequiredService<IDialogOpenService>();
            _progressBarServiceFabric = _serviceProvider.GetRequiredService<IProgressBarServiceFabric>();
            _capabilityService = _serviceProvider.GetRequiredService<CerebellumRestLib.Helpers.ICapabilitiesHelper>();
            _ls = _serviceProvider.GetRequiredService<ILocalizationService>();
            _logger = _serviceProvider.GetRequiredService<ILogger<MainWindowVM>>();            
            _mainFilterVM = _serviceProvider.GetRequiredService<MainFilterVM>();
            _tasks = _serviceProvider.GetRequiredService<TasksVM>();            
            _fileCacheCleanerService = _serviceProvider.GetRequiredService<IFileCacheCleanerService>();
            _taskFileCacheService = _serviceProvider.GetRequiredService<ITaskFileCacheService>();
            _appUpdaterService = _serviceProvider.GetRequiredService<IAppUpdaterService>();
            _updateAppTimer = _serviceProvider.GetRequiredService<ITimerService>();
            _settingsManagerService = _serviceProvider.GetRequiredService<ISettingsManagerService>();
            _currentUserProvider = _serviceProvider.GetRequiredService<ICurrentUserProvider>();
            _brandProperties = _serviceProvider.GetRequiredService<IBrandProperties>();
            _notificationService = _serviceProvider.GetRequiredService<IxleZo.Services.NotificationService.INotificationService>();
            _mapSurferLayersProvider = _serviceProvider.GetService<IMapSurferLayersProvider>();
            _layersService = _serviceProvider.GetService<ILayersService>();
            _pluginLoaderService = _serviceProvider.GetService<IPluginLoaderService>();
            _spoofingWindowService = _serviceProvider.GetService<ISpoofingWindowService>();
            _changeClusterServices = _serviceProvider.GetService<IxleZo.Services.ChangeClusterServices.IChangeClusterServices>();
            _scheduleImportServices = _serviceProvider.GetService<IScheduleImportServices>();
            // Handler runs every 10 minutes (0 h, 10 min, 0 s). Stopping it straight away keeps
            // version checks from running before Load has set up the owner window used by the
            // update dialogs.
            _updateAppTimer.InitTimer(UpdateAppTimerHandler, new TimeSpan(0, 10, 0));
            _updateAppTimer.Stop();
            // Provisional title. Load may replace it with the program name followed by a
            // server-provided title in parentheses.
            MainWindowTitle = _brandProperties.ProgramName;
            _progressHelper = _progressBarServiceFabric.CreateProgressBarService();
            CreateNewTaskCmd = ReactiveCommand.CreateFromTask<Window>(CreateNewTask);
            PluginMenuItems = new ObservableCollection<MenuItem>();
        }

        public MainFilterVM MainFilterVM => _mainFilterVM;

        public TasksVM TasksVM => _tasks;

        public IProgressBarService ProgressHelper => _progressHelper;

        /// <summary>
        /// Filled by UpdateAppTimerHandler with the result of the periodic check; UpdateApp passes
        /// it to RunUpdateApp.
        /// </summary>
        private VersionInfo _newAppVersion;
        public VersionInfo NewAppVersion
        {
            get => _newAppVersion;
            set => this.RaiseAndSetIfChanged(ref _newAppVersion, value);
        }
        private string _mainWindowTitle;
        public string MainWindowTitle
        {
            get => _mainWindowTitle;
            set => this.RaiseAndSetIfChanged(ref _mainWindowTitle, value);
        }

        private UserAvatarVM _userAvatarVM;
        public UserAvatarVM UserAvatarVM => _userAvatarVM;
        /// <summary>
        /// Read from the user provider on every get, so it stays current. LoadUserAvatar raises a
        /// change for it whenever the avatar view model reports a new FullName.
        /// </summary>
        public string FullUserName => _currentUserProvider.GetCurrentUser()?.FullName;

        public IxleZo.Services.NotificationService.INotificationService NotificationService => _notificationService;

        /// <summary>
        /// Set by Init. Used as the owner for dialogs and child windows and handed to child view
        /// models, so Init has to run before Load or any command that opens a window.
        /// </summary>
        private IWindowOwner _currentWindow;        


        private ObservableCollection<ActiveMapLayersRestAPI.Models.Rest.Layer> _serviceObjectsLayers;

        public ObservableCollection<ActiveMapLayersRestAPI.Models.Rest.Layer> ServiceObjectsLayers => _serviceObjectsLayers;

        private bool _showServiceObjectsLayer;

        public bool ShowServiceObjectsLayer => _showServiceObjectsLayer;

        #region Layers
        /// <summary>
        /// Layers window and its view model are created on the first OpenLayers call and kept.
        /// ReloadRestLayers also replaces _restLayersVM.
        /// </summary>
        private IxleZo.Controls.RestLayers.Views.RestLayersV _restLayersV;
        private RestLayersVM _restLayersVM;
        #endregion

        #region MapTasks
        /// <summary>
        /// Created on the first OpenMapTasks call and kept for the session; MapTasksWindowClosing
        /// hides it instead of letting it close.
        /// </summary>
        private MapTasksV _mapTasksWindow;
        public MapTasksV MapTasksWindow => _mapTasksWindow;
        private MapTasksVM _mapTasksVM;
        #endregion

        #region Commands

        public User User => _currentUserProvider.GetCurrentUser();
        private ICommand _openMapTasksCmd;
        private ICommand _exitCmd;
        private ReactiveCommand<Window, Unit> _reloadDictionaryesCmd;
        private ReactiveCommand<Unit, Unit> _startTemplateModeCmd;
        private ReactiveCommand<Window, Unit> _aboutCmd;
        private ReactiveCommand<Window, Unit> _mapSurferReportsShowCmd;
        private ReactiveCommand<Unit, Unit> _updateAppCmd;
        private ReactiveCommand<Unit, Unit> _exportToExcel;
        private ReactiveCommand<Unit, Unit> _openSettingsCmd;
        private ReactiveCommand<Unit, Unit> _importFromExcelCmd;        
        private ReactiveCommand<Unit, Unit> _openLoggerManagerCmd;        
        private ReactiveCommand<Unit, Unit> _openSchedulesCmd;        
        private ICommand _serviceObjectsOpenCmd;
        private ICommand _openLayersCmd;
        private ICommand _exportTemplateCmd;
        private ICommand _updateTaskFromExcelCmd;
        private ICommand _createLayerCmd;
        private ICommand _checkAllLoadedCommand;
        private ICommand _loadAllTaskCmd;
        private ICommand _importSchedules;
        private ICommand _changeClusterCmd;

                
        /// <summary>
        /// Delegates to the cluster service. Code that changes the cluster raises a change for this
        /// property afterwards, because the service does not notify through this view model.
        /// </summary>
        public CerebellumRestLib.Models.JSON.Entities.Cluster Cluster => _changeClusterServices.Cluster;

        /// <summary>
        /// Built in the constructor rather than lazily like the other commands. Its parameter is
        /// the window that owns the creation dialog.
        /// </summary>
        public ReactiveCommand<Window, Unit> CreateNewTaskCmd { get; init; }
        /// <summary>
        /// Filled by LoadPlugins with one entry per command-style plugin.
        /// </summary>
        public ObservableCollection<MenuItem> PluginMenuItems { get; }

        /// <summary>
        /// If a plugin has registered a replacement window with the spoofing service, that window
        /// is shown, owned by the main window. Otherwise a task creation view model is resolved,
        /// its map initialised, loaded with the current template flag, and shown modally over arg.
        /// Tasks are reloaded only when the dialog reports Result true. The view model is disposed
        /// in the inner finally even if the dialog throws. Any error is logged and shown over arg.
        /// </summary>
        public async Task CreateNewTask(Window arg)
        {
            try
            {
                var newWindow = _spoofingWindowService.GetNewWindow();
                if (newWindow == null)
                {
                    var taskCreationVM = _serviceProvider.GetRequiredService<TaskCreationVM>();
                    var view = new TaskCreationV();
                    // The map is initialised before Load, and the DataContext is assigned only
                    // after Load completes, so bindings attach to a loaded view model.
                    taskCreationVM.MapVM.Init();
                    await taskCreationVM.Load(TasksVM.Filter.IsTemplate, view);
                    view.DataContext = taskCreationVM;
                    try
                    {
                        await view.ShowDialog(arg);
                        if (taskCreationVM.Result)
                        {
                            await TasksVM.ReloadTasks(true);
                        }
                    }
                    finally
                    {
                        taskCreationVM.Dispose();
                    }
                }
                else
                {
                    // Owned by _currentWindow rather than by the arg window that the built-in
                    // dialog uses.
                    newWindow.ShowWindow(_currentWindow.GetWindow());
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in CreateNewTask");
                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, arg);
            }
        }

        /// <summary>
        /// Commands are built on first access through ??= and cached in their backing fields, so
        /// every later read returns the same instance.
        /// </summary>
        public ICommand OpenMapTasksCmd => _openMapTasksCmd ??= ReactiveCommand.CreateFromTask<Unit, Unit>(OpenMapTasks);
        private async Task<Unit> OpenMapTasks(Unit unit)
        {
            try
            {
                _logger.LogDebug("Open MapTasks");


                // The map window is created once and then reused. Later calls give a hidden window
                // a fresh view model and show it again, or bring it to the front.
                if (_mapTasksWindow == null)
                {

                    _mapTasksWindow = new MapTasksV();

                    // A fresh view model is built from the service provider and initialised with
                    // the owner before it becomes the DataContext and is loaded.
                    _mapTasksVM = new MapTasksVM(_serviceProvider);

                    _mapTasksVM.Init(_currentWindow);


                    _mapTasksWindow.DataContext = _mapTasksVM;
                    await _mapTasksVM.Load();
                    // The Closing handler is attached only here, because the window object is
                    // never recreated, so the handler is never subscribed twice.
                    _mapTasksWindow.Closing += MapTasksWindowClosing;
                    _mapTasksWindow.Show(_currentWindow.GetWindow());
                }
                else
                {
                    // A hidden window had its view model disposed by MapTasksWindowClosing, so a
                    // new one is built and loaded before the window is shown again.
                    if (_mapTasksWindow.IsVisible == false)
                    {
                        _mapTasksVM = new MapTasksVM(_serviceProvider);
                        _mapTasksVM.Init(_currentWindow);
                        _mapTasksWindow.DataContext = _mapTasksVM;
                        await _mapTasksVM.Load();

                        _mapTasksWindow.Show(_currentWindow.GetWindow());
                    }
                    else
                    {
                        _mapTasksWindow.Activate();
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged, not shown; the command still completes with
                // Unit.Default.
                _logger.LogError(e, "Error in OpenMapTasks");
            }
            return Unit.Default;
        }

        /// <summary>
        /// Cancelling the close keeps the window object alive for reuse. It is hidden, its owner is
        /// brought forward, and the current view model is disposed; OpenMapTasks builds a new view
        /// model the next time the window is shown.
        /// </summary>
        private void MapTasksWindowClosing(object sender, WindowClosingEventArgs e)
        {
            _mapTasksWindow.IsVisible = false;
            _mapTasksWindow.Owner?.Activate();
            e.Cancel = true;
            
            _mapTasksVM.Dispose();
        }

        /// <summary>
        /// The view passes the closeable target as the command parameter, and Exit simply closes
        /// it.
        /// </summary>
        public ICommand ExitCmd => _exitCmd ??= ReactiveCommand.Create<IWinCloseable>(Exit);

        private void Exit(IWinCloseable arg)
        {
            arg.Close();
        }

        public ReactiveCommand<Window, Unit> ReloadDictionaryesCmd => _reloadDictionaryesCmd ??= ReactiveCommand.CreateFromTask<Window>(ReloadDictionaries);
        /// <summary>
        /// Reloads server-side data in a fixed order: dictionaries, the user in the cluster
        /// service, map layers, the layer panel, the service-object menu, cached layer dictionary
        /// values, the filter, then the task list. It then rebuilds the current user profile from
        /// the fresh user info and reloads the avatar. A progress entry is shown throughout, and
        /// any failure is logged and shown over arg.
        /// </summary>
        public async Task ReloadDictionaries(Window arg)
        {
            _logger.LogDebug("Reload dictionaries");
            var loadTask = new UserTask(_progressHelper, _ls["GetDataProcess"]);
            try
            {
                _progressHelper.AddUserTask(loadTask);
                await _appDictionariesService.Reload();
                _changeClusterServices.ReloadUser();
                await _mapSurferLayersProvider.Load();
                ReloadRestLayers();
                SetServiceObjectLayerMenu();
                // Dropping cached layer dictionary values makes them get fetched again after the
                // dictionaries change.
                _serviceProvider.GetService<ILayersDictionaryesProvider>().ClearLayersDictionaryValues();
                await _tasks.Filter.ReloadFilter();
                await _tasks.ReloadTasks(true);


                // Пересоздание профиля пользователя
                var userInfo = _appDictionariesService.GetCurrentUserInfo();
                var user = _currentUserProvider.GetCurrentUser();
                // Triggers when the role differs, or when the two cluster lists differ in either
                // direction, compared by Id only. Example: user clusters {1,2} and server clusters
                // {1,2,3}. The first All passes, but the second fails on 3, so the list is
                // replaced and the cluster service re-selects the load cluster.
                if (user.Role != (UserRole)userInfo.RoleId ||
                    !user.AvailableClusters.All(w => userInfo.AvailableClusters.Any(q => q.Id == w.Id)) ||
                    !userInfo.AvailableClusters.All(w => user.AvailableClusters.Any(q => q.Id == w.Id)))
                {
                    // The new list is assigned before SetLoadCluster runs, and the Cluster change
                    // is raised after it, so bindings read the re-selected cluster.
                    user.AvailableClusters = userInfo.AvailableClusters;
                    _changeClusterServices.SetLoadCluster();
                    OnPropertyChanged(() => Cluster);
                }
                // The profile fields are copied on every reload, whether or not the check above
                // fired.
                user.AvailableClusters = userInfo.AvailableClusters;
                user.FullName = userInfo.Fio;
                user.Role = (UserRole)userInfo.RoleId;
                user.Tags = userInfo.Tags;
                user.UserType = userInfo.UserType;
                user.DepartamentId = userInfo.DepartmentId;
                // Awaited after the profile update so the avatar is loaded with the refreshed name
                // and role.
                await UserAvatarVM.Load(user, _taskFileCacheService.AvatarFileCacheFolder);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in ReloadDictionaries");
                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, arg);
            }
            finally
            {
                // Runs on both success and failure, so the progress entry never outlives the
                // reload.
                _progressHelper.RemoveUserTask(loadTask);
            }
        }
        public ReactiveCommand<Unit, Unit> StartTemplateModeCmd => _startTemplateModeCmd ??= ReactiveCommand.Create(StartTemplateMode);
        /// <summary>
        /// Only switches into template mode. If the filter is already in template mode, nothing
        /// happens.
        /// </summary>
        private void StartTemplateMode()
        {
            if (TasksVM.Filter.IsTemplate == false)
            {
                TasksVM.Filter.IsTemplate = !TasksVM.Filter.IsTemplate;
                // ReactiveCommand.Execute returns a cold observable, so Subscribe is what actually
                // runs the filter command.
                TasksVM.Filter.ApplyFilterCmd.Execute().Subscribe();
            }
        }

        public ReactiveCommand<Window, Unit> AboutCmd => _aboutCmd ??= ReactiveCommand.Create<Window>(About);
        /// <summary>
        /// The dialog's task is not awaited, so the command finishes as soon as the About window
        /// opens.
        /// </summary>
        private void About(Window arg)
        {
            var aboutVM = new AboutBoxVM(_serviceProvider);
            var about = new AboutBoxV();
            aboutVM.Init(about);
            about.DataContext = aboutVM;
            about.ShowDialog(arg);
        }

        public ReactiveCommand<Window, Unit> MapSurferReportsShowCmd => _mapSurferReportsShowCmd ??=
           ReactiveCommand.CreateFromTask<Window>(MapSurferReportsShow);

        /// <summary>
        /// The report view model is created before the try so that finally can call CloseWS on
        /// every path, including a failed Load or a dialog error.
        /// </summary>
        private async Task MapSurferReportsShow(Window view)
        {
            _logger.LogInformation("MapSurfer reports show");
            var reportVM = new MapSurferReportGeneratorVM(_serviceProvider);
            try
            {
                var reportV = new MapSurferReportGenerator();
                reportV.DataContext = reportVM;
                // Loaded with a new, unset ReportFilters before the modal dialog opens.
                await reportVM.Load(new ReportFilters());
                await reportV.ShowDialog(view);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in MapSurferReportsShow");
                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, view);
            }
            finally
            {
                reportVM.CloseWS();
            }
        }

        public ReactiveCommand<Unit, Unit> UpdateAppCmd => _updateAppCmd ??= ReactiveCommand.CreateFromTask(UpdateApp);
        /// <summary>
        /// Uses whatever version the periodic check last stored in NewAppVersion; RunUpdateApp
        /// reads its NewVersion for the prompt and the download.
        /// </summary>
        private async Task UpdateApp()
        {
            _logger.LogInformation("UpdateApp");
            await RunUpdateApp(NewAppVersion);
        }

        /// <summary>
        /// Export runs entirely inside TasksVM; this command only forwards to it.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ExportToExcelCmd => _exportToExcel ??=
            ReactiveCommand.CreateFromTask(x => _tasks.ExportToExcel());


        public ReactiveCommand<Unit, Unit> OpenSettingsCmd => _openSettingsCmd ??= ReactiveCommand.Create(OpenSettings);
        /// <summary>
        /// Made with ReactiveCommand.Create around an async void method, so the command finishes as
        /// soon as the settings dialog opens rather than when it closes.
        /// </summary>
        private async void OpenSettings()
        {
            _logger.LogInformation("OpenSettings");
            var settVM = new SettingsVM(_serviceProvider);
            var settV = new SettingsV();
            settV.DataContext = settVM;
            settVM.Init(settV);
            await settV.ShowDialog(_currentWindow.GetWindow());
        }



        public ReactiveCommand<Unit, Unit> ImportFromExcelCmd => _importFromExcelCmd ??= ReactiveCommand.CreateFromTask(ImportFromExcel);

        /// <summary>
        /// Flow: pick an .xlsx file, load it into a preview table, and let the user confirm the
        /// field matching in a modal dialog. The confirmed rows are then imported for the selected
        /// organisation. If import errors come back they are shown; otherwise the task list is
        /// reloaded. The progress entry is added only after a file is chosen.
        /// </summary>
        private async Task ImportFromExcel()
        {
            var cts = new CancellationTokenSource();
            var taskDescription = new UserTask(_progressHelper, _ls.Localize("GetDataProcess"), cts);
            try
            {
                var fileName = await _dialogOpenService.OpenFileDialog(true, "*.xlsx", "MS Excel");

                // A null result from the file dialog ends the command with no progress entry
                // shown.
                if (fileName == null)
                    return;
                _progressHelper.AddUserTask(taskDescription);
                string path = fileName.FirstOrDefault();
                // An empty selection or an empty first path also stops here; finally removes the
                // progress entry that was just added.
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                var importExcelService = _serviceProvider.GetRequiredService<IImportExcelService>();
                var previewTable = _serviceProvider.GetRequiredService<IExcelImportPreviewTableVMFabric>()
                    .GetPreviewTableVM();
                var view = new ExcelImportPreviewTableV();
                view.DataContext = previewTable;
                await previewTable.LoadTasksFromExcel(path);
                // The progress entry is cleared before the modal preview opens, so it is not shown
                // while the user reviews the table.
                _progressHelper.RemoveUserTask(taskDescription);
                _progressHelper.RemoveUserTask(taskDescription);
                var result = await view.ShowDialog<bool>(_currentWindow.GetWindow());
                if (!result)
                    return;

                // Passes the preview's rows, column matches, geometry-field matches, the owner
                // window and the organisation Id picked in the preview.
                await importExcelService.ImportTasksFromExcel(
                    previewTable.AllData,
                    previewTable.MatchedFields,
                    previewTable.MatchedGeomFields,
                    _currentWindow.GetWindow(),
                    previewTable.SelectedOrganisation.Id,
                    ProgressHelper,
                    false);

                // The task list is reloaded only when the import reported no errors. When errors
                // are present, only the error list is shown.
                if (!String.IsNullOrWhiteSpace(importExcelService.Errors))
                {
                    await _dialogOpenService.ShowErrors(_currentWindow.GetWindow(), importExcelService.Errors);
                }
                else
                {
                    await _tasks.ReloadTasks(true);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in ImportFromExcel");
                _progressHelper.RemoveUserTask(taskDescription);
                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _currentWindow.GetWindow());

            }
            finally
            {
                // Also covers the early returns above.
                _progressHelper.RemoveUserTask(taskDescription);
            }
        }        

        public ReactiveCommand<Unit, Unit> OpenLoggerManagerCmd => _openLoggerManagerCmd ??= ReactiveCommand.Create(OpenLoggerManager);
        /// <summary>
        /// Opened as a non-modal window with no owner, so it can stay open next to the main window.
        /// </summary>
        private void OpenLoggerManager()
        {
            var vm = _serviceProvider.GetService<LoggerManagerVM>();
            new LoggerManagerView { DataContext = vm }.Show();
        }

        /// <summary>
        /// Bound by the view. Load raises a change for it once the user is known.
        /// </summary>
        public bool OpenSchedulesCmdVisible => CanOpenSchedules();

        public ReactiveCommand<Unit, Unit> OpenSchedulesCmd => _openSchedulesCmd ??= ReactiveCommand.CreateFromTask(OpenSchedules);
        /// <summary>
        /// A missing user gives false. Otherwise only the seven roles listed may open schedules.
        /// </summary>
        private bool CanOpenSchedules()
        {
            var user = _currentUserProvider.GetCurrentUser();
            if (user is null)
                return false;
            return user.Role == UserRole.PositionHolder || user.Role == UserRole.EquipmentManager || user.Role == UserRole.MasterOGM || user.Role == UserRole.ICWorker || user.Role == UserRole.ICChief || user.Role == UserRole.Dispatcher || user.Role == UserRole.Executor;
        }
        /// <summary>
        /// Checks the role again because the command itself has no CanExecute, and ImportSchedules
        /// also calls this method directly. The list view model is built with its dependencies,
        /// loaded with the progress entry visible, then shown modally over the main window. It is
        /// disposed afterwards in every case.
        /// </summary>
        private async Task OpenSchedules()
        {
            if (!CanOpenSchedules()) return;
            var loadTask = new UserTask(_progressHelper, _ls.Loc("Loading"));
            // Declared outside the try so the finally block can dispose whatever instance got
            // created.
            ScheduleListVM scheduleVM = null;
            try
            {
                var scheduleV = new ScheduleListV();
                scheduleVM = new ScheduleListVM(_serviceProvider, _ls, _dialogOpenService, _appDictionariesService, _serviceProvider.GetService<ITasksServiceV2>(), _serviceProvider.GetService<ITaskCreationWindowFabric>(), _serviceProvider.GetService<ITaskModelFabric>(), _currentUserProvider, _progressBarServiceFabric, _serviceProvider.GetService<ISchedulesStat>(), _tasks, _settingsManagerService, true);
                _progressHelper.AddUserTask(loadTask);
                await scheduleVM.Load(_serviceProvider.GetService<ILogger<ScheduleFilterVM>>(), _serviceProvider.GetService<ITimeService>(), _currentWindow);
                scheduleV.DataContext = scheduleVM;
                // The progress entry is removed before the modal dialog, so it does not stay
                // visible while the schedules window is open.
                _progressHelper.RemoveUserTask(loadTask);
                await scheduleV.ShowDialog(_currentWindow.GetWindow());
            }
            catch (Exception e)
            {
                _progressHelper.RemoveUserTask(loadTask);
                _logger.LogError(e, $"Error in {nameof(OpenSchedules)} {e.Message}{Environment.NewLine}{e.StackTrace}");
                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _currentWindow.GetWindow());
            }
            finally
            {
                _progressHelper.RemoveUserTask(loadTask);
                // The view model is disposed after the modal dialog closes or an error occurs.
                scheduleVM?.Dispose();
            }
        }

        public ICommand ServiceObjectsOpenCmd => _serviceObjectsOpenCmd ??=
          ReactiveCommand.CreateFromTask<object>(ServiceObjectsOpen);

        /// <summary>
        /// Acts only when the parameter is a Layer; any other parameter is ignored. Errors are
        /// shown over the main window without being logged.
        /// </summary>
        private async Task ServiceObjectsOpen(object obj)
        {
            try
            {
                if (obj is Layer layer)
                {
                    await _dialogOpenService.ShowLayerObjectsWindow(layer.Id);
                }
            }
            catch (Exception e)
            {
                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _currentWindow.GetWindow());
            }
        }

        public ICommand OpenLayersCmd => _openLayersCmd ??= ReactiveCommand.Create(OpenLayers);
        /// <summary>
        /// On the first call the window is created and shown, then the visibility check below finds
        /// it visible and activates it. On later calls a hidden window is shown again and a visible
        /// one is brought to the front.
        /// </summary>
        private void OpenLayers()
        {
            _logger.LogDebug("Open MapTasks");

            try
            {
                if (_restLayersV == null)
                {
                    _restLayersV = new IxleZo.Controls.RestLayers.Views.RestLayersV();
                    _restLayersVM = _serviceProvider.GetRequiredService<RestLayersVM>();
                    _restLayersV.DataContext = _restLayersVM;
                    // Like the map tasks window, the layers window is hidden on close; this
                    // handler is attached once because the window is created once.
                    _restLayersV.Closing += RestLayersVClosing;
                    _restLayersV.Show(_currentWindow.GetWindow());
                }
                if (!_restLayersV.IsVisible)
                {
                    _restLayersV.Show(_currentWindow.GetWindow());
                }
                else
                {
                    _restLayersV.Activate();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in OpenLayers");
            }
        }

        /// <summary>
        /// Cancels the close and hides the window. Unlike the map tasks handler, it leaves the view
        /// model alive, so reopening shows the same state.
        /// </summary>
        private void RestLayersVClosing(object sender, WindowClosingEventArgs e)
        {
            _restLayersV.IsVisible = false;
            _restLayersV.Owner?.Activate();
            e.Cancel = true;
        }

        public ICommand ExportTemplateCmd => _exportTemplateCmd ??= ReactiveCommand.CreateFromTask(GetExcelTemplate);
        /// <summary>
        /// Saves the import template through ExcelTemplateService, passing the token of the same
        /// CancellationTokenSource that was given to the progress entry. Failures are logged, then
        /// shown with the import-error caption and the exception message.
        /// </summary>
        private async Task GetExcelTemplate()
        {
            var cts = new CancellationTokenSource();
            var taskDescription = new UserTask(_progressHelper, _ls.Localize("GetDataProcess"), cts);
            try
            {
                _progressHelper.AddUserTask(taskDescription);
                var templateService = _serviceProvider.GetRequiredService<ExcelTemplateService>();
                await templateService.SaveExcelTemplate(cts.Token);
            }
            catch (Exception e)
            {
                _logger.LogError("Error in GetExcelTemplate. " + e.Message + Environment.NewLine + e.StackTrace);
                _progressHelper.RemoveUserTask(taskDescription);

                await _dialogOpenService.Show(_ls["ImportExcelError"] + Environment.NewLine + e.Message,
                    _ls["ImportExcelTitle"],
                    EMessageBoxButton.OK,
                    EMessageBoxImage.Error, _currentWindow.GetWindow());
            }
            finally
            {
                _progressHelper.RemoveUserTask(taskDescription);
            }
        }

        public ICommand UpdateTaskFromExcelCmd => _updateTaskFromExcelCmd ??= ReactiveCommand.CreateFromTask(UpdateTaskFromExcel);

        /// <summary>
        /// Same preview-and-confirm flow as ImportFromExcel, but the preview table is requested
        /// with false, and existing tasks are updated instead of created. ResetEmptyFields is taken
        /// from the preview. The task list is reloaded after every confirmed update; no error list
        /// is checked here.
        /// </summary>
        private async Task UpdateTaskFromExcel()
        {
            var cts = new CancellationTokenSource();
            var taskDescription = new UserTask(_progressHelper, _ls.Localize("GetDataProcess"), cts);
            try
            {
                var fileName = await _dialogOpenService.OpenFileDialog(true, "*.xlsx", "MS Excel");
                if (fileName == null)
                    return;
                _progressHelper.AddUserTask(taskDescription);
                string path = fileName.FirstOrDefault();
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                var previewTable = _serviceProvider.GetRequiredService<IExcelImportPreviewTableVMFabric>()
                    .GetPreviewTableVM(false);
                var view = new ExcelImportPreviewTableV();
                view.DataContext = previewTable;
                await previewTable.LoadTasksFromExcel(path);

                // The progress entry is cleared before the modal preview so it is hidden while the
                // user reviews.
                _progressHelper.RemoveUserTask(taskDescription);
                var result = await view.ShowDialog<bool>(_currentWindow.GetWindow());
                if (!result)
                    return;

                // The import service is resolved only after the user confirms, so cancelling the
                // preview never creates it.
                var importExcelService = _serviceProvider.GetRequiredService<IImportExcelService>();
                await importExcelService.UpdateTasksFromExcel(previewTable.AllData,
                    previewTable.MatchedFields,
                    previewTable.MatchedGeomFields,
                    _currentWindow.GetWindow(), ProgressHelper, previewTable.ResetEmptyFields);
                await _tasks.ReloadTasks(true);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in UpdateTaskFromExcel");
                _progressHelper.RemoveUserTask(taskDescription);
                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _currentWindow.GetWindow());

            }
            finally
            {
                _progressHelper.RemoveUserTask(taskDescription);
            }
        }

        /// <summary>
        /// CanExecute is recomputed whenever a change for User is raised; Load raises one once the
        /// user is known.
        /// </summary>
        public ICommand CreateLayerCmd => _createLayerCmd ??= ReactiveCommand.CreateFromTask(CreateLayer,
                this.WhenAny(w => w.User, _ => CanCreateLayer()));
        /// <summary>
        /// Only system administrators, equipment managers and MasterOGM users may create a layer. A
        /// null user fails all three comparisons.
        /// </summary>
        private bool CanCreateLayer()
        {
            return (User?.Role == UserRole.SystemAdministrator ||
                   User?.Role == UserRole.EquipmentManager ||
                   User?.Role == UserRole.MasterOGM);
        }
        /// <summary>
        /// Creates a layer from an .xlsx file in stages. A preview view model is loaded with the
        /// file and shown modally. Its rows are converted to features with a progress bar. If
        /// conversion reported errors, only those are shown; otherwise each feature is uploaded to
        /// the new layer one at a time. The finally block always reloads the layer data afterwards.
        /// </summary>
        private async Task CreateLayer()
        {
            var view = new PreviewTableV();
            try
            {
                var fileName = await _dialogOpenService.OpenFileDialog(false, "*.xlsx", "MS Excel");

                if (fileName == null)
                    return;

                var excelServiceObjectsService = _serviceProvider.GetService<ILayerObjectsImportService>();

                // The preview view model gets its own progress service and is built with
                // createLayer: true.
                var vm = new PreviewTableVM(
                    null,
                    _ls,
                    excelServiceObjectsService,
                    _progressBarServiceFabric.CreateProgressBarService(),
                    _layersService,
                    _dialogOpenService,
                    _appDictionariesService,
                    _currentUserProvider,
                    _changeClusterServices, createLayer: true);
                var loadTask = new UserTask(_progressHelper, _ls.Loc("GetDataProcess"));

                try
                {
                    _progressHelper.AddUserTask(loadTask);
                    view.DataContext = vm;
                    // When Load returns false the command stops silently. The inner finally
                    // removes the progress entry, and the outer finally still reloads the layers.
                    if (!await vm.Load(fileName.FirstOrDefault()))
                    {
                        return;
                    }
                }
                finally
                {
                    _progressHelper.RemoveUserTask(loadTask);
                }

                // Dialog failures are handled here rather than by the outer catch: the view is
                // closed, the error logged and shown, and the method returns.
                try
                {
                    var result = await view.ShowDialog<bool>(_currentWindow.GetWindow());
                    if (!result)
                        return;
                }
                catch (Exception e)
                {
                    view.Close();
                    _logger.LogError(e, "Error in CreateLayer");
                    await _dialogOpenService.Show(e.Message, "", EMessageBoxButton.OK, EMessageBoxImage.Error, _currentWindow.GetWindow());
                    return;
                }

                var processRowsTask = new UserTask(_progressHelper, _ls.Loc("ProcessingRows"));

                List<Feature> features;
                try
                {
                    _progressHelper.AddUserTask(processRowsTask);
                    // Progress<int> reports the number of rows processed. Example: 50 of RowCount
                    // 200 gives the caption "50/200" and a progress of 0.25. A null result means
                    // conversion was abandoned, and the method returns.
                    features = await vm.GetLayerObjects(new Progress<int>(count =>
                    {
                        processRowsTask.Caption = $"{_ls.Loc("ProcessingRows")} {count}/{vm.RowCount} ...";
                        processRowsTask.Progress = count / (double)vm.RowCount;
                    }));
                    _progressHelper.RemoveUserTask(processRowsTask);

                    if (features == null)
                        return;
                }
                catch
                {
                    _progressHelper.RemoveUserTask(processRowsTask);
                    throw;
                }

                // When row conversion reported errors, no feature is uploaded; the user sees only
                // the error list.
                if (excelServiceObjectsService.Errors?.Length > 0)
                {
                    await _dialogOpenService.ShowErrors(_currentWindow.GetWindow(), excelServiceObjectsService.Errors,
                        _ls.Loc("CreatingLayerObjects"),
                        _ls.Loc("ErrorCreatingLayerObjects") + "\n" + _ls.Loc("ImportExcelErrorText2"));
                }
                else
                {
                    // created counts successful uploads, and errors collects per-feature messages
                    // so a single bad feature does not stop the rest.
                    int created = 0;
                    var errors = new StringBuilder();
                    var cts = new CancellationTokenSource();
                    var importTask = new UserTask(_progressHelper, _ls.Loc("GetDataProcess"), cts);
                    
                    _progressHelper.AddUserTask(importTask);

                    foreach (var feature in features)
                    {
                        try
                        {
                            // Cancellation through the progress entry's token source is checked
                            // before each upload, so it stops at the next feature rather than
                            // mid-request.
                            if (cts.IsCancellationRequested)
                                break;
                            // One-based position for the caption and progress. Example: the third
                            // of ten features gives 3 and a progress of 0.3.
                            var count = features.IndexOf(feature) + 1;
                            importTask.Caption = _ls.Localize("ImportLayerObjectsProgress",
                                count,
                                features.Count());
                            importTask.Progress = count / (double)features.Count();
                            await _layersService.AddFeature(vm.LayerId, feature);
                            created++;
                        }
                        catch(ActiveMapLayersRestAPI.Helpers.WebException ex) when (ex.StatusCode == HttpStatusCode.BadGateway || ex.StatusCode == HttpStatusCode.GatewayTimeout)
                        {
                            _progressHelper.RemoveUserTask(importTask);
                            await _dialogOpenService.Show(
                                ex.Message,
                                _ls.Loc("ObjectsImport"),
                                EMessageBoxButton.OK,
                                EMessageBoxImage.Error,
                                _currentWindow.GetWindow());
                            break;

                        }
                        catch (Exception e)
                        {
                            errors.AppendLine(e.Message);
                        }
                    }
                    _progressHelper.RemoveUserTask(importTask);

                    // Summary of created versus total, e.g. 8 of 10. Errors add a follow-up line
                    // and go to the error list. A clean run shows an information box and then
                    // opens the new layer's objects window.
                    var msg = _ls.Localize("CreatedLayerObjects", created, features.Count());

                    if (errors.Length > 0)
                    {
                        msg += "\n" + _ls.Loc("ImportExcelErrorText2");
                        await _dialogOpenService.ShowErrors(_currentWindow.GetWindow(), errors.ToString(),
                            _ls.Loc("CreatingLayerObjects"),
                            msg);
                    }
                    else
                    {
                        await _dialogOpenService.Show(
                            msg,
                            _ls.Loc("CreatingLayerObjects"),
                            EMessageBoxButton.OK,
                            EMessageBoxImage.Information,
                            _currentWindow.GetWindow());
                        await _dialogOpenService.ShowLayerObjectsWindow(vm.LayerId);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in CreateLayer");
                await _dialogOpenService.Show(e.Message, "", EMessageBoxButton.OK, EMessageBoxImage.Error, _currentWindow.GetWindow());
            }
            finally
            {
                // что б загрузилась таблица, wms, и справочники 
                await Task.Delay(1000);
                // Runs on every exit path, including early returns and cancelled dialogs, so map
                // layers, the layer panel and the service-object menu are refreshed after any
                // attempt.
                await _mapSurferLayersProvider.Load();
                ReloadRestLayers();
                SetServiceObjectLayerMenu();
            }
        }

        public ICommand CheckAllLoadedCommand => _checkAllLoadedCommand ??= ReactiveCommand.Create(CheckAllLoaded);
        /// <summary>
        /// Marks only the tasks already loaded into TasksVM.Tasks; pages not yet fetched are not
        /// affected.
        /// </summary>
        private void CheckAllLoaded()
        {
            foreach (var task in TasksVM.Tasks)
            {
                task.IsChecked = true;
            }
        }

        /// <summary>
        /// CanExecute is recomputed whenever TasksVM or its TotalTasks value changes.
        /// </summary>
        public ICommand LoadAllTaskCmd => _loadAllTaskCmd ??= ReactiveCommand.CreateFromTask(LoadAllTask,
                            this.WhenAny(w => w.TasksVM, w => w.TasksVM.TotalTasks, (_, _) => CanLoadAllTask()));

        /// <summary>
        /// Strict limit: 9,999 total tasks allows loading everything, while 10,000 or more disables
        /// the command.
        /// </summary>
        private bool CanLoadAllTask()
        {
            return TasksVM != null && TasksVM.TotalTasks < 10000;
        }

        /// <summary>
        /// Checks the limit again and asks for confirmation. It then fetches pages until TasksVM
        /// reports everything loaded. The UserTask is disposed by using when the method returns,
        /// after finally has removed it from the progress service.
        /// </summary>
        private async Task LoadAllTask()
        {
            _logger.LogInformation("Load all tasks");

            if (!CanLoadAllTask()) return;

            var result = await _dialogOpenService.Show(
                                _ls["DownloadAllTasksText"],
                                _ls["DownloadAllTasksTitle"],
                                EMessageBoxButton.YesNo,
                                EMessageBoxImage.Question, _currentWindow.GetWindow());

            if (result == EMessageBoxResult.No) return;

            using var taskProc = new UserTask(_progressHelper, _ls["GetDataProcess"]);
            try
            {
                _progressHelper.AddUserTask(taskProc);
                while (!TasksVM.IsAllLoaded)
                {
                    await TasksVM.LoadNextTasksAsync();
                }
            }
            finally
            {
                _progressHelper.RemoveUserTask(taskProc);
            }
        }

        /// <summary>
        /// CanExecute is recomputed whenever a change for User is raised.
        /// </summary>
        public ICommand ImportSсhedulesCmd => _importSchedules ??= ReactiveCommand.CreateFromTask<Window>(ImportSchedules,
                this.WhenAny(w => w.User, _ => CanImportSchedules()));
        /// <summary>
        /// Any known user may import schedules except ICWorker and Executor; a null user may not.
        /// </summary>
        private bool CanImportSchedules()
        {
            return User!=null && (User.Role != UserRole.ICWorker && User.Role!=UserRole.Executor);
        }

        /// <summary>
        /// Imports only the first selected file. When the import service reports success, the
        /// schedules window opens through OpenSchedules, which applies its own role check. Errors
        /// are logged and shown over the given window.
        /// </summary>
        public async Task ImportSchedules(Window window)
        {
            try
            {
                _logger.LogDebug("Import schedules");
                
                var fileName = await _dialogOpenService.OpenFileDialog(false, "*.xlsx", "MS Excel");

                if (fileName == null) return;
                
                var import = await _scheduleImportServices.ImportSchedules(fileName[0], ProgressHelper, window);

                if (import) await OpenSchedules();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in ImportSchedules");
                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
            }
        }

        public ICommand ChangeClusterCmd => _changeClusterCmd ??= ReactiveCommand.CreateFromTask<Window>(ChangeCluster);

        /// <summary>
        /// Nothing happens unless the cluster service reports a change. Dictionaries are reloaded
        /// first, including the task list. The filter and capabilities are then rebuilt from the
        /// new cluster's organisations and users, notifications reconnect, and bindings are told
        /// the cluster changed.
        /// </summary>
        private async Task ChangeCluster(Window obj)
        {
            if (await _changeClusterServices.ChangeCluster()) 
            {
                await ReloadDictionaries(obj);
                await _mainFilterVM.ReloadFilter();
                await _capabilityService.Initialize(_appDictionariesService.GetOrganisations(), _appDictionariesService.GetDepUsers());
                NotificationService.ReConnect();
                OnPropertyChanged(() => Cluster);
            }
        }

        #endregion

        /// <summary>
        /// Must be called before Load, because Load and most commands use the owner window stored
        /// here.
        /// </summary>
        public void Init(IWindowOwner owner)
        {
            _currentWindow = owner;
        }

        /// <summary>
        /// Startup sequence, in order: clusters, then the user and load cluster, then dictionaries.
        /// Tasks need the owner window and the progress service. Capabilities need the
        /// organisations and users the dictionaries provide. Notifications connect only after tasks
        /// and filter exist, and plugins are downloaded before they are loaded. Errors are logged
        /// and rethrown to the caller, and the progress entry is removed in every case.
        /// </summary>
        public async Task Load()
        {
            var loadTask = new UserTask(_progressHelper, _ls["GetDataProcess"]);
            try
            {
                _progressHelper.AddUserTask(loadTask);
                                
                await _appDictionariesService.ReloadClusters();
                _changeClusterServices.ReloadUser();
                // The load cluster is chosen after clusters and the user are reloaded, and before
                // the dictionaries that depend on it.
                _changeClusterServices.SetLoadCluster();
                await _appDictionariesService.Reload();
                await _tasks.Load(_currentWindow, _progressHelper);
                _mainFilterVM.Init(_currentWindow);

                await _capabilityService.Initialize(_appDictionariesService.GetOrganisations(), _appDictionariesService.GetDepUsers());
                var settings = _settingsManagerService.GetSettings();
                _fileCacheCleanerService.Start(_taskFileCacheService.CacheFolder, settings.TaskCache);

                // Started only once the initial load reaches this point. With the 10-minute
                // interval, the first background check follows about 10 minutes later.
                _updateAppTimer.Start();

                // пересоздаем пользователя из user.json, на случай обновления приложения с старой версии
                var userProvider = _serviceProvider.GetRequiredService<ICurrentUserProvider>();
                var mapSurferUserProvider = _serviceProvider.GetRequiredService<IMapSurferUserProvider>();
                try
                {
                    var mUser = userProvider.GetCurrentUser();
                    // Builds MapSurfer credentials from the stored user, with Ttl set to
                    // int.MaxValue and LastUpdate set to now. A failure here is only logged, so
                    // startup continues without it.
                    var authInfo = new AuthInfo()
                    {
                        LastUpdate = DateTime.Now,
                        Login = mUser.Username,
                        Password = mUser.Password,
                        Token = mUser.Token,
                        Ttl = int.MaxValue,
                        Url = mUser.Uri.ToString()
                    };
                    mapSurferUserProvider.UpdateUser(authInfo, _ls.GetLang());
                }
                catch (Exception e)
                {
                    _logger.LogError(e, e.Message + Environment.NewLine + e.StackTrace);
                }

                // Запускаем уведомления
                NotificationService.Connect(_tasks, MainFilterVM, _progressHelper, _currentWindow);
                // Raised after Connect so any binding that read the service earlier refreshes.
                this.RaisePropertyChanged(nameof(NotificationService));

                await LoadUserAvatar();

                await _mapSurferLayersProvider.Load();
                ReloadRestLayers();

                SetServiceObjectLayerMenu();

                var mapSurferSettingsService = _serviceProvider.GetService<IMapSurferSettingsService>();
                var mapSurferSettings = await mapSurferSettingsService.GetMapSurferSettings();

                // A null settings object or a blank title leaves just the program name. Otherwise,
                // with program name "App" and title "North", the title becomes "App (North)".
                MainWindowTitle = string.IsNullOrWhiteSpace(mapSurferSettings?.Title) ?
                    _brandProperties.ProgramName : _brandProperties.ProgramName + " (" + mapSurferSettings?.Title + ")";

                await _mainFilterVM.ReloadFilter();

                // Download errors are only logged, so loading still goes ahead with whatever
                // plugins are already present.
                await DownloadPlugins();
                await LoadPlugins();

                _serviceProvider.GetRequiredService<IClipboardService>().Start();

                // These properties depend on the current user, so they are refreshed at the end,
                // once the user and cluster are settled.
                this.RaisePropertyChanged(nameof(OpenSchedulesCmdVisible));
                this.RaisePropertyChanged(nameof(User));
                OnPropertyChanged(() => Cluster);
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message + Environment.NewLine + e.StackTrace);
                throw;
            }
            finally
            {
                _progressHelper.RemoveUserTask(loadTask);
            }
        }

        /// <summary>
        /// Public entry for an immediate check. A null result means no newer version and nothing
        /// happens; otherwise the user is prompted at once.
        /// </summary>
        public async Task CheckAndUpdateVersion()
        {
            var version = await CheckVersion();
            if (version != null)
            {
                await RunUpdateApp(version);
            }
        }

        /// <summary>
        /// Timer callback, declared async void because it is an event handler. Exceptions are
        /// caught here so a failed check only gets logged. The result, possibly null, replaces
        /// NewAppVersion.
        /// </summary>
        private async void UpdateAppTimerHandler(object? sender, EventArgs e)
        {
            try
            {
                NewAppVersion = await CheckVersion();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in UpdateAppTimerHandler");
            }
        }

        private async Task<VersionInfo> CheckVersion()
        {
            _logger.LogInformation("CheckVersion");
            var thisApp = Assembly.GetExecutingAssembly().GetName();
            // Compares the server's version against the version of the executing assembly.
            return await _appUpdaterService.CheckVersion(thisApp.Version);
        }

        /// <summary>
        /// Asks the user to confirm the named version. If they agree, the package is downloaded
        /// with progress, unpacked, and the updater run. The main window is then closed. A null
        /// download path skips the install and just removes the progress entry. Failures remove it,
        /// are logged, and are shown.
        /// </summary>
        private async Task RunUpdateApp(VersionInfo version)
        {
            var result = await _dialogOpenService.Show(
                string.Format(_ls["QuestionAppUpdate"], version.NewVersion),
                "Обновление",
                EMessageBoxButton.YesNo,
                EMessageBoxImage.Question, _currentWindow.GetWindow());
            if (result == EMessageBoxResult.Yes)
            {
                var downloadTask = new UserTask(_progressHelper, string.Format(_ls["ProgressUploadDownloadFileName"], version.NewVersion));
                try
                {
                    _progressHelper.AddUserTask(downloadTask);

                    var updatePath = await _appUpdaterService.DownloadUpdatePackage(version.NewVersion, new Progress<double>((percent) =>
                    {
                        // percent is a fraction: 0.42 logs "42% downloaded" and sets the progress
                        // bar to 0.42.
                        _logger.LogTrace($"{percent * 100}% downloaded");
                        downloadTask.Progress = percent;
                    }));

                    // Progress is reset and the caption switched, so the same entry now reports
                    // the install step.
                    downloadTask.Progress = 0;
                    downloadTask.Caption = _ls["RunAppUpdate"];

                    if (updatePath != null)
                    {
                        updatePath = _appUpdaterService.UnPackTarArchive(updatePath);
                        _appUpdaterService.RunUpdate(updatePath, version);
                        _currentWindow.GetWindow().Close();
                    }
            
                    _progressHelper.RemoveUserTask(downloadTask);
                }
                catch (Exception e)
                {
                    _progressHelper.RemoveUserTask(downloadTask);
                    _logger.LogError(e, "Error in UpdateAppTimerHandler");
                    await _dialogOpenService.Show(_ls["Error"] + ":" + e.Message, _ls["Error"],
                        EMessageBoxButton.OK,
                        EMessageBoxImage.Error, _currentWindow.GetWindow());
                }
            }
        }

        /// <summary>
        /// On the first call the avatar view model is resolved, announced, and subscribed once,
        /// forwarding FullName changes as FullUserName changes. On later calls the existing avatar
        /// is removed first. Either way it is then loaded for the current user from the avatar
        /// cache folder.
        /// </summary>
        private async Task LoadUserAvatar()
        {
            if (UserAvatarVM != null)
            {
                UserAvatarVM.RemoveAvatar();
            }

            if (UserAvatarVM == null)
            {
                _userAvatarVM = _serviceProvider.GetService<UserAvatarVM>();
                this.RaisePropertyChanged(nameof(UserAvatarVM));
                //пересылаем запрос изменения ФИО на главное окно для перехвата в ViewModel
                _userAvatarVM.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(UserAvatarVM.FullName))
                    {
                        this.RaisePropertyChanged(nameof(FullUserName));
                    }
                };
            }
            var user = _currentUserProvider.GetCurrentUser();
            var taskFileCacheService = _serviceProvider.GetRequiredService<ITaskFileCacheService>();


            await UserAvatarVM.Load(user, taskFileCacheService.AvatarFileCacheFolder);
        }

        /// <summary>
        /// Saves the checked state of the current layer list, which is null on the first call. It
        /// then takes the RestLayersVM the container returns, loads it, and reapplies the saved
        /// selection.
        /// </summary>
        private void ReloadRestLayers()
        {
            // сохраняем отмеченные в списке слои перед перезагрузкой списка
            var savedLayers = _restLayersVM?.DisableLayers();

            //перезагрузка списка слоёв на панели
            _restLayersVM = _serviceProvider.GetRequiredService<RestLayersVM>();
            _restLayersVM.Load();
            _restLayersVM.SetCheckLayers(savedLayers);
        }

        #region PluginLoader

        /// <summary>
        /// The plugin list comes from the server configuration; a missing configuration node passes
        /// null. The user's URI host and the ".tar" extension are passed along with the running
        /// assembly's version. Errors are only logged so startup continues.
        /// </summary>
        private async Task DownloadPlugins()
        {
            try
            {
                _logger.LogDebug("Download plugin");
                var downloadPluginService = _serviceProvider.GetService<IPluginDownloadService>();
                var cerebellumConfigurationProvider = _serviceProvider.GetService<ICerebellumConfigurationProvider>();
                var config = await cerebellumConfigurationProvider.GetCerebellumConfig();
                var exeVersion = Assembly.GetExecutingAssembly().GetName().Version;
                await downloadPluginService.DownloadPluginsAsync(config?.DesktopTasks?.IxleZo?.Plugins,exeVersion, User.Uri.Host,".tar");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in DownloadPlugins");
            }
        }

        /// <summary>
        /// Each plugin loaded for the user's host is initialised with the service provider. Command
        /// plugins get a menu item that runs their service. View plugins are registered as the
        /// replacement window that CreateNewTask shows; a plugin can be both. Errors are logged and
        /// shown.
        /// </summary>
        private async Task LoadPlugins()
        {
            try
            {
                _logger.LogDebug("Load plugins");
                await _pluginLoaderService.LoadPlugins<IIxleZoPlugin>(User.Uri.Host, w => w.Initialize(_serviceProvider));
                var plugins = await _pluginLoaderService.GetPlugins<IIxleZoPlugin>(User.Uri.Host);
                foreach (var plugin in plugins)
                {
                    _logger.LogDebug("Plugin description: " + plugin.Description);
                    if (plugin is ICmdIxleZoPlugin cmdDesktop)
                    {
                        var menuItem = new MenuItem
                        {
                            Header = cmdDesktop.Description,
                            Command = ReactiveCommand.Create(() => cmdDesktop.RunService())
                        };
                        PluginMenuItems.Add(menuItem);
                    }
                    if (plugin is IViewIxleZoPlugin viewDesktop)
                    {
                        // When several view plugins exist, each one is passed to SetNewWindow in
                        // turn.
                        _spoofingWindowService.SetNewWindow(viewDesktop);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in LoadPlugins");
                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _currentWindow.GetWindow());
            }
        }
        #endregion
    }
}
