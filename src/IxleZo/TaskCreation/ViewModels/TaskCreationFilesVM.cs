/*
 * Holds the files attached to a task being created, kept in one list and shown to the view as
 * separate photo, file, audio and video collections. Files come in from an open-file dialog or the
 * clipboard, are read fully into memory, and can be deleted, opened, marked as the main photo or
 * moved to a file group. The file groups offered are narrowed by work type in IsValid, which also
 * rejects files whose group is no longer offered. GetAttachments turns the list into
 * LocalFileModel items for the finished task. Load must be called with a window owner before any
 * command that shows a dialog.
 */
using System;
using IxleZo.Controls.SetSticker.ViewModels;
using IxleZo.Controls.SetSticker.Views;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.ProcessService;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries;
using IxleZo.Extensions;
using IxleZo.Models.TaskModels;
using IxleZo.Services.ClipboardService;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.WindowOwner;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Helpers;
using ReactiveUI;

namespace IxleZo.TaskCreation.ViewModels
{
    /// <summary>
    /// Every change to the file list is followed by InvokeFilesPropertyChanges, because the four
    /// typed collections are rebuilt on each read rather than updated in place.
    /// </summary>
    internal class TaskCreationFilesVM : ViewModelBase
    {
        private readonly ILogger<TaskCreationFilesVM> _logger;
        private readonly ILocalizationService _ls;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly IServiceProvider _serviceProvider;        
        private readonly IEnumerable<FileGroupM> _fileGroups;
        private readonly IProcessService _processService;
        /// <summary>
        /// Rights computed once in the constructor; they gate adding, pasting and the gallery-based
        /// file kinds.
        /// </summary>
        private readonly CapabilityRights _caps;
        /// <summary>
        /// The single store of all attached files; Photos, Files, Audios and Videos are views
        /// filtered from it by FileType.
        /// </summary>
        private readonly ObservableCollection<LocalFileM> _files = new ObservableCollection<LocalFileM>();
        private readonly IClipboardService _clipboardService;
        private LocalFileM? _selectedFile;
        private FileGroupM? _selectedFileGroup;
        /// <summary>
        /// Set only by Load; every dialog opened here is owned by this window, so it stays null
        /// until Load runs.
        /// </summary>
        private IWindowOwner? _windowOwner;
        private int _selectedTabItemIndex;
        /// <summary>
        /// Filled by the view; the group commands act on these files, and do nothing while it is
        /// empty.
        /// </summary>
        private ObservableCollection<LocalFileM> _selectedFiles;
        private ICommand? _filePasteCommand;

        /// <summary>
        /// The file groups are read once from the dictionaries service into _fileGroups; FileGroups
        /// starts as a copy of all of them and is narrowed later by FileGroupsFilter.
        /// </summary>
        public TaskCreationFilesVM(ILogger<TaskCreationFilesVM> logger, IServiceProvider serviceProvider, ILocalizationService ls, IDialogOpenService dialogOpenService, IAppDictionariesService modelDictionariesProvider, IProcessService processService, ICapabilitiesHelper capabilitiesHelper, IClipboardService clipboardService)
        {
            _logger = logger;
            _dialogOpenService = dialogOpenService;
            _serviceProvider = serviceProvider;
            _ls = ls;
            _clipboardService = clipboardService;
            _fileGroups = modelDictionariesProvider.GetFileGroups();
            _processService = processService;
            _caps = new CapabilityRights(capabilitiesHelper.TaskUnitCapability(new()));
            _selectedFiles = new();
            LoadFileGroups();
            SetupCommands();
        }
        #region Public properties

        /// <summary>
        /// Each read builds a new collection, so adding to or removing from it leaves _files
        /// unchanged, while the items in it are the same objects held in _files.
        /// </summary>
        public ObservableCollection<LocalFileM> Photos => new(_files.Where(w => w.Type == FileType.PHOTO));
        public ObservableCollection<LocalFileM> Files => new(_files.Where(w => w.Type == FileType.FILE));
        public ObservableCollection<LocalFileM> Audios => new(_files.Where(w => w.Type == FileType.AUDIO));
        public ObservableCollection<LocalFileM> Videos => new(_files.Where(w => w.Type == FileType.VIDEO));        
        public LocalFileM? SelectedFile
        {
            get => _selectedFile;
            // SelectFileChanged fires on every assignment, before the field changes and even when
            // the value is the same.
            set
            {
                SelectFileChanged?.Invoke(this, value);
                _selectedFile = this.RaiseAndSetIfChanged(ref _selectedFile, value);
            }
        }

        public ObservableCollection<LocalFileM> SelectedFiles
        {
            get => _selectedFiles;
            set => this.RaiseAndSetIfChanged(ref _selectedFiles, value);
        }

        public  ObservableCollection<FileGroupM> FileGroups { get; private set; }
        public FileGroupM? SelectedFileGroup
        {
            get => _selectedFileGroup;
            set => this.RaiseAndSetIfChanged(ref _selectedFileGroup, value);
        }

        /// <summary>
        /// True when there are 20 groups or fewer.
        /// </summary>
        public bool DefaultSelectFileGroups => FileGroups.Count <= 20;        

        public CapabilityRights Caps => _caps;

        public int SelectedTabItemIndex
        {
            get => _selectedTabItemIndex;
            set => this.RaiseAndSetIfChanged(ref _selectedTabItemIndex, value);
        }

        #endregion
       
        #region Public methods

        public void Load(IWindowOwner windowOwner) => _windowOwner = windowOwner;
        public event EventHandler<LocalFileM?> SelectFileChanged;

        /// <summary>
        /// Only files still present on disk are returned, and the details from FileEntry are copied
        /// when it has them. The result holds photos first, then files, then videos, then audios.
        /// </summary>
        public LocalFileModel[] GetAttachments()
        {
            IEnumerable<LocalFileModel> MapFiles(ObservableCollection<LocalFileM> input, FileType type) =>
                input.Where(x => File.Exists(x.FilePath)).Select(x => new LocalFileModel
                {
                    FileType = type,
                    FileInfo = new FileInfo(x.FilePath),
                    AttachmentInfo = x.FileEntry?.Attachment,
                    Author = x.FileEntry?.Author,
                    CreateDate = x.FileEntry?.CreateDate,
                    Origin = x.FileEntry?.Origin,
                    StickerId = x.FileEntry?.Sticker?.Id,
                });

            var resultFiles = MapFiles(Photos, FileType.PHOTO);
            var resultPhotos = MapFiles(Files, FileType.FILE);
            var resultAudio = MapFiles(Videos, FileType.VIDEO);
            var resultVideo = MapFiles(Audios, FileType.AUDIO);

            return resultFiles.Concat(resultPhotos).Concat(resultAudio).Concat(resultVideo).ToArray();
        }

        /// <summary>
        /// Returns null when valid, otherwise a localized message. FileGroupsFilter always runs
        /// first, so FileGroups matches the work type; the file check is done only when a work type
        /// is given.
        /// </summary>
        public string? IsValid(WorkTypeM? workType)
        {
            FileGroupsFilter(workType);
            if (workType is not null)
            {
                foreach (var file in _files)
                {
                    if (file.StickerName is not null)
                    {
                        // A file whose group was hidden by the filter above fails the check, as
                        // does a group name the list never had.
                        if (!FileGroups.Any(x => x.Name == file.StickerName))
                        {
                            return _ls["TaskFileGroupRequired"];
                        }
                    }
                }                
            }
            return null;
        }
        #endregion
        #region Commands

        public ICommand AddFilesCommand { get; private set; }
        public ICommand SetMainPhotoCommand { get; private set; }
        public ReactiveCommand<IEnumerable, Unit> DeleteFilesCommand { get; private set; }
        public ReactiveCommand<string, Unit> OpenFileCommand { get; private set; }
        public ICommand SetFileStickerCmd { get; private set; }
        public ICommand OpenSetFileStickeCmd { get; private set; }

        /// <summary>
        /// Built on first use and kept for later reads.
        /// </summary>
        public ICommand FilePasteCommand =>
            _filePasteCommand ??= new AsyncCommand(FilePaste, CanFilePaste);

        private bool CanFilePaste(object obj) => _clipboardService.CanPaste;

        /// <summary>
        /// The parameter names the target kind; when it is null the active tab chooses it, for
        /// example tab 2 gives "audio".
        /// </summary>
        private async Task FilePaste(object? obj)
        {
            FileType fileType = FileType.PHOTO;
            // A tab index outside 0 to 3 leaves obj null, so CanAddFile fails below and the
            // warning dialog is shown.
            obj ??= SelectedTabItemIndex switch
            {
                0 => "photo",
                1 => "file",
                2 => "audio",
                3 => "video",
                _ => obj
            };
            // Any string not listed keeps the PHOTO default.
            switch (obj)
            {
                case "photo":
                    fileType = FileType.PHOTO;
                    break;
                case "file":
                    fileType = FileType.FILE;
                    break;
                case "audio":
                    fileType = FileType.AUDIO;
                    break;
                case "video":
                    fileType = FileType.VIDEO;
                    break;
            }

            if (!CanAddFile(obj))
            {
                await _dialogOpenService.Show(_ls.Localize("CantPasteText"), _ls.Localize("CantPasteTitle"), EMessageBoxButton.OK, EMessageBoxImage.Warning, _windowOwner.GetWindow());
                return;
            }

            try
            {
                var dropList = await _clipboardService.GetFileDropList();
                // With no file paths on the clipboard, only the photo kind falls back to a
                // clipboard image, which is saved as a temporary .png and then handled like a
                // pasted path.
                if (dropList.Count == 0)
                {
                    if (fileType != FileType.PHOTO)
                    {
                        return;
                    }

                    var image = await _clipboardService.GetImage();
                    if (image is null)
                    {
                        return;
                    }

                    var fullPath = image.SaveFileInTemp(".png");
                    dropList.Add(fullPath);
                }

                // FileInfo.Exists is false for a directory or a missing path, so only existing
                // files go on.
                var convertList = IoHelpers.GetAllFilesRecursively(dropList
                    .Cast<string>()
                    .ToArray())
                    .Select(x => new FileInfo(x))
                    .Where(x => x.Exists)
                    .Select(x =>
                    {
                        return new LocalFileModel
                        {
                            FileType = fileType == FileType.FILE ? fileType : FileFormatHelper.GetType(x.Extension),
                            FileInfo = x,
                        };
                    });

                // Materialised once, so the lazy query is not run a second time by Any and the
                // loop.
                var enumerable = convertList as LocalFileModel[] ?? convertList.ToArray();
                if (!enumerable.Any())
                {
                    return;
                }
                
                foreach (var file in enumerable)
                {
                    AddFile(file.FileInfo.FullName, file.FileType);
                }

                InvokeFilesPropertyChanges();
                _logger.LogDebug("File paste complited!");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in FilePaste");
                // Errors are shown to the user rather than rethrown.
                await _dialogOpenService.Show(e.Message, _ls.Localize("Error"), EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
            }
        }
        #endregion
        #region Private methods

        private void SetupCommands()
        {
            // CanAddFile guards the dialog-based add; the reactive commands have no can-execute
            // check.
            AddFilesCommand = new AsyncCommand(AddFiles, CanAddFile);
            DeleteFilesCommand = ReactiveCommand.CreateFromTask<IEnumerable>(DeleteFiles);
            OpenFileCommand = ReactiveCommand.CreateFromTask<string>(OpenFile);
            SetMainPhotoCommand = ReactiveCommand.CreateFromTask<LocalFileM>(SetMainPhoto);
            SetFileStickerCmd = new AsyncCommand(SetFileSticker);
            OpenSetFileStickeCmd = new AsyncCommand(OpenMoveToGroup);
        }
        /// <summary>
        /// The parameter must be a non-blank kind name and the user must have update rights. Every
        /// kind other than "file" also needs the gallery right, so with that right missing "photo",
        /// "audio" and "video" are refused and "file" is allowed.
        /// </summary>
        private bool CanAddFile(object? obj) =>
            !string.IsNullOrWhiteSpace(obj?.ToString())
            && _caps.CanUpdate
            && (_caps.CanAttachPhotoVideoFromGallery || obj?.ToString() == "file");

        private async Task AddFiles(object? obj)
        {
            try
            {
                _logger.LogInformation("Add files");
                var input = obj?.ToString();
                var wasPhotosEmpty = Photos.Count == 0;
                FileType filesType = FileType.PHOTO;
                var type = string.Empty;
                var name = string.Empty;
                // An unmatched input leaves an empty filter and name and the PHOTO type.
                switch (input)
                {
                    case "photo":
                        type = "*.jpg|*.png|*.jpeg";
                        name = "Image Files";
                        filesType = FileType.PHOTO;
                        break;
                    case "file":
                        type = "*";
                        name = "All Files";
                        filesType = FileType.FILE;
                        break;
                    case "audio":
                        type = "*.mp3|*.wma|*.aac|*.wav";
                        name = "Audio Files";
                        filesType = FileType.AUDIO;
                        break;
                    case "video":
                        type = "*.flv|*.3gp|*.avi|*.mov|*.wmv|*.mp4";
                        name = "Video Files";
                        filesType = FileType.VIDEO;
                        break;
                }
                var fileNames = await _dialogOpenService.OpenFileDialog(true, type, name);

                // A null result from the dialog ends the method with no change.
                if (fileNames == null) return;

                if (filesType == FileType.PHOTO)
                {
                    foreach (var fileName in fileNames)
                    {
                        AddFile(fileName, filesType);
                    }

                    // When the photo list was empty before this batch, the first photo becomes the
                    // main one; AddFile also marks it as soon as the first photo arrives.
                    if (Photos.Any() & wasPhotosEmpty)
                    {
                        Photos[0].IsMainPhoto = true;
                    }

                    InvokeFilesPropertyChanges();
                }
                else
                {
                    foreach (var fileName in fileNames)
                    {
                        AddFile(fileName, filesType);
                    }

                    InvokeFilesPropertyChanges();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in AddFiles");
                throw;
            }
        }
        
        private bool CanUpdateFile(object? obj) => _caps.CanEditFiles;

        private Task DeleteFiles(IEnumerable? arg)
        {
            try
            {
                _logger.LogInformation("Delete files");
                // Cast throws on a null argument, which is logged and rethrown; a file that is not
                // in the list is skipped by Remove.
                var result = Enumerable.Select(arg.Cast<LocalFileM>(), file => file);
                _logger.LogDebug("Files count = '{ResultCount}'", result.Count());
                foreach (var file in result)
                {
                    _files.Remove(file);
                }

                InvokeFilesPropertyChanges();

                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in DeleteFiles");
                throw;
            }
        }

        private Task OpenFile(string path)
        {
            // A blank path does nothing; any other path is passed to the process service as given.
            if (!string.IsNullOrWhiteSpace(path))
            {
                _processService.Start(path);                
            }

            return Task.CompletedTask;
        }

        private async Task SetMainPhoto(LocalFileM image)
        {
            try
            {
                // Clicking the main photo again only clears its flag and returns without raising
                // the collection notifications.
                if (image.IsMainPhoto)
                {
                    image.IsMainPhoto = false;
                    return;
                }

                // All flags are cleared first, so at most one photo stays main after this.
                foreach (var photo in Photos.OfType<LocalFileM>())
                {
                    photo.IsMainPhoto = false;
                }

                image.IsMainPhoto = true;
                InvokeFilesPropertyChanges();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in SetMainPhoto");
                throw;
            }
            
        }

        private bool CanSetSticker(object? obj) => SelectedFiles.Any();
        private async Task SetFileSticker(object? obj)
        {
            try
            {
                if (!CanSetSticker(obj))
                {
                    return;
                }

                // The parameter is the menu item's data context; only a FileGroupM gives a group
                // here.
                var sticker = obj as FileGroupM;
                _logger.LogDebug("SetSticker " + sticker?.Name);
                MoveFileGroup(SelectedFiles, sticker);

                InvokeFilesPropertyChanges();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in SetFileSticker");
                throw;
            }
        }

        /// <summary>
        /// FileEntry is assumed set on every file, which AddFile ensures by creating an empty one
        /// when none is given.
        /// </summary>
        private void MoveFileGroup(IEnumerable<LocalFileM> files, FileGroupM? sticker)
        {
            foreach (var file in files.Cast<LocalFileM>())
            {
                // A group Id below 1 clears the sticker but still records the group name; for
                // example Id 0 with name "Docs" gives Sticker null and StickerName "Docs", while
                // Id 5 gives a Sticker with Id 5.
                if (sticker.Id < 1)
                {
                    file.FileEntry.Sticker = null;
                    file.StickerName = sticker.Name;
                }
                else
                {
                    file.FileEntry.Sticker = new Sticker()
                    {
                        Id = sticker.Id
                    };
                    file.StickerName = sticker.Name;
                }
            }
        }

        private async Task OpenMoveToGroup(object? obj)
        {
            try
            {
                if (!CanSetSticker(obj))
                {
                    return;
                }
                var resultTypeV = new SetStickerV();
                // The dialog lists the current, possibly filtered, FileGroups; a null result means
                // it closed without a choice.
                var context = new SetStickerVM(_serviceProvider.GetRequiredService<ILogger<SetStickerVM>>(), FileGroups);
                resultTypeV.DataContext = context;

                var result = await resultTypeV.ShowDialog<FileGroupM?>(_windowOwner.GetWindow());
                if (result != null)
                {
                    _logger.LogDebug("SetSticker " + result.Name);
                    MoveFileGroup(SelectedFiles, result);
                }
            }
            catch (WebException e)
            {
                _logger.LogError(e, "Error in OpenMoveToGroup");
                throw;
            }
        }
        #endregion

        /// <summary>The "move to group" entry of a tile's menu: opens the group choice for the selected files.</summary>
        public void OnGroupMenuClick(Avalonia.Controls.MenuItem menuItem) => OpenSetFileStickeCmd.Execute(menuItem.DataContext);

        /// <summary>A group of the tile's group menu: the selected files move to it.</summary>
        public void OnSelectFileGroupClick(Avalonia.Controls.MenuItem menuItem) => SetFileStickerCmd.Execute(menuItem.DataContext);

        /// <summary>
        /// Public, so existing files can be added from outside with their FileEntry; without one an
        /// empty entry is made. The whole file is read into memory here, so a missing or unreadable
        /// path throws.
        /// </summary>
        public void AddFile(string fileName, FileType fileType, FileEntry? fileEntry = null)
        {
            var startPhotoCount = Photos.OfType<LocalFileM>().Count();
            var contentArray = File.ReadAllBytes(fileName);
            _files.Add(new LocalFileM(fileName, new MemoryStream(contentArray), fileType, fileEntry ?? new FileEntry()));

            // Marks the first photo as main when this call adds the first one.
            if (Photos.OfType<LocalFileM>().Any() & startPhotoCount == 0)
            {
                Photos.OfType<LocalFileM>().First().IsMainPhoto = true;
            }
        }

        /// <summary>
        /// Called after every change to _files so the view reads the four typed collections again.
        /// </summary>
        private void InvokeFilesPropertyChanges()
        {
            this.RaisePropertyChanged(nameof(Photos));
            this.RaisePropertyChanged(nameof(Files));
            this.RaisePropertyChanged(nameof(Videos));
            this.RaisePropertyChanged(nameof(Audios));
        }

        /// <summary>
        /// Fills FileGroups with every known group and notifies the view.
        /// </summary>
        private void LoadFileGroups()
        {
            FileGroups = new();
            foreach (var fileGroup in _fileGroups)
            {
                FileGroups.Add(fileGroup);
            }
            this.RaisePropertyChanged(nameof(FileGroups));
        }

        /// <summary>
        /// Groups marked IsForAll are always added. Another group stays when no work type is given,
        /// when it has no work-type list, or when its list holds the work type's Id; otherwise it
        /// is removed.
        /// </summary>
        private void FileGroupsFilter(WorkTypeM? workType)
        {
            foreach (var fileGroup in _fileGroups)
            {
                if (fileGroup.IsForAll)
                {
                    // AddSortItem is given a comparison on Name, with string.Compare greater than
                    // zero.
                    FileGroups.AddSortItem(fileGroup, (w, x) => string.Compare(w.Name, x.Name) > 0);
                    continue;
                }

                var isAccessable = true;
                if (workType is not null && fileGroup.AccessableInWorkTypes is not null)
                {
                    isAccessable =
                        fileGroup.AccessableInWorkTypes.Any(x => x.Id == workType.Id);
                }

                if (isAccessable)
                {
                    FileGroups.AddSortItem(fileGroup, (w, x) => string.Compare(w.Name, x.Name) > 0);
                }
                else
                {
                    // A group hidden for one work type is added back by a later call with a work
                    // type that allows it.
                    FileGroups.Remove(fileGroup);
                }
            }
            this.RaisePropertyChanged(nameof(FileGroups));
        }
    }
}
