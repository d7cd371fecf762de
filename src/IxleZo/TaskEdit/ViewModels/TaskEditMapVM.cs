/*
 * Connects a task editor's map to the task's data: it places the task point, draws geometry custom
 * fields, redraws photo points and video tracks as files finish caching, and sets up object search
 * and user-track display. Map-wrapper events are subscribed in the constructor, but their handlers
 * read state that Load sets (task, files, owner window, callback). Load must therefore run before
 * the map raises events or commands run. Clicking a file's map object downloads it into the local
 * cache with a progress entry and then opens it. Dispose unsubscribes those handlers and disposes
 * the map wrapper, custom-field layers and track service.
 */
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using ActiveMapLayersRestAPI.Services.Abstract;
using IxleZo.Controls.FoundLayerObjectsMap.Fabric;
using IxleZo.Controls.FoundLayerObjectsMap.ViewModels;
using IxleZo.Controls.UserTrack.ViewModels;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Models.TaskModels.Map;
using IxleZo.ViewModels;
using IxleZo.ViewModels.CustomFields;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.MapControlWrapper;
using IxleZo.Services.MapSurfer;
using IxleZo.Services.EnterTaskLocationService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ViewsService;
using IxleZo.Services.WindowOwner;
using IxleZo.Models.TaskModels;
using DesktopCoreLib.Models.Geo;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.FileService.Models;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.ProcessService;
using DesktopCoreLib.Services.TimeService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Mapsui;
using Mapsui.Layers;
using Mapsui.UI.Avalonia;
using Microsoft.Extensions.Logging.Abstractions;
using ReactiveUI;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using System.Reactive.Linq;

namespace IxleZo.TaskEdit.ViewModels
{
    /// <summary>
    /// View model behind the map part of the task edit form; owns the map wrapper and custom-field
    /// map control it receives and disposes them.
    /// </summary>
    class TaskEditMapVM : ViewModelBase, IDisposable
    {
        #region private variables

        //Сервис логов
        private readonly ILogger<TaskEditMapVM> _logger;
        /// <summary>
        /// Supplies the current user, whose role decides custom-field visibility and who is passed
        /// to the track service.
        /// </summary>
        private readonly ICurrentUserProvider _currentUserProvider;
        /// <summary>
        /// Объект для выбора места задачи на карте
        /// </summary>
        private readonly IEnterTaskPoint _enterTaskPoint;
        /// <summary>
        /// Used in Load to resolve the search and tracking dependencies that are not constructor
        /// parameters.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly ILocalizationService _ls;
        private readonly IAppDictionariesService _appDictionariesService;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly IProcessService _osProcessService;
        private readonly IFileService _fileService;
        /// <summary>
        /// Resolves or downloads a task file into the local cache and reports its path and
        /// progress.
        /// </summary>
        private readonly ITaskFileCacheService _taskFileCacheService;
        /// <summary>
        /// Draws geometry custom fields; initialised in Load with the task model and this map
        /// wrapper.
        /// </summary>
        private readonly IGeometryCustomFieldsVM _customFieldsMapControl;
        private readonly IMapControl _mapControl;
        /// <summary>
        /// Subscription to the files view model's loaded-file stream, created in Load and disposed
        /// in Dispose.
        /// </summary>
        private IDisposable _fileLoadedSubscribe;
        /// <summary>
        /// Owner window for dialogs; set in Load, so error dialogs shown before Load would have no
        /// owner.
        /// </summary>
        private IWindowOwner _windowOwner;
        /// <summary>
        /// Progress bar that receives a user task while a file downloads; set in Load.
        /// </summary>
        private IProgressBarService _progressBarService;
        /// <summary>
        /// Callback from Load, invoked whenever the map reports a selected task point; cleared in
        /// Dispose so no notification follows disposal.
        /// </summary>
        private Action _pointChangedNotification;

        private SearchObjectInMap _searchObjectInMap;
        private TrackService _trackService;
        private TaskEditFilesVM _filesVM;
        /// <summary>
        /// Task being edited; set in Load and read by location entry, custom-field reload, track
        /// filter and file opening.
        /// </summary>
        private TaskM _taskM;
        private ICommand _enterTaskLocationCmd;
        #endregion 

        #region public
        /// <summary>
        /// Only stores dependencies and attaches the three map handlers; all map setup waits for
        /// Load.
        /// </summary>
        public TaskEditMapVM(ILogger<TaskEditMapVM> logger, ICurrentUserProvider currentUserProvider,
            IGeometryCustomFieldsVM customFieldsMapControl, IMapControl mapControl,
            IEnterTaskPoint enterTaskPoint, 
            IServiceProvider serviceProvider, ILocalizationService ls, IAppDictionariesService appDictionariesService,
            IDialogOpenService dialogOpenService, IProcessService osProcessService, IFileService fileService,
            ITaskFileCacheService taskFileCacheService
            )
        {
            _logger = logger;
            _currentUserProvider = currentUserProvider;
            _customFieldsMapControl = customFieldsMapControl;
            _mapControl = mapControl;
            _enterTaskPoint = enterTaskPoint;
            _dialogOpenService = dialogOpenService;
            _osProcessService = osProcessService;
            _fileService = fileService;
            _taskFileCacheService = taskFileCacheService;
            // Handlers attached here must be detached in Dispose, in the same set of three, or the
            // wrapper would keep calling into a disposed instance.
            _mapControl.SelectedPointEvent += MapControlWrapSelectedPointEvent;
            _mapControl.SelectedFileEvent += MapControlWrapSelectedFileEvent;
            _mapControl.TappedPointEvent += MapControlWrapTappedPointEvent;
            _serviceProvider = serviceProvider;
            _ls = ls;
            _appDictionariesService = appDictionariesService;
        }
		
        /// <summary>
        /// Элемент управления картой
        /// </summary>
        public MapControl MapControl => _mapControl.MapControl;

        /// <summary>
        /// Обертка управления картой
        /// </summary>
        public IMapControl MapControlWrap => _mapControl;

        /// <summary>        
        /// Содержит пользовательские поля с геоинформацией        
        /// </summary>
        public IGeometryCustomFieldsVM CustomFieldsVM => _customFieldsMapControl;

        /// <summary>
        /// Recreated on each Load; setting it raises a property change so the view rebinds.
        /// </summary>
        public SearchObjectInMap SearchObjectInMap
        {
            get => _searchObjectInMap;
            set => OnPropertyChanged(ref _searchObjectInMap, value, () => SearchObjectInMap);
        }

        /// <summary>
        /// Assigned in Load before SetTrackPerformers, which calls InitializeFilter on it.
        /// </summary>
        public TrackService TrackService
        {
            get => _trackService;
            set => OnPropertyChanged(ref _trackService, value, () => TrackService);
        }

        /// <summary>
        /// True only when the map exists, a layer named PhotoPoints is a WritableLayer, and its
        /// opacity differs from 1; after one toggle from 1 to 0 this reads true.
        /// </summary>
        public bool IsVisiblePhotoPoints 
        {
            get
            {
                if (MapControl == null)
                {
                    return false;
                }
                // The layer is found by its name, so it must be created under exactly
                // "PhotoPoints" by the map wrapper.
                var layer = MapControl.Map.Layers.FirstOrDefault(w => w.Name == "PhotoPoints") as WritableLayer;
                if (layer == null)
                {
                    return false;
                }
                if (layer.Opacity != 1)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Same rule as IsVisiblePhotoPoints, applied to the WritableLayer named VideoTracks.
        /// </summary>
        public bool IsVisibleVideoTrack
        {
            get
            {
                if (MapControl == null)
                {
                    return false;
                }
                var layer = MapControl.Map.Layers.FirstOrDefault(w => w.Name == "VideoTracks") as WritableLayer;
                if (layer == null)
                {
                    return false;
                }
                if (layer.Opacity != 1)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Очищает ресурсы
        /// </summary>
        public void Dispose()
        {
            // The callback is cleared first so an event still in flight during teardown invokes
            // nothing.
            _pointChangedNotification = null;
            _mapControl.TappedPointEvent -= MapControlWrapTappedPointEvent;
            _mapControl.SelectedPointEvent -= MapControlWrapSelectedPointEvent;
            _mapControl.SelectedFileEvent -= MapControlWrapSelectedFileEvent;
            // Null-conditional because the subscription exists only if Load reached that step.
            _fileLoadedSubscribe?.Dispose();
            _mapControl.Dispose();
            _customFieldsMapControl.Dispose();
            // The track layer is disposed before the service that created it.
            TrackService.MapLayer.Dispose();
            TrackService.Dispose();
        }

        /// <summary>
        /// Команда - Указать место
        /// </summary>
        public ICommand EnterTaskLocationCmd => _enterTaskLocationCmd ?? (_enterTaskLocationCmd = ReactiveCommand.CreateFromTask(EnterTaskLocation));       

        #endregion

        #region private

        /// <summary>
        /// Обработка нажатия на кнопку 'Выбрать место на карте' 
        /// </summary>
        private async Task EnterTaskLocation()
        {
            try
            {
                // Starts from the wrapper's current point and the task title; a null result means
                // the user chose no location, and the map is left unchanged.
                var inputLocation = await _enterTaskPoint.EnterTaskLocation(_mapControl.GetMapPoint(), _taskM.Title);
                if (!inputLocation.HasValue)
                {
                    return;
                }
                // Order matters: the point is stored, the view is centred on it, and only then are
                // listeners told that the task point changed.
                _mapControl.SetMapPoint(inputLocation.Value);
                _mapControl.MoveToPoint(inputLocation.Value);
                _mapControl.RaiseTaskPointChange();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in EnterTaskLocation");
                // Failures are logged and then shown to the user instead of reaching the reactive
                // command.
                await _dialogOpenService.Show(ex.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
            }
        }

        #region Photopoints
        /// <summary>
        /// Created lazily on first access of SwitchPhotoPointsShowCmd.
        /// </summary>
        private ReactiveCommand<Unit, Unit> _switchPhotoPointsShowCmd;

        /// <summary>
        /// Команда - Скрыть/Отобразить фотопунты
        /// </summary>
        public ReactiveCommand<Unit, Unit> SwitchPhotoPointsShowCmd => _switchPhotoPointsShowCmd ?? (_switchPhotoPointsShowCmd = ReactiveCommand.Create(SwitchPhotoPointsShow));

        /// <summary>
        /// Выполняет скрытие/отображение фтопунктов
        /// </summary>
        private void SwitchPhotoPointsShow()
        {
            // Without a map there is nothing to toggle and no visibility change is reported.
            if (MapControl == null)
            {
                return;
            }
            var layer = MapControl.Map.Layers.FirstOrDefault(w => w.Name == "PhotoPoints");
            if (layer != null)
            {
                // Any opacity other than exactly 1 becomes 1, for example 0.5 becomes 1, while 1
                // becomes 0.
                layer.Opacity = layer.Opacity == 1 ? 0 : 1;
                // The layer is marked changed and the map refreshed so the new opacity is redrawn
                // at once.
                layer.DataHasChanged();                
                MapControl.Refresh(ChangeType.Continuous);
            }
            // Raised even when the layer is missing, so bindings re-read IsVisiblePhotoPoints,
            // which then returns false.
            this.RaisePropertyChanged(nameof(IsVisiblePhotoPoints));
        }
        #endregion

        #region VideoTracks
        /// <summary>
        /// Created lazily on first access of SwitchVideoTrackShowCmd.
        /// </summary>
        private ReactiveCommand<Unit, Unit> _switchVideoTrackShowCmd;

        /// <summary>
        /// Команда - Скрыть/Отобразить треки видеонакладок
        /// </summary>
        private ReactiveCommand<Unit, Unit> SwitchVideoTrackShowCmd => _switchVideoTrackShowCmd ?? (_switchVideoTrackShowCmd = ReactiveCommand.Create(SwitchVideoTrackShow));

        /// <summary>
        /// Выполняет скрытие/отображение треков видеонакладок
        /// </summary>
        private void SwitchVideoTrackShow()
        {
            if (MapControl == null)
            {
                return;
            }
            var layer = MapControl.Map.Layers.FirstOrDefault(w => w.Name == "VideoTracks");
            if (layer != null)
            {
                // Toggles between fully transparent and opaque with the same rule as photo points.
                layer.Opacity = layer.Opacity == 1 ? 0 : 1;
                layer.DataHasChanged();              
                MapControl.Refresh(ChangeType.Continuous);
            }
            this.RaisePropertyChanged(nameof(IsVisibleVideoTrack));
        }
        #endregion

        #region Маркеры на карте

        /// <summary>
        /// Загружает данные на форму/>
        /// </summary>
        /// <param name="taskM">Модель задачи</param>
        /// <param name="filesVM">Модель файлов</param>
        /// <param name="ownerWin">Контейнер элементов управления</param>
        public async void Load(TaskM taskM, TaskEditFilesVM filesVM, IWindowOwner ownerWin, IProgressBarService progressBarService, Action pointChangedNotification)
        {
            try
            {
                _logger.LogInformation("Add layers");

                #region Установка переменных
                // Fields are stored first because ReloadGeometryCustomFields, SetTrackPerformers
                // and the event handlers read them.
                _taskM = taskM;
                _filesVM = filesVM;
                _windowOwner = ownerWin;
                _progressBarService = progressBarService;
                _pointChangedNotification = pointChangedNotification;
                #endregion

                #region Карта
                // Location entry receives the owner window before any EnterTaskLocation call can
                // open its UI.
                _enterTaskPoint.Init(_windowOwner);
                // The map starts with a task point only when both longitude and latitude are
                // present; otherwise it gets null.
                _mapControl.Init(taskM.Longitude.HasValue && taskM.Latitude.HasValue ? new MapPoint(taskM.Longitude.Value, taskM.Latitude.Value, taskM.Title) : null);
                
                #endregion

                #region Пользовательские слои               

                // The custom-field control must be initialised with the map before
                // ReloadGeometryCustomFields hands it fields to draw.
                _customFieldsMapControl.Init(taskM.GetModel(), _mapControl);
                
                // Custom fields are drawn once here; the next statement subscribes so each file
                // the files view model finishes caching is redrawn on the map.
                ReloadGeometryCustomFields();
                #endregion

                //Обновление геометрий после загрузки в них файла в кеш-память.
                _fileLoadedSubscribe = _filesVM.LoadedFileObservable.Subscribe(fileM => RePaintFileGeom(fileM));

                #region Области поиска на карте
                // The search is built from the map extent as it stands after Init, with its
                // services resolved from the service provider.
                SearchObjectInMap = new SearchObjectInMap(
                    logger: _serviceProvider.GetService<ILogger<SearchObjectInMap>>(),
                    layersService: _serviceProvider.GetService<ILayersService>(),
                    dialogOpenService: _serviceProvider.GetService<IDialogOpenService>(),
                    localizationService: _ls,
                    viewsService: _serviceProvider.GetService<IViewsService>(),
                    foundLayerObjectsMapViewFabric: _serviceProvider.GetService<IFoundLayerObjectsMapViewFabric>(),
                    extent: _mapControl.GetMapExtent(),
                    restLayers: _serviceProvider.GetService<IMapSurferLayersProvider>()
                    );
                
                #endregion

                #region Трекинг

                // The track service is created on the underlying Mapsui control, then filtered by
                // SetTrackPerformers.
                TrackService = new TrackService(MapControl, _serviceProvider.GetService<IUsersLocationService>(), _currentUserProvider,
                    _serviceProvider.GetService<ILogger<TrackService>>(), _ls, _serviceProvider.GetService<ITimeService>());                
                SetTrackPerformers();

                #endregion
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown; an exception from SetTrackPerformers, such as
                // an unknown stage, ends here too.
                _logger.LogError(ex, "Error in Load");
                throw;
            }
        }

        /// <summary>
        /// Обновляет видимость пользовательских полей с геометрией и перезагружает их на карте
        /// </summary>
        public void ReloadGeometryCustomFields()
        {
            // Only geometry custom fields are handled; other custom field types are skipped.
            var geometryFields = _taskM.CustomFields.OfType<GeometryCustomFieldValueM>();
            // Role is converted to its integer value because IsVisibleCalc takes it in that form
            // together with the work type.
            var role = (int)_currentUserProvider.GetCurrentUser().Role;
            foreach (var field in geometryFields)
            {
                // Visibility is recomputed on each reload, so a change of work type or role takes
                // effect the next time this runs.
                field.IsVisible = field.CustomField.IsVisibleCalc(_taskM.IdWorkType, role);
            }
            _customFieldsMapControl?.ReloadData(geometryFields);
        }

        /// <summary>
        /// Called from the loaded-file subscription; work is posted to the Avalonia UI thread,
        /// whatever thread the stream emits on.
        /// </summary>
        private void RePaintFileGeom(FileM file)
        {
            _logger.LogDebug("RePaintFileGeom: " + file.Name);
            Dispatcher.UIThread.Post(() =>
            {
                // Photos are drawn as photo points; default files are drawn only if their type is
                // VideoTrack, and any other file is ignored.
                if (file is PhotoFileM photoM_Refreshfile)
                {
                    _mapControl.SetPhotoPointInMap(photoM_Refreshfile, true);
                }
                else if (file is DefaultFileM defaultM_Refreshfile && defaultM_Refreshfile.Type == FileType.VideoTrack)
                {
                    _mapControl.SetVideoTrackInMap(defaultM_Refreshfile, true);
                }
            });           
        }

        /// <summary>
        /// Устанавливает исполнителей трека
        /// </summary>
        private void SetTrackPerformers()
        {
            _logger.LogDebug("SetTrackPerformers");

            // First throws if the task's stage id is not in the stages dictionary.
            var stageIsClosed = _appDictionariesService.GetStages().First(w => w.Id == _taskM.IdStage).IsClosed;
            // A closed task ends its track window at its last update; an open one ends now.
            var finishDate = stageIsClosed ? _taskM.UpdateDate : DateTimeOffset.Now;
            // For an open stage the window starts at midnight today, for example from 00:00 until
            // the current time.
            DateTimeOffset firstPointDate = DateTimeOffset.Now.Date;

            if (stageIsClosed)
            {
                // Days counts whole days only: a task created 3 days before its closing update
                // starts at its creation; one closed 10 days after creation starts 2 days before
                // the update.
                if ((finishDate - _taskM.CreateDate).Days < 7)
                {
                    firstPointDate = _taskM.CreateDate;
                }
                else
                {
                    firstPointDate = finishDate.AddDays(-2);
                }
            }            

            // Only department users with tracking enabled become performers; the assigned user id
            // and the computed window go to the filter.
            TrackService.InitializeFilter(_appDictionariesService.GetDepUsers()
                .Where(w => w.Tracking).Select(x => new PerformerM(x)), _taskM.IdAssignedUser,
            firstPointDate,
            finishDate);
        }



        /// <summary>
        /// Загружает и открывает файл по клику на его объект на карте
        /// </summary>
        /// <param name="fileId">Идентификатор файла</param>
        private async void MapControlWrapSelectedFileEvent(int fileId)
        {
            try
            {
                // The clicked map object carries a file id, which is matched against all files of
                // the task.
                var file = _filesVM.AllFiles.FirstOrDefault(f => f.Id == fileId);
                // Downloading first makes sure the file is cached; a failed or cancelled download
                // leaves Exists false, and the method returns quietly.
                await DownloadFile(file);
                if (!file.Exists)
                {
                    return;
                }
                _logger.LogDebug("Open file " + file.FilePath);
                // Video tracks and any non-photo type are opened through an OS process; photos
                // open in the image viewer.
                if (file.Type == FileType.VideoTrack)
                {
                    _osProcessService.Start(file.FilePath);
                }
                else if (file.Type == FileType.Photo)
                {
                    // The task location is passed only when the task has geolocation; otherwise
                    // the viewer receives null.
                    LocationPoint taskLocation = null;
                    if (_taskM.HasGeolocation)
                    {
                        taskLocation = new LocationPoint
                        {
                            Lat = _taskM.Latitude.Value,
                            Lon = _taskM.Longitude.Value
                        };
                    }
                    // All task photos, ordered by id, go to the viewer along with the clicked one,
                    // and so does the photo usage statistic.
                    _dialogOpenService.OpenImage(file as PhotoFileM,
                        _filesVM.AllFiles.Where(w => w.Type == FileType.Photo).Select(w => w as PhotoFileM).OrderBy(w => w.Id),
                        _osProcessService,
                        _filesVM.PhotosVM.UsageStatictic,
                        taskLocation);
                }
                else
                {
                    _osProcessService.Start(file.FilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in MapControlWrapSelectedFileEvent");
                await _dialogOpenService.Show(ex.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
            }
        }

        /// <summary>
        /// Уведомляет об изменении точки задачи
        /// </summary>
        /// <param name="obj">Выбранная точка</param>
        private void MapControlWrapSelectedPointEvent(MapPoint obj)
        {            
            // The task point has changed, so the owning form is notified through the callback from
            // Load.
            _pointChangedNotification?.Invoke();
        }

        /// <summary>
        /// Отвечает за вывод на карту найденных объектов по нажатию
        /// </summary>        
        /// <returns></returns>
        private async void MapControlWrapTappedPointEvent(MapPoint point)
        {
            // Objects are looked up at the tapped point first; the result list is then checked.
            await SearchObjectInMap.LoadFoundObjects(point);
            // An object is opened only when search is enabled and at least one object was found.
            if (SearchObjectInMap.IsSearchEnabled && SearchObjectInMap.FoundObjectsOnMap.Count > 0)
            {
                SearchObjectInMap.OpenObject();
            }
        }

        //Загрузка файла в локальный кеш
        private async Task DownloadFile(FileM fileM)
        {
            _logger.LogDebug($"Download file = '{fileM.Id}'");

            #region Download file in mode complited

            // A file already present at its path is not downloaded again and gets no progress
            // entry.
            if (_fileService.Exists(fileM.FilePath)) return;

            try
            {
                // The token source is handed to the progress task as well as to the cache service.
                var source = new CancellationTokenSource();
                var token = source.Token;

                // The progress task is disposed when the using block ends, after it has been
                // removed from the progress bar.
                using (var progressTask =
                    new UserTask(
                        _progressBarService,
                        string.Format(_ls.Localize("ProgressUploadDownloadFileName"), fileM.Name),
                        source))
                {
                    _progressBarService.AddUserTask(progressTask);
                    try
                    {
                        // FilePath is replaced with the cached path that the cache service
                        // returns.
                        fileM.FilePath = await _taskFileCacheService.GetTaskFilePath(
                        new TaskFileInfoM()
                        {
                            Id = fileM.Id,
                            FileType = fileM.Type,
                            SystemName = fileM.RemoteFileName
                        },
                            progress =>
                            {
                            // A negative value is taken as a negated count and divided by the file
                            // size, or becomes 0 when the size is unknown; a non-negative value is
                            // used directly.
                            if (progress < 0)
                                    progressTask.Progress =
                                        fileM.Size.HasValue ? -1 * progress / fileM.Size.Value : 0;
                                else
                                    progressTask.Progress = progress;
                            },
                            progressComplete => { _progressBarService.RemoveUserTask(progressTask);},
                            token);
                    }
                    finally
                    {
                        // The finally block takes the entry off the progress bar even when the
                        // download throws or is cancelled.
                        _progressBarService.RemoveUserTask(progressTask);
                    }
                }             
                // File info is refreshed so Exists and the other properties describe the newly
                // cached path.
                fileM.RefreshFileInfo();
                _logger.LogDebug($"Download file '{fileM.Id}' complited!");
            }
            catch (Exception exc)
            {
                // A cancelled web request is swallowed silently; every other error is logged and
                // reported as a file-not-accessible message, and the method returns normally.
                if (!(exc is WebException webEx && webEx.Status == WebExceptionStatus.RequestCanceled))
                {
                    _logger.LogError(exc, $"Error in {nameof(DownloadFile)}. {exc.Message}{Environment.NewLine}{exc.StackTrace}");
                    await _dialogOpenService.Show(_ls.Localize("Information") + ":" + Environment.NewLine +
                                            _ls.Localize("ErrorFileNotAccessible", fileM.Name),
                        _ls.Loc("Information") + "!",
                        EMessageBoxButton.OK,
                        EMessageBoxImage.Information,
                        _windowOwner.GetWindow());
                }
            }

            #endregion
        }
        #endregion
    }
    #endregion
}
