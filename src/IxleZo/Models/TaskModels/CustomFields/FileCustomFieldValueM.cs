/*
 * Holds the value of a task custom field whose content is a list of files, and drives the editor
 * that shows it. SetInitValue fills the offered sticker groups and turns the stored JSON entries
 * into file models matched against the task's attachments. Those matched attachment entries, kept
 * in _initFiles, are the baseline that HasChange and GetChangedFiles compare the live FieldFiles
 * list against. The commands add local files within type, count and size limits, remove a
 * selection, open or inspect a file, and set stickers. Each edit ends in Refresh, which
 * re-evaluates the add and remove commands and reports the change state. CustomEntry turns the
 * current list into the saved key and value, and OpenFile reads the task that SetInitValue stores.
 */
using Avalonia.Controls;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Controls.FileInfoWindow.Fabrics;
using IxleZo.Controls.FileInfoWindow.ViewModels;
using IxleZo.Controls.FileInfoWindow.Views;
using IxleZo.Controls.SetSticker.ViewModels;
using IxleZo.Controls.SetSticker.Views;
using IxleZo.Services.ClipboardService;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.TaskCreationFabric;
using IxleZo.Tools;
using DesktopCoreLib.Models.Files;
using DesktopCoreLib.Models.Geo;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.FileInfoService;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.FileService.Models;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.ProcessService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MsBox.Avalonia.ViewModels.Commands;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace IxleZo.Models.TaskModels.CustomFields;

internal class FileCustomFieldValueM : CustomFieldValueM
{
    private readonly ILogger<FileCustomFieldValueM> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly IFileMFabric _fileMFabric;
    private readonly IAppDictionariesService _modelDictionariesProvider;
    private readonly ITaskFileCacheService _fileCacheService;
    private readonly IDialogOpenService _dialogOpenService;
    private readonly ILocalizationService _ls;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly IProcessService _osProcessService;
    private readonly IFileInfoViewFabric _fileInfoViewFabric;
    private readonly IClipboardService _clipboardService;
    private readonly ITaskCreationWindowFabric _taskCreationWindowFabric;
    private readonly IFileService _fileService;
    private readonly IFileInfoFabric _fileInfoFabric;
    /// <summary>
    /// Current contents of the field, mixing server file models and LocalCustomFieldFileM items
    /// added from disk; views and the change checks all read this list.
    /// </summary>
    private readonly ObservableCollection<IFileM> _fieldFiles;
    /// <summary>
    /// Groups offered as stickers, cleared and rebuilt on each SetInitValue call and read by
    /// CalcSticker and the sticker picker.
    /// </summary>
    private readonly ObservableCollection<FileGroupM> _fileGroups;
    private readonly CerebellumRestLib.Models.User _user;
    /// <summary>
    /// Files the sticker commands act on; CanSetSticker requires it to be non-null and non-empty.
    /// </summary>
    private ObservableCollection<IFileM> _selectedFiles;
    /// <summary>
    /// Task passed to SetInitValue, possibly null; OpenFile reads its geolocation for images.
    /// </summary>
    private TaskM _taskM;
    /// <summary>
    /// Attachment entries matched at load; HasChange and GetChangedFiles treat them as the
    /// unchanged state.
    /// </summary>
    private List<FileEntry> _initFiles;
    private CapabilityRights _caps;

    /// <summary>
    /// Some services arrive as arguments and the rest are resolved from the provider;
    /// GetRequiredService throws, so construction fails when the logger, task creation fabric, file
    /// service or file info fabric is not registered. The current user is read once here.
    /// </summary>
    public FileCustomFieldValueM(CustomFieldM customField, IServiceProvider serviceProvider, IFileMFabric fileMFabric,
        IAppDictionariesService modelDictionariesProvider, ITaskFileCacheService fileCacheService,
        IDialogOpenService dialogOpenService, ILocalizationService ls, ICurrentUserProvider currentUserProvider,
        IProcessService osProcessService, IFileInfoViewFabric fileInfoViewFabric, IClipboardService clipboardService) : base(customField)
    {
        _serviceProvider = serviceProvider;
        _logger = serviceProvider.GetRequiredService<ILogger<FileCustomFieldValueM>>();
        _fileMFabric = fileMFabric;
        _modelDictionariesProvider = modelDictionariesProvider;
        _fileCacheService = fileCacheService;
        _dialogOpenService = dialogOpenService;
        _ls = ls;
        _currentUserProvider = currentUserProvider;
        _osProcessService = osProcessService;
        _fileInfoViewFabric = fileInfoViewFabric;
        _clipboardService = clipboardService;

        _taskCreationWindowFabric = _serviceProvider.GetRequiredService<ITaskCreationWindowFabric>();
        _fileService = _serviceProvider.GetRequiredService<IFileService>();
        _fileInfoFabric = _serviceProvider.GetRequiredService<IFileInfoFabric>();
        _user = _currentUserProvider.GetCurrentUser();

        _fieldFiles = new ObservableCollection<IFileM>();
        _initFiles = new List<FileEntry>();
        _fileGroups = new ObservableCollection<FileGroupM>();
        _selectedFiles = new ObservableCollection<IFileM>();
    }

    public override string this[string columnName]
    {
        // Validation for data-bound columns: only the Value column is ever checked, and a hidden
        // field reports nothing.
        get
        {
            if (!IsVisible)
            {
                return null;
            }

            // The min-count message appears only once the field has been edited and holds at least
            // one file; an empty or untouched field reports no error here.
            if (columnName == nameof(Value) && HasChange && FieldFiles.Count > 0 &&
                FieldFiles.Count < CustomField.MinCount)
            {
                return string.Format(_ls["FieldMinCountConstraint"], CustomField.MinCount);
            }

            return null;
        }
    }

    /// <summary>
    /// The field-level error is the same text as the Value column error.
    /// </summary>
    public override string Error => this[nameof(Value)];

    public override async Task SetInitValue(object initValue, TaskM taskM)
    {
        // Both lists are cleared first, so calling this again replaces the previous state instead
        // of appending to it.
        FieldFiles.Clear();
        _initFiles.Clear();

        _taskM = taskM;
        // A null task gives an empty attachment list, so every stored entry is skipped below.
        var taskFiles = _taskM?.Attachments ?? new List<FileEntry>();

        // The bound group collection is emptied and refilled in place rather than replaced, so the
        // view keeps the same instance.
        CurrentFileGroups.Clear();
        var tempGroups = _modelDictionariesProvider.GetFileGroups();
        // With no task, every group that lists any work type passes; with a task, only groups for
        // its work type or marked for all.
        var groups = tempGroups
            .Where(fg => fg.IsForAll ||
                         fg.AccessableInWorkTypes.Any(awt => _taskM == null || awt.Id == _taskM.IdWorkType)).ToList();

        // A null StickerIds list means no restriction by sticker. Example: the work type filter
        // leaves groups {0, 5, 7} and StickerIds is [7], so filtering leaves {7} and the zero
        // group is then inserted, giving {0, 7}.
        if (CustomField.StickerIds != null)
        {
            groups = groups.Where(w => CustomField.StickerIds.Any(q => q == w.Id)).ToList();
            // Group Id 0 is put back at the front after filtering by sticker Ids, so the "no
            // sticker" choice stays available. If no group has Id 0, nothing is inserted.
            var zeroGroup = tempGroups.FirstOrDefault(w => w.Id == 0);
            if (zeroGroup != null)
            {
                groups.Insert(0, zeroGroup);
            }
        }
        
        groups.ForEach(w =>
        {
            CurrentFileGroups.Add(w);
        });

        // A null, empty or whitespace value loads no files, but the groups above are still
        // rebuilt.
        if (!string.IsNullOrWhiteSpace(initValue?.ToString()))
        {
            // The stored value is a JSON array of entries; files whose Id is not among the task
            // attachments are skipped, so a stale entry silently drops out.
            var fieldFiles = JsonConvert.DeserializeObject<IEnumerable<FileCustomFieldValue>>(initValue.ToString());

            foreach (var item in fieldFiles)
            {
                var file = taskFiles.FirstOrDefault(w => w.Id == item.FileId);
                if (file == null)
                {
                    continue;
                }

                // The factory receives the full group list, not the filtered CurrentFileGroups.
                var fileM = _fileMFabric.CreateFileM(file, _modelDictionariesProvider.GetFileGroups(), _taskM) as FileM;
                // Default and video models only load their icons, while photo models also get an
                // opened cached file.
                if (fileM is DefaultFileM defaultFileM)
                {
                    defaultFileM.LoadIcon();
                }
                else if (fileM is VideoFileM videoFileM)
                {
                    videoFileM.LoadIcon();
                }
                else if (fileM is PhotoFileM photoFileM)
                {
                    // Photos are fetched from the cache before the path is set, so the distance
                    // can be calculated from the opened file.
                    FileStream f = await _fileCacheService.GetTaskFileStream(new TaskFileInfoM
                    {
                        Id = photoFileM.Id,
                        FileType = photoFileM.Type,
                        SystemName = photoFileM.RemoteFileName
                    }, null, null);

                    photoFileM.FilePath = f.Name;
                    photoFileM.File = f;
                    photoFileM.CalculateDistance();
                }

                // The computed cache path is assigned to every file, overwriting the path taken
                // from the photo stream.
                fileM.FilePath = _fileCacheService.CalcTaskFilePath(new TaskFileInfoM
                {
                    Id = file.Id,
                    FileType = fileM.Type,
                    SystemName = fileM.RemoteFileName
                });
                FieldFiles.Add(fileM);

                // Only files actually found among the attachments are recorded as the starting
                // state for change detection.
                _initFiles.Add(file);
            }
        }

        // The counter text depends on FieldFiles, so it is re-announced once loading ends.
        OnPropertyChanged(() => CountStatText);
    }

    public override bool HasChange
    {
        // Checks run from cheapest to most detailed and return at the first difference found:
        // local additions, then removals, then sticker edits on files kept from load.
        get
        {
            // Any locally added file counts as a change, since it has no server entry to compare
            // against.
            if (FieldFiles.Any(w => w is LocalCustomFieldFileM))
            {
                return true;
            }

            // A file present at load but no longer in the field means it was removed.
            if (_initFiles.Any(w => !FieldFiles.Any(q =>
                {
                    return q is FileM file && file.Id.Equals(w.Id);
                })))
            {
                return true;
            }

            // At this point no file was added locally and none was removed; server files that were
            // not loaded from the task are skipped because they have no baseline entry.
            foreach (var fileM in FieldFiles)
            {
                if (fileM is FileM file)
                {
                    var fileEntry = _initFiles.FirstOrDefault(q => q.Id == file.Id);
                    if (fileEntry != null)
                    {
                        // Group Id 0 and no group both mean "no sticker", so either maps to null
                        // before comparing with the stored sticker.
                        int? stickerId = fileM.Group?.Id == 0 || fileM.Group == null ? null : fileM.Group?.Id;

                        if (fileEntry.Sticker == null && stickerId != null)
                        {
                            return true;
                        }

                        if (fileEntry.Sticker != null && stickerId == null)
                        {
                            return true;
                        }

                        // Both stickers are set here, so only differing Ids count as a change.
                        if (fileEntry.Sticker?.Id != stickerId)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }

    public override KeyValuePair<string, CustomFieldValue> CustomEntry => GetValue();

    public override void SetCapabilityRights(CapabilityRights caps)
    {
        // The rights are kept in this instance and then passed to the base class.
        _caps = caps;

        base.SetCapabilityRights(_caps);
    }

    /// <summary>
    /// Lists only files loaded from the task whose sticker differs from the stored one; added and
    /// removed files are not reported. Uses the same Id 0 rule as HasChange.
    /// </summary>
    public IEnumerable<FileM> GetChangedFiles()
    {
        var changeFiles = new List<FileM>();
        foreach (var fileM in FieldFiles)
        {
            if (fileM is FileM file)
            {
                var fileEntry = _initFiles.FirstOrDefault(q => q.Id == file.Id);
                if (fileEntry != null)
                {
                    int? stickerId = fileM.Group?.Id == 0 || fileM.Group == null ? null : fileM.Group?.Id;

                    if (fileEntry.Sticker == null && stickerId != null)
                    {
                        changeFiles.Add(file);
                    }
                    else if (fileEntry.Sticker != null && stickerId == null)
                    {
                        changeFiles.Add(file);
                    }
                    else if (fileEntry.Sticker?.Id != stickerId)
                    {
                        changeFiles.Add(file);
                    }
                }
            }
        }

        return changeFiles;
    }

    public ObservableCollection<IFileM> SelectedFiles
    {
        get => _selectedFiles;
        // RaiseAndSetIfChanged notifies the view only when the collection instance is replaced,
        // not when its items change.
        set => this.RaiseAndSetIfChanged(ref _selectedFiles, value);
    }

    public ObservableCollection<FileGroupM> CurrentFileGroups => _fileGroups;

    /// <summary>
    /// Grouping is selected by default only while there are at most 20 groups.
    /// </summary>
    public bool DefaultSelectFileGroups => CurrentFileGroups.Count() <= 20;

    public ObservableCollection<IFileM> FieldFiles => _fieldFiles;

    /// <summary>
    /// Example: a field named "Photos" with 2 files and MaxCount 5 shows "Photos (2/5)".
    /// </summary>
    public string CountStatText => $"{CustomField.NameRus} ({FieldFiles.Count}/{CustomField.MaxCount})";
    /// <summary>
    /// Example: with MaxCount 5 and 5 files present this is false, which also disables
    /// OpenAddBtnsPanelCmd.
    /// </summary>
    public bool CanAddGeneral => !IsReadOnly && CustomField.MaxCount > FieldFiles.Count;

    /// <summary>
    /// Photo, signature and QR code availability come from FileSemantics, while plain file, audio
    /// and video come from FileTypes, as in CanAdd.
    /// </summary>
    public bool CanAddPhoto => !IsReadOnly &&
                               (!CustomField.FileSemantics.Any() || CustomField.FileSemantics.Contains("PHOTO"));

    public bool CanAddSignature => !IsReadOnly &&
                                   (!CustomField.FileSemantics.Any() || CustomField.FileSemantics.Contains("SIGNATURE"));

    public bool CanAddQRcode => !IsReadOnly &&
                                (!CustomField.FileSemantics.Any() || CustomField.FileSemantics.Contains("QRCODE"));

    public bool CanAddFile => !IsReadOnly && (!CustomField.FileTypes.Any() || CustomField.FileTypes.Contains("FILE"));
    public bool CanAddAudio => !IsReadOnly && (!CustomField.FileTypes.Any() || CustomField.FileTypes.Contains("SOUND"));

    public bool CanAddVideo => !IsReadOnly && (!CustomField.FileTypes.Any() || CustomField.FileTypes.Contains("VIDEO"));

    private ICommand _openAddBtnsPanelCmd;

    /// <summary>
    /// The command is created on first access and reused afterwards.
    /// </summary>
    public ICommand OpenAddBtnsPanelCmd => _openAddBtnsPanelCmd ??= new RelayCommand(OpenAddBtnsPanel, CanOpenAddBtnsPanel);

    private bool CanOpenAddBtnsPanel(object obj)
    {
        return CanAddGeneral;
    }

    private void OpenAddBtnsPanel(object obj)
    {
        // Only a SplitButton parameter opens its flyout; any other parameter does nothing.
        var btn = obj as Avalonia.Controls.SplitButton;
        if (btn != null)
        {
            btn.Flyout.ShowAt(btn);
        }
    }

    private AsyncCommand _addCmd;

    public AsyncCommand AddCmd => _addCmd ??= new AsyncCommand(Add, CanAdd);

    /// <summary>
    /// The command parameter names the kind of file; an empty semantics or type list allows every
    /// kind.
    /// </summary>
    private bool CanAdd(object obj)
    {
        // The checks run in order: edit rights, then the count limit, then the kind named by the
        // parameter.
        if (IsReadOnly)
        {
            return false;
        }

        var paramStr = obj.ToString();

        // Example: MaxCount 3 with 3 files returns false for every kind, even an allowed one.
        if (CustomField.MaxCount <= FieldFiles.Count)
        {
            return false;
        }

        bool res = false;
        switch (paramStr)
        {
            case "photo":
                res = !CustomField.FileSemantics.Any() || CustomField.FileSemantics.Contains("PHOTO");
                break;
            case "signature":
                res = !CustomField.FileSemantics.Any() || CustomField.FileSemantics.Contains("SIGNATURE");
                break;
            case "qrcode":
                res = !CustomField.FileSemantics.Any() || CustomField.FileSemantics.Contains("QRCODE");
                break;
            case "file":
                res = !CustomField.FileTypes.Any() || CustomField.FileTypes.Contains("FILE");
                break;
            case "audio":
                res = !CustomField.FileTypes.Any() || CustomField.FileTypes.Contains("SOUND");
                break;
            case "video":
                res = !CustomField.FileTypes.Any() || CustomField.FileTypes.Contains("VIDEO");
                break;
            // An unknown kind string is never allowed.
            default:
                res = false;
                break;
        }

        return res;
    }

    private async Task Add(object obj)
    {
        // The CanAdd check is repeated so that a disallowed kind or a full field returns at once,
        // even when the command runs without its can-execute check.
        if (!CanAdd(obj))
        {
            return;
        }

        var paramStr = obj.ToString();

        // DOCUMENT is the fallback type; each allowed kind sets its own dialog filter, extension
        // pattern and file type.
        var fileType = FileType.DOCUMENT;

        var fileTypes = string.Empty;
        var ext = string.Empty;

        switch (paramStr)
        {
            case "photo":
                fileTypes = "Image Files";
                ext = "*.jpg|*.jpeg|*.png";
                fileType = FileType.IMAGE;
                break;
            case "signature":
            // Signature and QR code files cannot be added here, so these kinds only show a notice
            // and change nothing.
            case "qrcode":
                await _dialogOpenService.Show(_ls["OnlyMobileText"], _ls["OnlyMobileTitle"],
                    EMessageBoxButton.OK, EMessageBoxImage.Information, _dialogOpenService.GetActiveWindow());
                return;
            case "file":
                fileTypes = "All Files|*.*";
                ext = "*";
                fileType = FileType.DOCUMENT;
                break;
            case "audio":
                fileTypes = "Audio Files";
                ext = "*.mp3|*.wma|*.aac|*.wav";
                fileType = FileType.SOUND;
                break;
            case "video":
                fileTypes = "Video Files";
                ext = "*.flv|*.3gp|*.avi|*.mov|*.wmv|*.mp4";
                fileType = FileType.VIDEO;
                break;
        }

        var files = await _dialogOpenService.OpenFileDialog(true, ext, fileTypes);
        // A null result from the dialog ends the add with nothing changed.
        if (files == null)
        {
            return;
        }
        // The whole selection is rejected if it would exceed MaxCount, so no partial add happens
        // here.
        if (FieldFiles.Count + files.Length > CustomField.MaxCount)
        {
            await _dialogOpenService.Show(string.Format(_ls["FieldMaxCountConstraint"],
                CustomField.MaxCount), _ls["Information"],
                EMessageBoxButton.OK, EMessageBoxImage.Information, _dialogOpenService.GetActiveWindow());
            return;

        }

        // All files are checked for size before any is added; the first one out of range aborts
        // the whole add.
        foreach (var file in files)
        {
            var fileInfo = _fileInfoFabric.Create(file);

            // A null MinSize or MaxSize means that bound is not checked.
            if (CustomField.MinSize != null)
            {
                if (fileInfo.Length < CustomField.MinSize.Value)
                {
                    await _dialogOpenService.Show(string.Format(_ls["FieldMinSizeConstraint"],
                        fileInfo.Name, CustomField.MinSize), _ls["Information"],
                    EMessageBoxButton.OK, EMessageBoxImage.Information, _dialogOpenService.GetActiveWindow());
                    return;
                }
            }

            if (CustomField.MaxSize != null)
            {
                if (fileInfo.Length > CustomField.MaxSize.Value)
                {
                    await _dialogOpenService.Show(string.Format(_ls["FieldMaxSizeConstraint"],
                        fileInfo.Name, CustomField.MaxSize), _ls["Information"],
                        EMessageBoxButton.OK, EMessageBoxImage.Information, _dialogOpenService.GetActiveWindow());
                    return;
                }
            }
        }

        // Each file is opened for reading and kept open in the model so it can be uploaded later;
        // the Guid identifies it in the saved value.
        foreach (var file in files)
        {
            // Each new model gets a fresh Guid and the sticker from CalcSticker, which is null
            // unless exactly one real group can be applied automatically.
            var fileM = new LocalCustomFieldFileM(Guid.NewGuid().ToString())
            {
                File = new FileStream(file, FileMode.Open, FileAccess.Read),
                FilePath = file,
                Name = Path.GetFileName(file),
                Type = fileType,
                Group = CalcSticker()
            };
            FieldFiles.Add(fileM);

            // Stops once MaxCount is reached.
            if (FieldFiles.Count >= CustomField.MaxCount)
            {
                break;
            }
        }

        // Notifications are raised explicitly because the counts and flags are computed from
        // FieldFiles.
        OnPropertyChanged(() => CanAddGeneral);
        OnPropertyChanged(() => CanAddPhoto);
        OnPropertyChanged(() => CanAddFile);
        OnPropertyChanged(() => CanAddAudio);
        OnPropertyChanged(() => CanAddVideo);
        OnPropertyChanged(() => CountStatText);
        OnPropertyChanged(() => Error);

        // Refresh re-evaluates both commands and tells listeners that the field now differs from
        // its loaded state.
        Refresh();
    }

    private AsyncCommand _removeCmd;

    public AsyncCommand RemoveCmd => _removeCmd ??= new AsyncCommand(Remove, CanRemove);

    /// <summary>
    /// Availability depends on edit rights and a non-empty field, not on what is selected.
    /// </summary>
    private bool CanRemove(object obj)
    {
        if (IsReadOnly)
        {
            return false;
        }

        if (FieldFiles.Count == 0)
        {
            return false;
        }

        return true;
    }

    private async Task Remove(object obj)
    {
        if (!CanRemove(obj))
        {
            return;
        }

        // The parameter is expected to be the selected items; any other parameter skips the dialog
        // and the removal, but the notifications below still fire.
        var selectedList = obj as IEnumerable<object>;
        if (selectedList != null)
        {
            var res = await _dialogOpenService.Show(_ls["DialogFilesRemoveMessage"],
                _ls["DialogFilesRemoveTitle"],
                EMessageBoxButton.YesNo, EMessageBoxImage.Question, _dialogOpenService.GetActiveWindow());
            if (res != EMessageBoxResult.Yes)
            {
                return;
            }

            // The selection is copied first because it may be bound to FieldFiles and change while
            // files are removed.
            var saveList = new List<object>();
            foreach (var item in selectedList)
            {
                saveList.Add(item);
            }

            saveList.ForEach(w =>
            {
                FieldFiles.Remove(w as IFileM);
                ((w as LocalCustomFieldFileM)?.File as IDisposable)?.Dispose();
            });
        }

        // The same notifications as in Add are raised, since removal changes the counts and the
        // flags.
        OnPropertyChanged(() => CanAddGeneral);
        OnPropertyChanged(() => CanAddPhoto);
        OnPropertyChanged(() => CanAddFile);
        OnPropertyChanged(() => CanAddAudio);
        OnPropertyChanged(() => CanAddVideo);
        OnPropertyChanged(() => CountStatText);
        OnPropertyChanged(() => Error);

        Refresh();
    }

    private ICommand _openFileCmd;

    public ICommand OpenFileCmd => _openFileCmd ??= new AsyncCommand(OpenFile);

    private async Task OpenFile(object parameter)
    {
        // Only FileM parameters are handled; anything else returns quietly inside the try.
        FileM file = parameter as FileM;
        try
        {
            if (file == null)
            {
                return;
            }

            // DownloadFile reports its own failures, so if the file is still missing afterwards
            // this method returns without another message.
            await DownloadFile(file);

            if (!file.Exists)
            {
                return;
            }

            // Images open in the in-app viewer, while video and every other type are handed to the
            // operating system.
            if (file.Type == FileType.VIDEO)
            {
                _osProcessService.Start(file.FilePath);
            }
            else if (file.Type == FileType.IMAGE)
            {
                LocationPoint taskLocation = null;
                // Latitude and Longitude are read only when the task reports a geolocation.
                if (_taskM.HasGeolocation)
                {
                    taskLocation = new LocationPoint();
                    taskLocation.Lat = _taskM.Latitude.Value;
                    taskLocation.Lon = _taskM.Longitude.Value;
                }
                // The viewer gets every server image in the field, ordered by Id, so the user can page
                // through them.
                _dialogOpenService.OpenImage(file as PhotoFileM,
                    _fieldFiles.Where(w => w.Type == FileType.IMAGE).OfType<PhotoFileM>().OrderBy(w => w.Id),
                    _osProcessService, null, taskLocation);
            }
            else
            {
                _osProcessService.Start(file.FilePath);
            }
        }
        catch(Exception e)
        {
            _logger.LogError(e, "Error in OpenFile");
            await _dialogOpenService.Show(e.Message,
                _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _dialogOpenService.GetActiveWindow());
        }
    }

    private ICommand _openFileInfoCmd;

    public ICommand OpenFileInfoCmd => _openFileInfoCmd ??= new RelayCommand(OpenFileInfo, CanOpenFileInfo);

    private bool CanOpenFileInfo(object obj)
    {
        // Only FileM models get the information window.
        return obj != null && obj is FileM;
    }

    private void OpenFileInfo(object obj)
    {
        if (!CanOpenFileInfo(obj))
        {
            return;
        }

        // The current user is read again here, and its Uri is passed to the view model as a
        // string.
        var vm = new FileInfoVM(obj as FileM, _currentUserProvider.GetCurrentUser().Uri.ToString(), _clipboardService, _osProcessService);

        var w = _fileInfoViewFabric.GetFileInfoView();
        w.DataContext = vm;
        // The dialog is opened without awaiting it, so the command completes as soon as the window
        // is shown.
        w.ShowDialog(_dialogOpenService.GetActiveWindow());
    }

    private ICommand _setStickerCmd;

    public ICommand SetStickerCmd => _setStickerCmd ??= new AsyncCommand(SetSticker, CanSetSticker);

    private bool CanSetSticker(object obj)
    {
        // The command parameter is not checked; only a non-empty selection and edit rights matter.
        return SelectedFiles != null && SelectedFiles.Any() && !IsReadOnly;
    }

    private async Task SetSticker(object obj)
    {
        try
        {
            if (!CanSetSticker(obj))
            {
                return;
            }

            // A parameter that is not a FileGroupM gives null, which clears the sticker on every
            // selected file.
            var group = obj as FileGroupM;

            _logger.LogDebug("SetSticker " + group?.Name);

            MoveToFileGroup(SelectedFiles, group);
        }
        catch(CerebellumRestLib.Helpers.WebException ex)
        {
            await _dialogOpenService.Show(ex.Message,
                _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _dialogOpenService.GetActiveWindow());
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in SetSticker");
            await _dialogOpenService.Show(e.Message,
               _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _dialogOpenService.GetActiveWindow());
        }
    }

    ICommand _setStickerFrmCmd;

    public ICommand SetStickerFrmCmd => _setStickerFrmCmd ??= new AsyncCommand(SetStickerFrm, CanSetSticker);

    private async Task SetStickerFrm(object obj)
    {
        try
        {
            if (!CanSetSticker(obj))
            {
                return;
            }

            // The picker lists CurrentFileGroups; a null result, such as closing without a choice,
            // leaves every sticker unchanged.
            var w = new SetStickerV();
            var vm = new SetStickerVM(_serviceProvider.GetRequiredService<ILogger<SetStickerVM>>(), CurrentFileGroups);
            w.DataContext = vm;
            var fileGroup = await w.ShowDialog<FileGroupM>(_dialogOpenService.GetActiveWindow());

            if(fileGroup != null)
            {
                _logger.LogDebug("SetSticker " + fileGroup.Name);
                MoveToFileGroup(SelectedFiles, fileGroup);
            }
        }
        catch (CerebellumRestLib.Helpers.WebException ex)
        {
            await _dialogOpenService.Show(ex.Message,
                _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _dialogOpenService.GetActiveWindow());
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in SetSticker");
            await _dialogOpenService.Show(e.Message,
               _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _dialogOpenService.GetActiveWindow());
        }
    }

    private void MoveToFileGroup(IEnumerable<IFileM> files, FileGroupM sticker)
    {
        // Each file gets the same group instance, or null; afterwards Refresh reports the new
        // change state so stickers that differ from load show up.
        foreach (var file in files)
        {
            file.Group = sticker;
        }
        Refresh();
    }

    /// <summary>
    /// A sticker is applied automatically only when the field allows it and exactly one real group
    /// (Id not 0) is available.
    /// </summary>
    private FileGroupM CalcSticker()
    {
        // Example: available groups {0, 5} give 5, while {0, 5, 7} and {0} both give null.
        if (CustomField.AutoApplySticker)
        {
            if (_fileGroups.Count(w => w.Id != 0) == 1)
            {
                return _fileGroups.FirstOrDefault(w => w.Id != 0);
            }
        }

        return null;
    }

    /// <summary>
    /// Nothing is downloaded when the file already exists at its path; otherwise the path is
    /// replaced with the cached download.
    /// </summary>
    private async Task DownloadFile(FileM fileM)
    {
        // The existence check uses the current path, so files loaded with a computed cache path
        // skip the download once they are cached.
        if (_fileService.Exists(fileM.FilePath))
        {
            return;
        }

        try
        {
            // The token comes from a local source that this method never cancels.
            var source = new CancellationTokenSource();
            var token = source.Token;
            fileM.FilePath = await _fileCacheService.GetTaskFilePath(new TaskFileInfoM
            {
                Id = fileM.Id,
                FileType = fileM.Type,
                SystemName = fileM.RemoteFileName
            }, null, null, token);
            // The file model is refreshed after its path changes, before OpenFile checks whether
            // the file exists.
            fileM.RefreshFileInfo();
        }
        catch (Exception e)
        {
            System.Net.WebException w = e as System.Net.WebException;
            // A cancelled request is ignored; any other failure is reported to the user and not
            // rethrown.
            if (w == null || w.Status != WebExceptionStatus.RequestCanceled)
            {
                // On failure the path keeps its old value, and the user sees a notice that names
                // the file.
                await _dialogOpenService.Show(_ls.Localize("Information") + ":" + Environment.NewLine +
                    _ls.Localize("ErrorFileNotAccessible", fileM.Name), _ls.Loc("Information") + "!",
                    EMessageBoxButton.OK, EMessageBoxImage.Information, _dialogOpenService.GetActiveWindow());
            }
        }
    }

    private KeyValuePair<string, CustomFieldValue> GetValue()
    {
        // Local files carry only a Guid and server files only an Id; the other property stays
        // null.
        var files = FieldFiles.Select(w => new FileCustomFieldValueResult
        {
            Guid = (w as LocalCustomFieldFileM)?.Guid,
            Id = (w as FileM)?.Id
        }).ToList();

        // The key is the field's NameTranslit, and the value pairs the field Id with the entry
        // list.
        return new KeyValuePair<string, CustomFieldValue>(CustomField.NameTranslit,
            new CustomFieldValue(CustomField.Id, files));
    }

    private void Refresh()
    {
        // Only the add and remove commands are re-evaluated here; the other commands are not
        // notified.
        AddCmd.OnCanExecuteChanged();
        RemoveCmd.OnCanExecuteChanged();
        // Listeners are given the current change state after every edit.
        ChangeNotification?.Invoke(HasChange);
    }
}
