/*
 * Backs a task's attachments editor: it keeps every photo, document, audio and video file of one
 * task in the shared AllFiles collection, which four FileCollectionVM instances show by type, and
 * runs the commands that add, paste, copy, save, delete, open, re-sticker and re-sort those files.
 * Files reach AllFiles through the Reload methods, which read either the task model's attachments
 * or the attachments service, wrap each entry in a file model with a local cache path and merge
 * the result for one type in SyncFileList. Changes go to the server first (upload and assign,
 * remove, assign stickers, edit task) and are followed by a reload of the affected type and a call
 * to the reload callback passed to the constructor. After construction, Init must supply the
 * window owner and progress bar service, and Load must run before the commands are used, since
 * dialogs, progress entries and the list of files held in custom fields come from those two calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using IxleZo.Controls.FileInfoWindow.Fabrics;
using IxleZo.Controls.FileInfoWindow.ViewModels;
using IxleZo.Controls.FileInfoWindow.Views;
using IxleZo.Controls.SetSticker.ViewModels;
using IxleZo.Controls.SetSticker.Views;
using IxleZo.Extensions;
using IxleZo.Models.Settings;
using IxleZo.Models.TaskModels;
using IxleZo.Services.ClipboardService;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.SettingsManagerService;
using IxleZo.Services.ViewsService;
using IxleZo.Services.WindowOwner;
using IxleZo.TaskEdit.Models;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DynamicData;
using Mapsui.UI.Avalonia;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Queries;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using DesktopCoreLib.Helpers;
using DesktopCoreLib.Models.Geo;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.FileInfoService;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.FileService.Models;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.ProcessService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MsBox.Avalonia.ViewModels.Commands;
using ReactiveUI;

namespace IxleZo.TaskEdit.ViewModels
{
    /// <summary>
    /// The four type views are built over AllFiles in InitCollections, so the adds, group updates
    /// and removals that SyncFileList, DeleteFiles and the add and paste commands make to AllFiles
    /// are what those views receive.
    /// </summary>
    internal class TaskEditFilesVM : ViewModelBase
    {
        #region Services

        private readonly IServiceProvider _serviceProvider;
        private readonly IAttachmentsService _attachmentsService;
        private readonly ILogger<TaskEditFilesVM> _logger;
        /// <summary>
        /// The task being edited: its Id addresses every server call, its IdWorkType gates most
        /// commands, and its Attachments feed the reload methods when fromModel is true.
        /// </summary>
        private readonly TaskM _task;
        private readonly ILocalizationService _localizationService;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly ICerebellumConfigurationProvider _cerebellumConfigurationProvider;
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly IProcessService _osProcessService;
        private readonly IAppDictionariesService _modelDictionariesProvider;
        /// <summary>
        /// Rights checked by CanAddFiles (CanUpdate, CanAttachPhotoVideoFromGallery) and by the
        /// delete and sticker commands (CanEditFiles).
        /// </summary>
        private readonly CapabilityRights _caps;
        /// <summary>
        /// The full sticker dictionary, read once in the constructor; file models get it to resolve
        /// groups, while CurrentFileGroups narrows it to the task's work type.
        /// </summary>
        private readonly IEnumerable<DesktopCoreLib.Models.TaskModels.FileGroupM> _fileGroups;
        private readonly IClipboardService _clipboardService;
        private readonly IFileService _fileService;
        private readonly ITaskFileCacheService _taskFileCacheService;
        private readonly ISettingsManagerService _settingsManagerService;
        private readonly ITasksServiceV2 _tasksService;
        private readonly IFileInfoViewFabric _fileInfoViewFabric;
        /// <summary>
        /// Called with the task Id after files are added, pasted or deleted and after the main
        /// photo changes; it may be null, hence the null-conditional calls.
        /// </summary>
        private readonly Action<int> _reloadFilesAction;
        /// <summary>
        /// Not readonly because Init assigns it after construction; uploads, downloads, saves and
        /// deletes each add a UserTask to it.
        /// </summary>
        private IProgressBarService _progressBarService;
        private readonly IViewsService _viewsService;


        #endregion Services

        #region Constructors

        /// <summary>
        /// Resolves the services with GetRequiredService, which throws when one is not registered,
        /// then builds the collections. The window owner and progress bar service are not resolved
        /// here; Init supplies them. HasChange starts false, and only the add, paste and delete
        /// commands set it to true.
        /// </summary>
        public TaskEditFilesVM(IServiceProvider serviceProvider, TaskM taskM, CapabilityRights caps, Action<int> reloadFilesAction)
        {
            _task = taskM;
            _caps = caps;
            _serviceProvider = serviceProvider;
            _attachmentsService = _serviceProvider.GetRequiredService<IAttachmentsService>();
            _logger = _serviceProvider.GetRequiredService<ILogger<TaskEditFilesVM>>();
            _dialogOpenService = _serviceProvider.GetRequiredService<IDialogOpenService>();
            _currentUserProvider = _serviceProvider.GetRequiredService<ICurrentUserProvider>();
            _osProcessService = _serviceProvider.GetRequiredService<IProcessService>();
            _taskFileCacheService = _serviceProvider.GetRequiredService<ITaskFileCacheService>();
            _modelDictionariesProvider = _serviceProvider.GetRequiredService<IAppDictionariesService>();
            _cerebellumConfigurationProvider = _serviceProvider.GetRequiredService<ICerebellumConfigurationProvider>();
            _clipboardService = _serviceProvider.GetRequiredService<IClipboardService>();
            _localizationService = _serviceProvider.GetRequiredService<ILocalizationService>();
            _fileService = _serviceProvider.GetRequiredService<IFileService>();
            _settingsManagerService = _serviceProvider.GetRequiredService<ISettingsManagerService>();
            _tasksService = _serviceProvider.GetRequiredService<ITasksServiceV2>();
            _fileInfoViewFabric = _serviceProvider.GetRequiredService<IFileInfoViewFabric>();
            _viewsService = _serviceProvider.GetRequiredService<IViewsService>();
            AllFiles = new ObservableCollection<FileM>();
            _fileGroups = _modelDictionariesProvider.GetFileGroups();
            _reloadFilesAction = reloadFilesAction;

            // User and settings are read once here; SetSortOption fetches settings again before
            // writing so it starts from the stored values.
            _user = _currentUserProvider.GetCurrentUser();
            _userSettings = _settingsManagerService.GetSettings();

            // Every change to the selection re-queries CanExecute of the save and delete commands
            // through SelectedFilesCollectionChanged.
            _selectedFiles = new ObservableCollection<FileM>();
            _selectedFiles.CollectionChanged += SelectedFilesCollectionChanged;

            _sortOptions = new ObservableCollection<SortOption>();
            // Receives an OnNext for every file model built by AddFiles and for every photo once
            // AddPhotos has attached its stream.
            LoadedFileObservable = new Subject<FileM>();
            // InitCollections reads _userSettings, _sortOptions and _fileGroups, so it has to come
            // after all three are assigned above.
            InitCollections();

            HasChange = false;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Raised from the SelectedFile setter on every assignment, before the property changes and
        /// even when the value is the same.
        /// </summary>
        public event EventHandler<FileM> SelectFileChanged;

        public ObservableCollection<SortOption> SortOptions => _sortOptions;

        private int _selectedTabItemIndex;
        public int SelectedTabItemIndex
        {
            get => _selectedTabItemIndex;
            set => this.RaiseAndSetIfChanged(ref _selectedTabItemIndex, value);
        }

        public bool HasChange { get; private set; }

        /// <summary>
        /// Все файлы
        /// </summary>
        public ObservableCollection<FileM> AllFiles { get; }

        /// <summary>
        /// Each of the four views is created over AllFiles with its FileType in InitCollections;
        /// the private setters leave that method as the one place they are assigned.
        /// </summary>
        public FileCollectionVM PhotosVM { get; private set; }
        public FileCollectionVM DocumentsVM { get; private set; }
        public FileCollectionVM AudiosVM { get; private set; }
        public FileCollectionVM VideosVM { get; private set; }

        public bool HasGpsPhotos
        {
            get
            {
                // True when at least one photo has DistanceType above zero. It is raised on every
                // AllFiles change and again at the end of AddPhotos, since CalculateDistance
                // changes photos without changing the collection.
                return AllFiles.Where(w => w is PhotoFileM).Cast<PhotoFileM>().Any(photo => photo.DistanceType > 0);
            }
        }

        /// <summary>
        /// Copied from the configuration's DesktopTasks section in Load and null until then.
        /// </summary>
        private double? _photoDistance;
        public double? PhotoDistance
        {
            get => _photoDistance;
            private set => this.RaiseAndSetIfChanged(ref _photoDistance, value);
        }

        /// <summary>
        /// Текущие стикеры с которыми можно взаимодействовать
        /// </summary>
        public IEnumerable<DesktopCoreLib.Models.TaskModels.FileGroupM> CurrentFileGroups
        {
            get
            {
                // A group counts when it is marked IsForAll or lists the task's work type among
                // AccessableInWorkTypes. SyncFileList also resolves groups through this list, so a
                // file whose group is outside it ends up with a null Group.
                return _fileGroups.Where(fg => fg.IsForAll || fg.AccessableInWorkTypes.Any(awt => awt.Id == _task.IdWorkType));
            }
        }

        /// <summary>
        /// Выбирать текущие по умолчанию или сбрасывать выделение файлов
        /// </summary>
        public bool DefaultSelectFileGroups
        {
            get
            {
                // With 20 current groups this is true, with 21 it is false; the count is
                // recomputed on every read.
                return CurrentFileGroups.Count() <= 20;
            }
        }

        public ISubject<FileM> LoadedFileObservable { get; private set; }

        private FileM _selectedFile;
        public FileM SelectedFile
        {
            get => _selectedFile;
            set
            {
                SelectFileChanged?.Invoke(this, value);
                this.RaiseAndSetIfChanged(ref _selectedFile, value);
                // MainPhotoMenuVisible depends on the selected file, so its notification follows
                // the change.
                OnPropertyChanged(() => MainPhotoMenuVisible);
            }
        }

        private ObservableCollection<FileM> _selectedFiles;
        public ObservableCollection<FileM> SelectedFiles
        {
            get => _selectedFiles;
            set => this.RaiseAndSetIfChanged(ref _selectedFiles, value);
        }

        /// <summary>
        /// Контекстное меню с пунктом "Сделать основным фото" видно только для выделенного фото, если оно не является основным в заявке
        /// </summary>
        public bool MainPhotoMenuVisible
        {
            get
            {
                // The comparison uses Num directly, while ChangeMainPhoto sends Num - 1 as
                // PhotoMain to the server.
                return _task.MainPhotoIndex != SelectedFile?.Num;
            }
        }

        private IWindowOwner _windowOwner;
        private Avalonia.Controls.Window _currWin;
        /// <summary>
        /// Held by SyncFileList so two merges into AllFiles do not run their bodies at the same
        /// moment.
        /// </summary>
        private readonly object _fileSyncLocker = new object();


        #endregion Properties

        #region Fields

        private ICommand _addFiles;
        private ICommand _saveFilesCommand;
        private ICommand _copyFilesCmd;
        private ICommand _filePasteCommand;
        private ICommand _deleteFilesCmd;
        private ICommand _openFileCommand;
        private ICommand _setStickerCmd;
        private ICommand _setStickerFrmCmd;
        private ICommand _setSortOptionCmd;
        private ICommand _changeMainPhotoCmd;
        private ICommand _openFileInfoCmd;

        /// <summary>
        /// Files referenced by the task's custom fields, filled in Load; CanSaveFiles and
        /// CanDeleteFiles refuse any of them, so Load has to have run before either is asked about
        /// a file.
        /// </summary>
        private IEnumerable<FileM> _filesInFields;
        private User _user;
        private SettingsM _userSettings;
        private ObservableCollection<SortOption> _sortOptions;

        #endregion Fields

        #region Methods

        /// <summary>
        /// Must be called before the commands run: most dialogs are parented to
        /// _windowOwner.GetWindow(), and long operations report through _progressBarService.
        /// </summary>
        public void Init(IWindowOwner windowOwner, IProgressBarService progressBarService)
        {
            _windowOwner = windowOwner;
            _progressBarService = progressBarService;
        }

        /// <summary>
        /// Removes each file on the server and then from AllFiles, one at a time; an exception from
        /// RemoveFile stops the loop, leaving earlier files removed and later ones untouched.
        /// </summary>
        public async Task DeleteFiles(IEnumerable<FileM> files)
        {
            // ToList takes a snapshot first, so removing from AllFiles inside the loop does not
            // break enumeration when the argument is AllFiles or a query over it.
            foreach (var file in files.ToList())
            {
                _logger.LogDebug($"Delete file = '{file.Id}'");
                await _attachmentsService.RemoveFile(file.Task.Id, file.Id, file.Type);
                AllFiles.Remove(file);
            }

            _logger.LogDebug($"Delete files complited!");
        }

        /// <summary>
        /// The config gives PhotoDistance, ReloadAllFiles(true) builds the lists from the task
        /// model without asking the service, then the custom-field files and the current owner
        /// window are captured.
        /// </summary>
        public async Task Load()
        {
            _logger.LogDebug("Loading data");
            var cerebellumConfig = await _cerebellumConfigurationProvider.GetCerebellumConfig();
            PhotoDistance = cerebellumConfig.DesktopTasks.PhotoDistance;
            await ReloadAllFiles(true);
            _filesInFields = _task.GetCustomFieldFiles();
            _currWin = _viewsService.GetCurrentOwner(true);
        }

        /// <summary>
        /// Reloads the four types one after another, photos first. With fromModel true each type
        /// reads _task.Attachments, with false it queries the attachments service. Each Reload
        /// method catches and logs its own errors, so one failing type does not stop the next.
        /// </summary>
        public async Task ReloadAllFiles(bool fromModel = true)
        {
            await ReloadPhotos(fromModel);
            await ReloadFiles(fromModel);
            await ReloadAudio(fromModel);
            await ReloadVideo(fromModel);
        }

        /// <summary>
        /// Saves each file into folderPath under its sanitized name. Cancellation is checked before
        /// each file, so a cancel stops before the next file starts. Gateway errors (502, 504)
        /// escape to the caller and end the loop; any other error is logged, shown in a dialog, and
        /// the loop moves on to the next file.
        /// </summary>
        public async Task SaveFiles(IEnumerable<FileM> files, string folderPath, CancellationTokenSource cancelTokenSource)
        {
            _logger.LogDebug($"Save files.Count = '{files.Count()}'");

            foreach (var file in files)
            {
                try
                {
                    if (cancelTokenSource.IsCancellationRequested)
                    {
                        _logger.LogDebug("Save files cancelled");
                        return;
                    }
                    // Every character reported by Path.GetInvalidFileNameChars becomes a space, so
                    // report/2.pdf turns into report 2.pdf; the save dialog's suggested name gets
                    // the same replacement.
                    var fileName = string.Join("", file.Name.ToCharArray().Select(x => Path.GetInvalidFileNameChars().Any(y => y == x) ? ' ' : x));
                    // Trailing backslashes are trimmed so joining the folder and the
                    // name gives exactly one separator.
                    var target = folderPath.TrimEnd('\\') + "\\" + fileName;
                    await SaveFile(file, target, cancelTokenSource);
                }
                catch (CerebellumRestLib.Helpers.WebException ex) when (ex.StatusCode == HttpStatusCode.BadGateway || ex.StatusCode == HttpStatusCode.GatewayTimeout)
                {
                    throw; //Ошибки сети обрабатывает вызывающий
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error in {nameof(SaveFiles)}. {ex.Message}{Environment.NewLine}{ex.StackTrace}");

                    await _dialogOpenService.Show(_localizationService.Localize("Error") + ":" + Environment.NewLine + ex.Message, _localizationService.Loc("Information") + "!", EMessageBoxButton.OK, EMessageBoxImage.Information, _windowOwner.GetWindow());
                }
            }
        }

        /// <summary>
        /// Brings the file into the local cache through GetTaskFilePath, stores the cached path in
        /// file.FilePath, then copies it to filePath, overwriting an existing file. Gateway errors
        /// are rethrown; a System.Net.WebException with RequestCanceled is swallowed, so a
        /// cancelled download ends quietly; any other exception is logged and rethrown to the
        /// caller.
        /// </summary>
        public async Task SaveFile(FileM file, string filePath, CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                _logger.LogDebug($"Save file = '{file.Id}'");
                var cancellationToken = cancellationTokenSource.Token;

                var description = string.Format(_localizationService.Localize("ProgressUploadDownloadFileName"), file.Name);
                using (var progressTask = new UserTask(_progressBarService, description, cancellationTokenSource))
                {
                    try
                    {
                        _progressBarService.AddUserTask(progressTask);

                        // The progress callback sets a fraction on the progress entry and the
                        // completion callback removes the entry; the finally block below removes
                        // it as well, so it is gone even when this call throws or is cancelled.
                        var path = await _taskFileCacheService.GetTaskFilePath(
                            new TaskFileInfoM() { Id = file.Id, FileType = file.Type, SystemName = file.RemoteFileName },
                            progress =>
                            {
                                //Если отрицательное, высчитывается относительно размера файла
                                if (progress < 0)
                                    progressTask.Progress = file.Size.HasValue ? (-1 * progress / file.Size.Value) : 0;
                                else
                                    progressTask.Progress = progress;
                            },
                            complite =>
                            {
                                _progressBarService.RemoveUserTask(progressTask);
                            },
                            cancellationToken);
                        // FilePath now names the cached copy, which is the source of the copy
                        // below.
                        file.FilePath = path;

                        if (!cancellationToken.IsCancellationRequested)
                        {
                            // A read-only cached copy is switched to Normal before copying and set
                            // back to ReadOnly afterwards, with the model's FileInfo.IsReadOnly
                            // flag kept in step, so the cache ends in the state it started in.
                            var isReadOnly = false;
                            if (file.FileInfo.IsReadOnly)
                            {
                                file.FileInfo.IsReadOnly = false;
                                _fileService.SetAttributes(file.FilePath, FileAttributes.Normal);
                                isReadOnly = true;
                            }

                            _fileService.Copy(file.FilePath, filePath, true);

                            if (isReadOnly)
                            {
                                file.FileInfo.IsReadOnly = true;
                                _fileService.SetAttributes(file.FilePath, FileAttributes.ReadOnly);
                            }

                            _logger.LogDebug($"Save file '{file.Id}' complited!");
                        }
                    }
                    finally
                    {
                        _progressBarService.RemoveUserTask(progressTask);
                    }
                }
            }
            catch (CerebellumRestLib.Helpers.WebException ex) when (ex.StatusCode == HttpStatusCode.BadGateway || ex.StatusCode == HttpStatusCode.GatewayTimeout)
            {
                throw ex; //Ошибки сети обрабатывает вызывающий
            }
            catch (Exception ex)
            {
                if (ex is not System.Net.WebException webEx || webEx.Status != System.Net.WebExceptionStatus.RequestCanceled)
                {
                    _logger.LogError(ex, $"Error in {nameof(SaveFile)}. {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                    throw;
                }
            }
        }

        /// <summary>
        /// The save and delete commands depend on the selection, so their CanExecute is re-queried
        /// on each change; reading SaveFilesCmd and DeleteFilesCmd here creates them if they do not
        /// exist yet.
        /// </summary>
        private void SelectedFilesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            (SaveFilesCmd as AsyncCommand)?.OnCanExecuteChanged();
            (DeleteFilesCmd as AsyncCommand)?.OnCanExecuteChanged();
        }

        /// <summary>
        /// Reloads one type from the service (fromModel false) after a change; a FileType outside
        /// the four handled values does nothing.
        /// </summary>
        private async Task ReloadNeedType(FileType fileType)
        {
            switch (fileType)
            {
                case FileType.File:
                    await ReloadFiles(false);
                    break;

                case FileType.Photo:
                    await ReloadPhotos(false);
                    break;

                case FileType.Audio:
                    await ReloadAudio(false);
                    break;

                case FileType.Video:
                    await ReloadVideo(false);
                    break;
            }
        }

        /// <summary>
        /// Builds the sort options from saved settings, ties HasGpsPhotos to AllFiles changes and
        /// creates the four type views over the same AllFiles instance.
        /// </summary>
        private void InitCollections()
        {
            _logger.LogInformation("Init collections");
            FillSortOptions();

            AllFiles.CollectionChanged += (s, o) =>
            {
                this.RaisePropertyChanged(nameof(HasGpsPhotos));
            };

            PhotosVM = new FileCollectionVM(AllFiles, FileType.Photo, _fileGroups, _serviceProvider);
            DocumentsVM = new FileCollectionVM(AllFiles, FileType.File, _fileGroups, _serviceProvider);
            AudiosVM = new FileCollectionVM(AllFiles, FileType.Audio, _fileGroups, _serviceProvider);
            VideosVM = new FileCollectionVM(AllFiles, FileType.Video, _fileGroups, _serviceProvider);
        }

        /// <summary>
        /// Creates the sort options in a fixed order: Id, Name, CreationDateTime, Group. Each
        /// property path is also the value stored in FileMemberSort; the option whose path equals
        /// the saved value starts checked, and when the saved value matches none, all four start
        /// unchecked.
        /// </summary>
        private void FillSortOptions()
        {
            _logger.LogInformation("FillSortOptions");
            var memberSortProp = _userSettings.FileMemberSort;
            const string idProp = "Id";
            var idOption = new SortOption(_localizationService.Localize("SortById"), idProp, memberSortProp == idProp);
            const string nameProp = "Name";
            var nameOption = new SortOption(_localizationService.Localize("SortByName"), nameProp, memberSortProp == nameProp);
            const string dateProp = "CreationDateTime";
            var dateOption = new SortOption(_localizationService.Localize("SortByCreationDate"), dateProp, memberSortProp == dateProp);
            const string groupProp = "Group";
            var groupOption = new SortOption(_localizationService.Localize("SortBySticker"), groupProp, memberSortProp == groupProp);
            SortOptions.Add(idOption);
            SortOptions.Add(nameOption);
            SortOptions.Add(dateOption);
            SortOptions.Add(groupOption);
        }


        #endregion Methods

        #region Commands

        /// <summary>
        /// Created once on first read; the parameter is one of the strings photo, file, audio or
        /// video, which AddFiles maps to a dialog filter and a FileType.
        /// </summary>
        public ICommand AddFilesCmd
        {
            get
            {
                return _addFiles ??= new AsyncCommand(
                    AddFiles, //execute
                    CanAddFiles /*canexecute*/);
            }
        }

        /// <summary>
        /// Needs a non-blank parameter, a task work type present in the app dictionaries, and
        /// CanUpdate. The gallery right is needed for every kind except the exact string file: with
        /// CanUpdate but without CanAttachPhotoVideoFromGallery, file passes and photo fails.
        /// FilePaste and UploadFiles reuse this check with the same strings.
        /// </summary>
        private bool CanAddFiles(object obj)
        {
            return !string.IsNullOrWhiteSpace(obj?.ToString()) &&
                   _modelDictionariesProvider.GetWorkTypes().Any(w => w.Id == _task.IdWorkType) &&
                   _caps.CanUpdate &&
                   (_caps.CanAttachPhotoVideoFromGallery || obj.ToString() == "file");
        }

        /// <summary>
        /// Re-checks CanAddFiles, so a direct call with a disallowed parameter returns before any
        /// dialog opens. The picked paths are expanded into files, uploaded and assigned in one
        /// AttachmentFiles call, then the affected type is reloaded from the service.
        /// </summary>
        private async Task AddFiles(object obj)
        {
            _logger.LogInformation($"Add new files to task ID = '{_task.Id}'. Type = '{obj}'");

            if (!CanAddFiles(obj))
                return;

            // An unrecognized parameter leaves the filter and label empty and the type File.
            var param = obj.ToString();
            var fileType = FileType.File;
            string divider = string.Empty, tmpl = string.Empty;
            switch (param)
            {
                case "photo":
                    tmpl = "*.jpg|*.png|*.jpeg";
                    divider = "Image Files";
                    fileType = FileType.Photo;
                    break;

                case "file":
                    tmpl = "*";
                    divider = "All Files";
                    fileType = FileType.File;
                    break;

                case "audio":
                    tmpl = "*.mp3|*.wma|*.aac|*.wav";
                    divider = "Audio Files";
                    fileType = FileType.Audio;
                    break;

                case "video":
                    tmpl = "*.flv|*.3gp|*.avi|*.mov|*.wmv|*.mp4";
                    divider = "Video Files";
                    fileType = FileType.Video;
                    break;

                default:
                    break;
            }

            // The dialog allows multiple selection; null means it was closed without a choice.
            var selectedPath = await _dialogOpenService.OpenFileDialog(true, tmpl, divider);
            if (selectedPath == null)
                return;

            try
            {
                // Every file found gets the type chosen above whatever its extension; FilePaste,
                // by contrast, takes types from extensions outside the documents kind.
                var files = IoHelpers.GetAllFilesRecursively(selectedPath).Select(x => new FileInfo(x)).Select(x => new LocalFileModel { FileType = fileType, FileInfo = x }).ToArray();
                await AttachmentFiles(_task.Id, files.ToArray());

                // Since every file here carries the same type, the grouping yields one group and
                // one reload.
                foreach (var group in files.GroupBy(w => w.FileType))
                {
                    await ReloadNeedType(group.Key);
                }

                _reloadFilesAction?.Invoke(_task.Id);

                _logger.LogDebug("Add new files complited!");
                HasChange = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in AddFiles");
                await _dialogOpenService.Show($"Ошибка при загрузке файлов." + Environment.NewLine + ex.Message, "Загрузка файлов", EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
            }
        }

        public ICommand SaveFilesCmd
        {
            get { return _saveFilesCommand ??= new AsyncCommand(SaveFiles, CanSaveFiles); }
        }

        /// <summary>
        /// Accepts a collection of FileM or a single FileM; anything else returns without action.
        /// Several files go to a chosen folder, a single file to a path picked in a save dialog.
        /// Unless the cancellation source was cancelled, the resulting folder is then passed to the
        /// process service to open.
        /// </summary>
        private async Task SaveFiles(object parameter = null)
        {
            _logger.LogDebug($"Save files from task ID = '{_task.Id}'");

            IEnumerable<FileM> files;
            switch (parameter)
            {
                case IEnumerable parameters:
                    // ToList materializes the collection so later Count calls and enumeration do
                    // not follow the live selection.
                    files = parameters.Cast<FileM>().ToList();
                    break;

                case FileM file:
                    files = new List<FileM> { file };
                    break;

                default:
                    return;
            }

            var filePath = string.Empty;
            var cancelTokenSource = new CancellationTokenSource();

            // In the multiple-file branch the other SaveFiles overload handles errors itself
            // except gateway errors, which propagate out of this command; the single-file branch
            // catches everything from SaveFile and shows it.
            if (files.Count() > 1)
            {
                var selectedPath = await _dialogOpenService.FolderBrowserDialog();

                if (string.IsNullOrWhiteSpace(selectedPath))
                    return;

                await SaveFiles(files, selectedPath, cancelTokenSource);
                filePath = selectedPath;
            }
            else if (files.Count() == 1)
            {
                var file = files.First();
                var ext = "*" + System.IO.Path.GetExtension(file.Name);
                // The suggested name is sanitized the same way as in the folder save; the pattern
                // is * plus the file's extension, for example *.pdf for report.pdf.
                var selectedPath = await _dialogOpenService.SaveFileDialog(string.Join("", file.Name.ToCharArray().Select(x => Path.GetInvalidFileNameChars().Any(y => y == x) ? ' ' : x)), ext, GetFileFilter(file.Type), _windowOwner.GetWindow());
                if (string.IsNullOrWhiteSpace(selectedPath))
                    return;
                try
                {
                    await SaveFile(file, selectedPath, cancelTokenSource);
                    filePath = selectedPath;
                }
                catch (Exception ex) //show of exception if window doesn't close after picking file path
                {
                    await _dialogOpenService.Show(_localizationService.Localize("Error") + "." + Environment.NewLine + ex.Message, _localizationService.Loc("Information") + "!", EMessageBoxButton.OK, EMessageBoxImage.Information, _windowOwner.GetWindow());
                }
            }

            if (!cancelTokenSource.IsCancellationRequested)
            {
                _logger.LogDebug("Save files complited!");
                // For a multi-file save filePath is the folder itself and is opened as is. After a
                // failed single save filePath stays empty and nothing is opened.
                var path = files.Count() > 1 ? filePath : Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(path))
                    _osProcessService.Start(path);
            }
        }

        /// <summary>
        /// Allows saving one file or a non-empty collection, but not when any of them is referenced
        /// by a custom field of the task; null and other types give false.
        /// </summary>
        private bool CanSaveFiles(object parameter = null)
        {
            switch (parameter)
            {
                case FileM file:
                    if (_filesInFields.Any(w => w.Id == file.Id))
                        return false;
                    return true;

                case IEnumerable param:
                    var files = param.Cast<FileM>();
                    if (files.Any(w => _filesInFields.Any(q => w.Id == q.Id)))
                        return false;
                    return files.Count() > 0;
            }

            return false;
        }

        public ICommand CopyFilesCmd
        {
            get { return _copyFilesCmd ??= new AsyncCommand(CopyFiles, CanCopyFiles); }
        }
        /// <summary>
        /// True for a collection with at least one element; elements are cast to FileM, so a
        /// collection holding other types throws here.
        /// </summary>
        private bool CanCopyFiles(object obj)
        {
            return obj is IEnumerable param && param.Cast<FileM>().Count() > 0;
        }

        /// <summary>
        /// Puts the files on the clipboard twice: as an OS file drop list of local cache paths and
        /// as an in-app map from path to FileEntry, which FilePaste reads back through
        /// GetInsideFile to keep attachment info and author when pasting.
        /// </summary>
        private async Task CopyFiles(object obj)
        {
            if (!CanCopyFiles(obj))
                return;

            var files = ((IEnumerable)obj).Cast<FileM>().ToList();

            if (!await CheckMissingFiles(files))
                return;

            // Only files present locally are copied. With three files, one missing, and the answer
            // No, the other two are copied; with Yes the missing one is downloaded first, and
            // DownloadFile refreshes its FileInfo so it is included.
            var existFiles = files.Where(x => x.FileInfo.FileExist).ToList();

            if (!existFiles.Any())
                return;

            var list = new System.Collections.Specialized.StringCollection();
            var filesBuffer = new Dictionary<string, FileEntry>();

            foreach (var file in existFiles)
            {
                list.Add(file.FilePath);
                filesBuffer.Add(file.FilePath, file.GetModel());
            }

            await _clipboardService.SetFileDropList(list);
            _clipboardService.SetInsideFileList(filesBuffer);
        }

        /// <summary>
        /// Asks only when some files are missing locally. Cancel aborts the copy by returning
        /// false; Yes downloads each missing file in turn and continues; No continues without them.
        /// A failed download shows its own message and does not stop the loop.
        /// </summary>
        private async Task<bool> CheckMissingFiles(List<FileM> files)
        {
            var missingFiles = files.Where(x => !x.FileInfo.FileExist).ToList();

            if (!missingFiles.Any())
                return true;

            var answer = await _dialogOpenService.Show(
                string.Format(_localizationService.Localize("CopyFilesQuestion"), missingFiles.Count),
                _localizationService.Localize("CopyFilesTitle"),
                EMessageBoxButton.YesNoCancel,
                EMessageBoxImage.Question,
                _windowOwner.GetWindow()
            );

            if (answer == EMessageBoxResult.Cancel)
            {
                return false;
            }

            if (answer == EMessageBoxResult.Yes)
            {
                foreach (var file in missingFiles)
                {
                    await DownloadFile(file);
                }
            }

            return true;
        }

        public ICommand FilePasteCommand
        {
            get { return _filePasteCommand ??= new AsyncCommand(FilePaste, CanFilePaste); }
        }
        /// <summary>
        /// Only the work type and clipboard content are checked here; the rights are checked inside
        /// FilePaste through CanAddFiles, which shows a warning instead of disabling the command.
        /// </summary>
        private bool CanFilePaste(object obj)
        {
            if (!_modelDictionariesProvider.GetWorkTypes().Any(w => w.Id == _task.IdWorkType))
                return false;
            return _clipboardService.CanPaste;
        }
        /// <summary>
        /// Without a parameter the kind comes from the selected tab: 0 photo, 1 file, 2 audio, 3
        /// video; any other index leaves obj null, so CanAddFiles fails and the warning is shown. A
        /// string parameter sets the kind directly. fileType starts as Photo, which an unknown
        /// string keeps.
        /// </summary>
        private async Task FilePaste(object obj)
        {
            _logger.LogInformation($"Paste files to task ID = '{_task.Id}'");
            var fileType = FileType.Photo;
            if (obj == null)
            {
                switch (SelectedTabItemIndex)
                {
                    case 0:
                        obj = "photo";
                        fileType = FileType.Photo;
                        break;

                    case 1:
                        obj = "file";
                        fileType = FileType.File;
                        break;

                    case 2:
                        obj = "audio";
                        fileType = FileType.Audio;
                        break;

                    case 3:
                        obj = "video";
                        fileType = FileType.Video;
                        break;

                    default:
                        break;
                }
            }
            else if (obj is string str)
            {
                switch (str)
                {
                    case "photo":
                        fileType = FileType.Photo;
                        break;

                    case "file":
                        fileType = FileType.File;
                        break;

                    case "audio":
                        fileType = FileType.Audio;
                        break;

                    case "video":
                        fileType = FileType.Video;
                        break;

                    default:
                        break;
                }
            }

            if (!CanAddFiles(obj))
            {
                await _dialogOpenService.Show(_localizationService.Localize("CantPasteText"), _localizationService.Localize("CantPasteTitle"), EMessageBoxButton.OK, EMessageBoxImage.Warning, _windowOwner.GetWindow());
                return;
            }

            try
            {
                var list = await _clipboardService.GetFileDropList();
                _logger.LogInformation($"DropList count={list.Count}");
                // An empty drop list is accepted only for photos: the clipboard bitmap, if any, is
                // saved as a temporary PNG and uploaded as the single file; for other kinds an
                // empty list ends the paste silently.
                if (list.Count == 0)
                {
                    if (fileType != FileType.Photo)
                        return;

                    Bitmap image = await _clipboardService.GetImage();
                    if (image == null)
                        return;

                    string path = image.SaveFileInTemp(".png");
                    list.Add(path);
                }

                var files = ((IEnumerable)list).Cast<string>().ToArray();
                // Paths are expanded recursively and kept only if they exist. In the documents
                // kind every file stays File; in the other kinds each file's type comes from
                // FileFormatHelper by extension, so one paste can add several types, each reloaded
                // below.
                var fileInfos = IoHelpers.GetAllFilesRecursively(files)
                    .Select(x =>
                    {
                        _logger.LogTrace("FileInfo('" + x + "')");
                        return new FileInfo(x);
                    })
                    .Where(x => x.Exists)
                    .Select(x =>
                    {
                        // A path that CopyFiles put on the clipboard yields its FileEntry here,
                        // and its attachment info and author go into the upload; other paths give
                        // null and the model gets none.
                        var attachment = _clipboardService.GetInsideFile(x.FullName);

                        return new LocalFileModel
                        {
                            FileType = fileType == FileType.File ? fileType : FileFormatHelper.GetType(x.Extension),
                            FileInfo = x,
                            AttachmentInfo = attachment?.Attachment,
                            Author = attachment?.Author,
                        };
                    }).ToArray();

                if (!fileInfos.Any())
                {
                    _logger.LogWarning($"fileModels is Empty");
                    return;
                }

                await AttachmentFiles(_task.Id, fileInfos.ToArray());

                foreach (var group in fileInfos.GroupBy(w => w.FileType))
                {
                    await ReloadNeedType(group.Key);
                }

                _reloadFilesAction?.Invoke(_task.Id);
                HasChange = true;

                _logger.LogDebug($"File paste complited!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in FilePaste");
                await _dialogOpenService.Show(ex.Message, _localizationService.Localize("Error"), EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
            }
        }

        public ICommand DeleteFilesCmd
        {
            get { return _deleteFilesCmd ??= new AsyncCommand(DeleteFiles, CanDeleteFiles); }
        }

        /// <summary>
        /// Confirms with the user, then deletes under a progress entry. A collection or a single
        /// FileM is accepted; any other parameter throws NotSupportedException out of the command
        /// after the finally block removes the progress entry.
        /// </summary>
        private async Task DeleteFiles(object parameter = null)
        {
            _logger.LogInformation($"Deleting task '{_task.Id}' files");

            var answer = await _dialogOpenService.Show(_localizationService["DialogFilesRemoveMessage"], _localizationService["DialogFilesRemoveTitle"], EMessageBoxButton.YesNo, EMessageBoxImage.Question, _windowOwner.GetWindow());
            if (answer != EMessageBoxResult.Yes) return;

            var taskDescription = new UserTask(_progressBarService, _localizationService["Deleting"]);
            try
            {
                _progressBarService.AddUserTask(taskDescription);
                IEnumerable<FileM> files;
                switch (parameter)
                {
                    case IEnumerable par:
                        files = par.Cast<FileM>();
                        break;

                    case FileM file:
                        files = new List<FileM> { file };
                        break;

                    default:
                        throw new NotSupportedException(parameter?.GetType().ToString());
                }

                try
                {
                    // Only the first file's type is reloaded from the service; DeleteFiles has
                    // already removed every file from AllFiles, so views of other types lose them
                    // as well.
                    await DeleteFiles(files);
                    await ReloadNeedType(files.FirstOrDefault().Type);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ex.Message);
                    await _dialogOpenService.Show(ex.Message, _localizationService.Localize("Error"), EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
                }

                // These follow the inner catch, so the callback and HasChange run after an error
                // message too.
                _reloadFilesAction?.Invoke(_task.Id);
                HasChange = true;

                _logger.LogDebug($"Deleting task '{_task.Id}' files complited!");
            }
            finally
            {
                _progressBarService.RemoveUserTask(taskDescription);
            }
        }

        /// <summary>
        /// Requires CanEditFiles and a known work type, then applies the same custom-field and
        /// non-empty rules as CanSaveFiles.
        /// </summary>
        private bool CanDeleteFiles(object parameter = null)
        {
            if (!_caps.CanEditFiles)
                return false;
            if (!_modelDictionariesProvider.GetWorkTypes().Any(w => w.Id == _task.IdWorkType))
                return false;
            switch (parameter)
            {
                case FileM file:
                    if (_filesInFields.Any(w => w.Id == file.Id))
                        return false;
                    return true;

                case IEnumerable param:
                    var files = param.Cast<FileM>();
                    if (files.Any(w => _filesInFields.Any(q => w.Id == q.Id)))
                        return false;
                    return files.Count() > 0;
            }

            return false;
        }

        public ICommand OpenFileCommand
        {
            get { return _openFileCommand ??= new AsyncCommand(OpenFile); }
        }

        /// <summary>
        /// Makes sure the file is in the local cache, then opens it. Photos open in the image
        /// viewer with all the task's photos ordered by Id, the PhotosVM usage statistics and the
        /// task's location when it has one; videos and every other type are started through the
        /// process service.
        /// </summary>
        private async Task OpenFile(object parameter)
        {
            var file = parameter as FileM;
            try
            {
                await DownloadFile(file);

                // DownloadFile reports its own errors without throwing, so a file still absent
                // here ends the command quietly.
                if (!file.Exists)
                {
                    return;
                }

                _logger.LogDebug("Open file " + file.FilePath);

                if (file.Type == FileType.Video)
                {
                    _osProcessService.Start(file.FilePath);
                }
                else if (file.Type == FileType.Photo)
                {
                    LocationPoint location = null;
                    if (_task.HasGeolocation)
                    {
                        location = new LocationPoint
                        {
                            Lat = _task.Latitude.Value,
                            Lon = _task.Longitude.Value
                        };
                    }
                    _dialogOpenService.OpenImage(file as PhotoFileM, AllFiles.Where(w => w.Type == FileType.Photo).Select(w => w as PhotoFileM).OrderBy(w => w.Id), _osProcessService, PhotosVM.UsageStatictic, location);
                }
                else
                    _osProcessService.Start(file.FilePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in OpenFile");
                await _dialogOpenService.Show(ex.Message, _localizationService["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
            }
        }

        public ICommand SetStickerCmd
        {
            get { return _setStickerCmd ??= new AsyncCommand(SetSticker, CanSetSticker); }
        }

        /// <summary>
        /// Sticker changes act on SelectedFiles rather than the command parameter, and need at
        /// least one selected file, CanEditFiles and a known work type.
        /// </summary>
        private bool CanSetSticker(object obj)
        {
            return SelectedFiles.Any() && _caps.CanEditFiles && _modelDictionariesProvider.GetWorkTypes().Any(w => w.Id == _task.IdWorkType);
        }

        /// <summary>
        /// The parameter is the chosen FileGroupM; service WebExceptions are shown without logging,
        /// other errors are logged and shown.
        /// </summary>
        private async Task SetSticker(object obj)
        {
            try
            {
                if (!CanSetSticker(obj))
                    return;

                var param = obj as DesktopCoreLib.Models.TaskModels.FileGroupM;
                _logger.LogDebug("SetSticker " + param?.Name);
                await MoveToFileGroup(SelectedFiles, param);
            }
            catch (CerebellumRestLib.Helpers.WebException ex)
            {
                await _dialogOpenService.Show(ex.Message, _localizationService["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in SetSticker");
                await _dialogOpenService.Show(ex.Message, _localizationService["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
            }
        }

        /// <summary>
        /// Builds the full sticker assignment for every file in AllFiles, across all types, and
        /// sends it in one AssignStickers call. Selected files get the new sticker unless its Id is
        /// 0 or less, in which case they get no entry; other files keep their current group when
        /// its Id is positive. Example: A selected, B in group 5, C in group 0, sticker 7 sends A→7
        /// and B→5; sticker 0 sends only B→5. Only the first selected file's type is reloaded.
        /// </summary>
        private async Task MoveToFileGroup(IEnumerable<FileM> files, DesktopCoreLib.Models.TaskModels.FileGroupM sticker)
        {
            var assignedStickers = new List<AssignedSticker>();
            foreach (var file in AllFiles)
            {
                if (files.Any(w => w.Id == file.Id))
                {
                    if (sticker.Id > 0)
                    {
                        assignedStickers.Add(new AssignedSticker { FileId = file.Id, StickerId = sticker.Id });
                    }
                }
                else if (file.Group.Id > 0)
                {
                    assignedStickers.Add(new AssignedSticker { FileId = file.Id, StickerId = file.Group.Id });
                }
            }

            await _attachmentsService.AssignStickers(_task.Id, assignedStickers);
            if (files != null && files.Any())
                await ReloadNeedType(files.FirstOrDefault().Type);
        }

        public ICommand SetStickerFrmCmd
        {
            get { return _setStickerFrmCmd ??= new AsyncCommand(SetStickerFrm, CanSetSticker); }
        }

        /// <summary>
        /// Opens the sticker picker with CurrentFileGroups as the choices and applies the picked
        /// group to the selection; a null result means the dialog was closed without a choice.
        /// </summary>
        private async Task SetStickerFrm(object obj)
        {
            try
            {
                if (!CanSetSticker(obj))
                    return;

                var setSticker = new SetStickerV();
                var vm = new SetStickerVM(_serviceProvider.GetRequiredService<ILogger<SetStickerVM>>(), CurrentFileGroups);
                setSticker.DataContext = vm;
                var paramFileGroup = await setSticker.ShowDialog<DesktopCoreLib.Models.TaskModels.FileGroupM>(_windowOwner.GetWindow());
                if (paramFileGroup != null)
                {
                    _logger.LogDebug("SetSticker " + paramFileGroup.Name);
                    await MoveToFileGroup(SelectedFiles, paramFileGroup);
                }
            }
            catch (CerebellumRestLib.Helpers.WebException ex)
            {
                await _dialogOpenService.Show(ex.Message, _localizationService["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in SetSticker");
                await _dialogOpenService.Show(ex.Message, _localizationService["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
            }
        }

        public ICommand SetSortOptionCmd
        {
            get { return _setSortOptionCmd ??= new AsyncCommand(SetSortOption); }
        }

        /// <summary>
        /// Checks only the chosen option, so exactly one is checked when arg is a SortOption. Its
        /// property path is stored in the user's settings and all types are reloaded from the
        /// service, where each Refresh sorts by it.
        /// </summary>
        private async Task SetSortOption(object arg)
        {
            var param = arg as SortOption;
            _logger.LogInformation("SetSortOption: " + param?.Header);
            foreach (var item in SortOptions)
            {
                item.IsChecked = item == param;
            }

            // Settings are fetched again so the update starts from the stored copy; the field then
            // holds the updated object that every Refresh reads.
            _userSettings = _settingsManagerService.GetSettings();
            _userSettings.FileMemberSort = param.PropertyPath;
            _settingsManagerService.UpdateSettings(_userSettings);

            await ReloadAllFiles(false);
        }

        public ICommand ChangeMainPhotoCmd
        {
            // Built with ReactiveUI rather than AsyncCommand and typed to PhotoFileM; it has no
            // CanExecute check of its own.
            get { return _changeMainPhotoCmd ??= ReactiveCommand.CreateFromTask<PhotoFileM>(ChangeMainPhoto); }
        }
        /// <summary>
        /// Sets the task's main photo to the file's Num minus one (Num 3 sends PhotoMain 2),
        /// updates the local task model from the server's answer, which MainPhotoMenuVisible reads,
        /// and re-sorts the photo view.
        /// </summary>
        private async Task ChangeMainPhoto(PhotoFileM file)
        {
            try
            {
                _logger.LogDebug("Change task main photo");
                var taskUnit = await _tasksService.EditTask(_task.Id, new CerebellumRestLib.Models.JSON.Entities.V2.TaskEdit { PhotoMain = file.Num - 1 });
                _task.UpdateModel(taskUnit.ConvertToTaskUnit());
                _reloadFilesAction?.Invoke(_task.Id);

                PhotosVM.Refresh(_userSettings.FileMemberSort);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in ChangeMainPhoto");
                await _dialogOpenService.Show(ex.Message, _localizationService["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
            }
        }

        public ICommand OpenFileInfoCmd
        {
            get { return _openFileInfoCmd ??= new RelayCommand(OpenFileInfo, CanOpenFileInfo); }
        }

        private bool CanOpenFileInfo(object obj)
        {
            return obj != null && obj is FileM;
        }

        /// <summary>
        /// Shows the file information window modally over the owner window; the view comes from the
        /// fabric and gets a FileInfoVM built with the current user's Uri.
        /// </summary>
        private void OpenFileInfo(object obj)
        {
            if (!CanOpenFileInfo(obj))
                return;

            var viewModel = new FileInfoVM(obj as FileM, _currentUserProvider.GetCurrentUser().Uri.ToString(), _clipboardService, _osProcessService);
            var view = _fileInfoViewFabric.GetFileInfoView();
            view.DataContext = viewModel;
            view.ShowDialog(_windowOwner.GetWindow());
        }

        #endregion Commands

        #region Aditionals

        /// <summary>
        /// Downloads a file into the local cache unless a file already exists at its FilePath. It
        /// creates its own cancellation source, stores the returned path in FilePath and refreshes
        /// the file info so FileExist reflects the download. Errors other than a cancelled request
        /// are logged and shown as a not-accessible message and are not rethrown.
        /// </summary>
        private async Task DownloadFile(FileM fileM)
        {
            _logger.LogDebug($"Download file = '{fileM.Id}'");
            if (_fileService.Exists(fileM.FilePath))
            {
                return;
            }

            try
            {
                var cancellationTokenSource = new CancellationTokenSource();
                var cancellationToken = cancellationTokenSource.Token;
                var description = string.Format(_localizationService.Localize("ProgressUploadDownloadFileName"), fileM.Name);
                using (var progressTask = new UserTask(_progressBarService, description, cancellationTokenSource))
                {
                    _progressBarService.AddUserTask(progressTask);
                    try
                    {

                        var path = await _taskFileCacheService.GetTaskFilePath(
                            new TaskFileInfoM() { Id = fileM.Id, FileType = fileM.Type, SystemName = fileM.RemoteFileName },
                            progress =>
                            {
                                //Если отрицательное, высчитывается относительно размера файла
                                if (progress < 0)
                                    progressTask.Progress = fileM.Size.HasValue ? (-1 * progress / fileM.Size.Value) : 0;
                                else
                                    progressTask.Progress = progress;
                            },
                            complite =>
                            {
                                _progressBarService.RemoveUserTask(progressTask);
                            },
                            cancellationToken);
                        fileM.FilePath = path;
                    }
                    finally
                    {
                        _progressBarService.RemoveUserTask(progressTask);
                    }
                }

                fileM.RefreshFileInfo();
                _logger.LogDebug($"Download file '{fileM.Id}' complited!");
            }
            catch (Exception ex)
            {
                if (ex is not System.Net.WebException webEx || webEx.Status != WebExceptionStatus.RequestCanceled)
                {
                    _logger.LogError(ex, $"Error in {nameof(DownloadFile)}. {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                    await _dialogOpenService.Show(_localizationService.Localize("Information") + ":" + Environment.NewLine + _localizationService.Localize("ErrorFileNotAccessible", fileM.Name), _localizationService.Loc("Information") + "!", EMessageBoxButton.OK, EMessageBoxImage.Information, _windowOwner.GetWindow());
                }
            }
        }

        /// <summary>
        /// Maps the FileType back to the command strings so CanAddFiles applies; a type outside the
        /// four gives null, which fails the check and shows the warning. Existing paths are
        /// uploaded with the same type rule as FilePaste, but no reload or callback follows here.
        /// </summary>
        private async Task UploadFiles(string[] files, FileType fileType)
        {
            _logger.LogDebug($"Upload files. Type = '{fileType}'. Count = '{files.Length}'");

            string param = null;
            switch (fileType)
            {
                case FileType.Photo:
                    param = "photo";
                    break;

                case FileType.File:
                    param = "file";
                    break;

                case FileType.Audio:
                    param = "audio";
                    break;

                case FileType.Video:
                    param = "video";
                    break;

                default:
                    break;
            }

            if (!CanAddFiles(param))
            {
                await _dialogOpenService.Show(_localizationService.Localize("CantPasteText"), _localizationService.Localize("CantPasteTitle"), EMessageBoxButton.OK, EMessageBoxImage.Warning, _windowOwner.GetWindow());
                return;
            }

            var fileInfos = files.Select(x => new FileInfo(x))
                .Where(x => x.Exists)
                .Select(x =>
                {
                    return new LocalFileModel { FileType = fileType == FileType.File ? fileType : FileFormatHelper.GetType(x.Extension), FileInfo = x };
                }).ToArray();

            if (!fileInfos.Any())
            {
                return;
            }

            await AttachmentFiles(_task.Id, fileInfos.ToArray());
        }

        /// <summary>
        /// Uploads the files one by one, then assigns all of them to the task in a single
        /// AssignAttachments call. Every element is cast to LocalFileModel; the first caption uses
        /// the first file's name. Null or empty input returns an empty list without a progress
        /// entry. A TaskCanceledException is only logged, other errors are shown; either way the
        /// collected attachments are returned, and nothing is assigned when the loop was
        /// interrupted.
        /// </summary>
        private async Task<IEnumerable<Attachment>> AttachmentFiles(int taskUnitId, params FileModel[] files)
        {
            _logger.LogDebug($"Attach files to task ID = '{taskUnitId}'");

            var attachments = new List<Attachment>();
            if (files == null || files.Length == 0) return attachments;

            var cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;
            var description = string.Format(_localizationService["ProgressUploadDownloadFileName"], (files.FirstOrDefault() as LocalFileModel).FileInfo.Name);
            using (var progressTask = new UserTask(_progressBarService, description, cancellationTokenSource))
            {
                try
                {
                    try
                    {
                        _progressBarService.AddUserTask(progressTask);

                        // Progress is a byte ratio cast to double, so 512 of 2048 bytes gives
                        // 0.25; it is reset to 0 for each file.
                        var progress = new ProgressDelegate((bytes, totalBytes, totalBytesExpected) =>
                        {
                            progressTask.Progress = (double)totalBytes / totalBytesExpected;
                        });
                        foreach (LocalFileModel fileModel in files.Cast<LocalFileModel>())
                        {
                            _logger.LogDebug("Attach file " + fileModel.FileName);
                            var fileForAttach = fileModel;
                            // Photos go through LoadPhoto first; other types are uploaded as they
                            // are.
                            if (fileModel.FileType == FileType.Photo)
                            {
                                fileForAttach = await LoadPhoto(fileModel);
                            }

                            progressTask.Caption = string.Format(_localizationService["ProgressUploadDownloadFileName"], fileModel.FileInfo.Name);
                            progressTask.Progress = 0;
                            var attachs = await _attachmentsService.UploadFiles(new[] { fileForAttach }, progress, cancellationToken);
                            // When LoadPhoto produced a separate file (paths compared
                            // case-insensitively), that file is deleted after upload and the
                            // user's original is kept.
                            if (fileForAttach.FileType == FileType.Photo && fileModel.FileInfo.FullName.ToUpper() != fileForAttach.FileInfo.FullName.ToUpper())
                            {
                                File.Delete(fileForAttach.FileInfo.FullName);
                            }

                            // Each upload sends one file, so only the first returned attachment is
                            // kept.
                            attachments.Add(attachs.FirstOrDefault());
                        }

                        await _attachmentsService.AssignAttachments(taskUnitId, attachments);
                    }
                    catch (TaskCanceledException tEx)
                    {
                        _logger.LogError(tEx, tEx.Message);
                    }
                    catch (Exception ex)
                    {
                        _progressBarService.RemoveUserTask(progressTask);
                        _logger.LogError(ex, "Error in AttachmentFiles");
                        await _dialogOpenService.Show(ex.Message, _localizationService["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
                    }
                }
                finally
                {
                    _progressBarService.RemoveUserTask(progressTask);
                }
            }

            _logger.LogDebug($"Attachment files task '{taskUnitId}' complited!");
            return attachments;
        }

        /// <summary>
        /// Passes the settings' width and height (0 when ImageSize is missing), quality and a flag
        /// that is true when ImageSizeSelectedIndex is above 0 to ImageHandler.BitmapHandle, and
        /// wraps the path it returns. The new model keeps the input's attachment info and author.
        /// Returns null when the produced file does not exist or any error occurs.
        /// </summary>
        private async Task<LocalFileModel> LoadPhoto(LocalFileModel fileModel)
        {
            _logger.LogDebug("Load photo " + fileModel.FileName);

            try
            {
                // Подменяем путь к файлу на уменьшенное фото
                // Все загруженные файлы складываем в специальную папку
                var fileName = fileModel.FileInfo.FullName;
                FileInfo file = new FileInfo(await ImageHandler.BitmapHandle(fileName,
                    _userSettings.ImageSize?.Width ?? 0,
                    _userSettings.ImageSize?.Height ?? 0,
                    _userSettings.ImageQuality,
                    _userSettings.ImageSizeSelectedIndex > 0));

                if (file.Exists)
                {
                    return new LocalFileModel
                    {
                        FileType = FileType.Photo,
                        FileInfo = file,
                        AttachmentInfo = fileModel.AttachmentInfo,
                        Author = fileModel.Author,
                    };
                }

                _logger.LogInformation("Files models is empty");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in LoadPhoto");
                return null;
            }
        }

        /// <summary>
        /// Marks the video view as loading, reads video entries from the task model or the service,
        /// rebuilds their models through AddFiles and sorts the view; Loading is cleared in finally
        /// and errors are only logged. ReloadAudio and ReloadFiles follow the same steps for their
        /// types.
        /// </summary>
        private async Task ReloadVideo(bool fromModel)
        {
            try
            {
                _logger.LogDebug($"Reload video fromModel = '{fromModel}'");
                VideosVM.Loading = true;
                var fileInfos = fromModel
                    ? _task.Attachments.Where(w => w.FileType == FileType.Video).ToList()
                    : await _attachmentsService.GetFiles(_task.Id, FileType.Video);
                await AddFiles(fileInfos, FileType.Video);
                VideosVM.Refresh(_userSettings.FileMemberSort);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in ReloadVideo");
            }
            finally
            {
                VideosVM.Loading = false;
            }
        }

        private async Task ReloadAudio(bool fromModel)
        {
            try
            {
                _logger.LogDebug($"Reload audio fromModel = '{fromModel}'");
                AudiosVM.Loading = true;
                var fileInfos = fromModel
                    ? _task.Attachments.Where(w => w.FileType == FileType.Audio).ToList()
                    : await _attachmentsService.GetFiles(_task.Id, FileType.Audio);
                await AddFiles(fileInfos, FileType.Audio);
                AudiosVM.Refresh(_userSettings.FileMemberSort);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in ReloadAudio");
            }
            finally
            {
                AudiosVM.Loading = false;
            }
        }

        private async Task ReloadFiles(bool fromModel)
        {
            try
            {
                _logger.LogDebug($"Reload files fromModel = '{fromModel}'");
                var doc = DocumentsVM;
                doc.Loading = true;
                var fileInfos = fromModel
                    ? _task.Attachments.Where(w => w.FileType == FileType.File).ToList()
                    : await _attachmentsService.GetFiles(_task.Id, FileType.File);
                await AddFiles(fileInfos, FileType.File);
                DocumentsVM.Refresh(_userSettings.FileMemberSort);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in ReloadFiles");
            }
            finally
            {
                DocumentsVM.Loading = false;
            }
        }

        /// <summary>
        /// Photos take a separate path: LoadPreviewIcon first merges fresh PhotoFileM models into
        /// AllFiles, then AddPhotos looks each entry up in AllFiles by Id to attach its cached
        /// stream, so these two calls cannot be swapped.
        /// </summary>
        private async Task ReloadPhotos(bool fromModel)
        {
            try
            {
                _logger.LogDebug($"Reload photos fromModel = '{fromModel}'");
                PhotosVM.Loading = true;
                var fileInfos = fromModel
                    ? _task.Attachments.Where(w => w.FileType == FileType.Photo).ToList()
                    : await _attachmentsService.GetFiles(_task.Id, FileType.Photo);

                LoadPreviewIcon(fileInfos);
                await AddPhotos(fileInfos);

                PhotosVM.Refresh(_userSettings.FileMemberSort);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in ReloadPhotos");
            }
            finally
            {
                PhotosVM.Loading = false;
            }
        }

        /// <summary>
        /// Builds a PhotoFileM for each entry with its expected cache path (computed, not
        /// downloaded) and merges them into AllFiles through SyncFileList: photos already present
        /// keep their object and take the new group, new Ids are added and absent ones removed.
        /// </summary>
        private void LoadPreviewIcon(IEnumerable<FileEntry> fileInfos)
        {
            _logger.LogDebug("Load files preview icon");
            var files = new List<FileM>();

            foreach (var fileInfo in fileInfos)
            {
                _logger.LogDebug($"Load file preview '{fileInfo.Id}'");
                var file = new PhotoFileM(fileInfo, _task, _serviceProvider.GetService<ILogger<PhotoFileM>>(), _fileGroups, FileInfoTools.GetFileInfoWrapper(), _cerebellumConfigurationProvider);
                file.FilePath = _taskFileCacheService.CalcTaskFilePath(new TaskFileInfoM() { Id = file.Id, FileType = file.Type, SystemName = file.RemoteFileName });
                files.Add(file);
            }

            _logger.LogDebug("Load files preview icon complited!");

            SyncFileList(files, FileType.Photo);
        }

        /// <summary>
        /// For each entry builds a DefaultFileM of the given type, loads its icon, computes its
        /// cache path and publishes it on LoadedFileObservable before the merge, so subscribers
        /// also see models that SyncFileList then drops for Ids already in AllFiles. An error is
        /// logged and skips the merge.
        /// </summary>
        private async Task AddFiles(IEnumerable<FileEntry> fileInfos, FileType fileType)
        {
            try
            {
                _logger.LogInformation($"Add files. Type = '{fileType}'");
                var result = new List<FileM>();
                foreach (FileEntry fileInfo in fileInfos)
                {
                    _logger.LogInformation($"Add file {fileInfo.Id}");
                    var file = new DefaultFileM(fileInfo, _task, fileType, _fileGroups, FileInfoTools.GetFileInfoWrapper());

                    await file.LoadIcon();
                    file.FilePath = _taskFileCacheService.CalcTaskFilePath(new TaskFileInfoM() { Id = file.Id, FileType = file.Type, SystemName = file.RemoteFileName });
                    result.Add(file);
                    LoadedFileObservable.OnNext(file);
                }

                SyncFileList(result, fileType);

                _logger.LogInformation(
                    $"File loaded for {_task.Id} / count: {fileInfos.Count()}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in AddFiles");
            }
        }

        /// <summary>
        /// Opens each photo's cached stream, taking FilePath from the stream's Name, and computes
        /// its distance. It then links sub-photos to parents: a photo whose ParentPhotoId is found
        /// in AllFiles gets the parent's RemoteFileName as ParentTemplateName, and the parent is
        /// marked IsUsed. Any error stops the rest and is only logged.
        /// </summary>
        private async Task AddPhotos(IEnumerable<FileEntry> phlist)
        {
            try
            {
                _logger.LogDebug("Add photo. Type = 'Photo'");
                foreach (var fileInfo in phlist)
                {
                    // The lookup relies on LoadPreviewIcon having merged this Id into AllFiles
                    // just before.
                    var file = AllFiles.FirstOrDefault(w => w.Id == fileInfo.Id);
                    var stream = await _taskFileCacheService.GetTaskFileStream(
                        new TaskFileInfoM() { Id = file.Id, FileType = file.Type, SystemName = file.RemoteFileName }, null, null);
                    file.FilePath = stream.Name;
                    file.File = stream;

                    (file as PhotoFileM).CalculateDistance();

                    LoadedFileObservable.OnNext(file);
                }

                var subphoto = AllFiles.Where(w => w.Type == FileType.Photo).Select(w => w as PhotoFileM);
                foreach (var item in subphoto)
                {
                    if (item.ParentPhotoId.HasValue)
                    {
                        if (AllFiles.FirstOrDefault(w => w.Id == item.ParentPhotoId) is PhotoFileM parentPhoto)
                        {
                            item.ParentTemplateName = parentPhoto.RemoteFileName;
                            parentPhoto.IsUsed = true;
                        }
                    }
                }

                this.RaisePropertyChanged(nameof(HasGpsPhotos));

                _logger.LogInformation($"Photos loaded for {_task.Id} / count: {phlist.Count()}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in AddPhotos");
            }
        }

        /// <summary>
        /// Merges a fresh list for one type into AllFiles by Id, leaving other types alone. Codes:
        /// 1 add, 2 update, 3 remove. Example: current Ids 1 and 2, new Ids 2 and 3: 1 is removed,
        /// the existing 2 keeps its object and only takes the group of the new 2, resolved through
        /// CurrentFileGroups, and 3 is added. Keeping existing objects keeps state already set on
        /// them, such as FilePath and streams.
        /// </summary>
        private void SyncFileList(List<FileM> newFiles, FileType ftype)
        {
            lock (_fileSyncLocker)
            {
                // ToList snapshots this type's files before AllFiles is modified below.
                var currentFiles = AllFiles.Where(w => w.Type == ftype).ToList();
                var syncList = new Dictionary<FileM, int>();

                foreach (var tFile in currentFiles)
                {
                    //Exists in Current & New => Update
                    //Exists only Current => Remove
                    var svFile = newFiles.FirstOrDefault(w => w.Id == tFile.Id);
                    if (svFile == null)
                    {
                        syncList.Add(tFile, 3);
                        continue;
                    }
                    else
                    {
                        syncList.Add(svFile, 2);
                    }
                }

                foreach (var file in newFiles)
                {
                    //Exists only New => Add
                    if(currentFiles.All(w => w.Id != file.Id))
                    {
                        syncList.Add(file, 1);
                    }
                }

                foreach (var sFile in syncList)
                {
                    switch (sFile.Value)
                    {
                        case 1:
                            AllFiles.Add(sFile.Key);
                            break;

                        case 2:
                            AllFiles.FirstOrDefault(w => w.Id == sFile.Key.Id).Group = CurrentFileGroups.FirstOrDefault(w => w.Id == sFile.Key.Group.Id);
                            break;

                        case 3:
                            AllFiles.Remove(sFile.Key);
                            break;

                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a type to the label used by the save dialog; the labels match those AddFiles passes
        /// to the open dialog, and any other type falls back to Image Files.
        /// </summary>
        private string GetFileFilter(FileType fileType)
        {
            switch (fileType)
            {
                case FileType.Photo:
                    return "Image Files";

                case FileType.File:
                    return "All Files";

                case FileType.Audio:
                    return "Audio Files";

                case FileType.Video:
                    return "Video Files";

                default:
                    return "Image Files";
            }
        }


        #endregion Aditionals
    }
}
