/*
 * Collects the files, photos and web-page links for a layer object that is still being created,
 * and turns them into upload results and page records. Add, paste, delete and open commands change
 * or read Files, and every new entry is built by GetLayerItemFileM from a LayerObjectFile whose
 * type decides the item class. UploadFiles must run before GetNewFiles and GetNewPhotos, because
 * only the upload fills those lists. Pages are read straight from Files and are not uploaded. The
 * removal getters return null and IsEdit is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows.Input;
using ReactiveUI;
using Microsoft.Extensions.Logging;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Services.Abstract;
using IxleZo.LayersDataEdit.Abstract;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.WindowOwner;
using IxleZo.Tools;
using DesktopCoreLib.Domain.Layers.Models;
using DesktopCoreLib.Helpers;
using DesktopCoreLib.Localization.LayersDataEdit;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.ProcessService;
using IxleZo.Extensions;
using IxleZo.LayersDataEdit.Models;
using IxleZo.Services.ClipboardService;
using IxleZo.LayersDataEdit.Views;
using IxleZo.ViewModels;

namespace IxleZo.LayersDataEdit.ViewModels;

internal class NewFileLayerItemVM : ViewModelBase, IFileLayerItemVM
{
    #region fields
    private readonly ILogger<NewFileLayerItemVM> _logger;
    private readonly IServiceObjectFileService _serviceObjectFileService;
    private readonly IProcessService _processService;
    private readonly IDialogOpenService _dialogOpenService;
    private readonly ILocalizationService _localizationService;
    private readonly IProgressBarService _progressBarService;
    private readonly IWindowOwner _windowOwner;
    private readonly IClipboardService _clipboardService;
    /// <summary>
    /// Backs the Files property and holds every pending entry, including URL pages, in the order
    /// they were added.
    /// </summary>
    private readonly ObservableCollection<LayerItemFileM> _allFiles;
    /// <summary>
    /// Filled only by UploadFiles with non-image results; nothing in this class clears it, so
    /// entries accumulate across calls.
    /// </summary>
    private readonly List<FeatureFile> _addedFiles;
    /// <summary>
    /// Image counterpart of _addedFiles, filled and kept the same way.
    /// </summary>
    private readonly List<FeatureFile> _addedPhotos;
    private readonly Layer _layer;

    private ReactiveCommand<Unit, Unit> _addFilesCmd;
    private ReactiveCommand<Unit, Unit> _addPageCmd;
    private ICommand _deleteFilesCmd;
    private ReactiveCommand<LayerItemFileM, Unit> _openFileCmd;
    private ICommand _filePasteCmd;

    #endregion

    #region constructor

    public NewFileLayerItemVM(ILogger<NewFileLayerItemVM> logger,
        IServiceObjectFileService serviceObjectFileService,
        IProcessService processService,
        IDialogOpenService dialogOpenService,
        ILocalizationService localizationService,
        IProgressBarService progressBarService,
        IWindowOwner windowOwner,
        IClipboardService clipboardService,
        Layer layer)
    {
        _logger = logger;
        _layer = layer;
        _serviceObjectFileService = serviceObjectFileService;
        _processService = processService;
        _dialogOpenService = dialogOpenService;
        _localizationService = localizationService;
        _progressBarService = progressBarService;
        _windowOwner = windowOwner;
        _clipboardService = clipboardService;
        _allFiles = new ObservableCollection<LayerItemFileM>();
        _addedFiles = new List<FeatureFile>();
        _addedPhotos = new List<FeatureFile>();
    }

    #endregion

    #region IFileLayerItemVM implementation

    public ObservableCollection<LayerItemFileM> Files => _allFiles;

    public bool IsEdit => false;

    public async Task UploadFiles()
    {
        // URL entries have no local file and are skipped; every other entry is expected to carry
        // the FileInfo given when it was created.
        foreach (var file in _allFiles.Where(w => w.FileType != FileType.URL).Select(w => w.FileInfo))
        {
            _logger.LogDebug($"Upload {file.Name}");
            var userTask = new UserTask(_progressBarService, _localizationService.Localize("ProgressUploadDownloadFileName", file.Name));
            _progressBarService.AddUserTask(userTask);
            try
            {
            // The type is worked out again from the extension, and an IMAGE result both sets the
            // upload flag and picks the photo list.
            var fileType = MapSurferFileFormatHelper.GetType(file.Extension);
            var result = await _serviceObjectFileService.UploadFile(file, fileType == FileType.IMAGE);
            if (fileType == FileType.IMAGE)
            {
                _addedPhotos.Add(new FeatureFile
                {
                    Name = file.Name,
                    Uuid = result.Data.FirstOrDefault()
                });
            }
            else
            {
                _addedFiles.Add(new FeatureFile
                {
                    Name = file.Name,
                    Uuid = result.Data.FirstOrDefault()
                });
            }
            }
            finally
            {
            // The progress task is removed whether or not the upload succeeds; if UploadFile or
            // result.Data throws, the exception still leaves the loop. Files already uploaded
            // remain in the added lists.
            _progressBarService.RemoveUserTask(userTask);
            }
        }
    }

    /// <summary>
    /// Returns the internal list itself, so later uploads also show up in a list the caller already
    /// holds.
    /// </summary>
    public List<FeatureFile> GetNewFiles()
    {
        return _addedFiles;
    }

    public List<FeatureFile> GetNewPhotos()
    {
        return _addedPhotos;
    }

    public List<FeaturePage> GetNewPages()
    {
        // Pages come only from PageFileLayerItemFileM entries in Files and are built without any
        // server call.
        return _allFiles.Where(w => w is PageFileLayerItemFileM)
            .Select(w => w as PageFileLayerItemFileM)
            .Select(w => new FeaturePage
            {
                ObjectId = w.Id,
                Description = w.Name,
                Size = new Size()
                {
                    Height = w.Height,
                    Width = w.Width,
                },
                Url = w.Url,
            }).ToList();
    }

    public List<string> GetRemoveFiles()
    {
        // Null rather than an empty list; callers must handle null.
        return null;
    }

    public List<string> GetRemovePhotos()
    {
        return null;
    }

    public List<string> GetRemovePages()
    {
        return null;
    }

    /// <summary>
    /// Replaces the whole collection, so a bound view sees a clear followed by one add per file;
    /// the upload lists are left untouched.
    /// </summary>
    public void AddFiles(IEnumerable<LayerItemFileM> files)
    {
        _allFiles.Clear();
        foreach (var file in files)
        {
            _allFiles.Add(file);
        }
    }

    #endregion

    #region IFilesScreenVM implementation

    /// <summary>
    /// Добавление файла
    /// </summary>
    public ReactiveCommand<Unit, Unit> AddFilesCmd =>
        _addFilesCmd ??= ReactiveCommand.CreateFromTask(AddFiles, this.WhenAny(w => w._layer, _ => CanAddFiles()));
    /// <summary>
    /// Adding files needs both write access and EisTable, while adding a page needs only write
    /// access.
    /// </summary>
    private bool CanAddFiles()
    {
        return _layer.Access.Write && _layer.EisTable;
    }
    private async Task AddFiles()
    {
        // The progress task is created and added before the access check, so the finally block
        // removes it on every exit, including early returns.
        var loadTask = new UserTask(_progressBarService, _localizationService.Loc(nameof(LayersDataEditLocalize.UploadFilesTitle)));
        try
        {
            _progressBarService.AddUserTask(loadTask);

            // Repeats the command's can-execute condition at run time and stops before any dialog
            // opens.
            if (!CanAddFiles()) return;

            _logger.LogDebug("Add files in layer object");

            // Multi-select dialog with a "*" filter; a null result means no selection, and the
            // method returns.
            var fileNames = await _dialogOpenService.OpenFileDialog(true, "*", "Files");
            if (fileNames == null) return;

            // The query is lazy, so FileInfo objects are created only as the loop below runs.
            var files = IoHelpers.GetAllFilesRecursively(fileNames).Select(w => new FileInfo(w));
            foreach (var f in files)
            {
                var layerObjectFile = new LayerObjectFile()
                {
                    FileName = f.Name,
                    Type = new LayerObjectFileType()
                    {
                        Name = MapSurferFileFormatHelper.GetType(f.Extension),
                    }
                };
                // Items are built and added one at a time; if one fails, the items already added
                // stay and the error is shown in a message box.
                _allFiles.Add(await GetLayerItemFileM(layerObjectFile, f));
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in AddFiles");
            await _dialogOpenService.Show(e.Message,
                _localizationService[nameof(LayersDataEditLocalize.Error)],
                EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
        }
        finally
        {
            _progressBarService.RemoveUserTask(loadTask);
        }
    }

    /// <summary>
    /// Добавление ссылки на страницу
    /// </summary>
    public ReactiveCommand<Unit, Unit> AddPageCmd =>
        _addPageCmd ??= ReactiveCommand.CreateFromTask(AddPage, this.WhenAny(w => w._layer, _ => CanAddPage()));
    private bool CanAddPage()
    {
        return _layer.Access.Write;
    }
    /// <summary>
    /// Unlike AddFiles there is no try/catch here, so an exception from the dialog or item creation
    /// reaches the command.
    /// </summary>
    private async Task AddPage()
    {
        if (!CanAddPage()) return;

        _logger.LogDebug("Add files in layer object");
        
        var navDialog = new AddPageV();
        var vm = new AddPageVM();
        navDialog.DataContext = vm;
        var result = await navDialog.ShowDialog<bool>(_windowOwner.GetWindow());
        // A true dialog result means the user confirmed; any other result adds nothing.
        if (result)
        {
            var featurePage = vm.GetFeaturePage();
            // Type URL sends this object to the PageFileLayerItemFileM branch, and FileName
            // carries the page description.
            var layerObjectFile = new LayerObjectFile()
            {
                AsUrl = true,
                Url = featurePage.Url,
                Height = featurePage.Size.Height,
                Width = featurePage.Size.Width,
                FileName = featurePage.Description,
                Type = new LayerObjectFileType()
                {
                    Name = FileType.URL
                }
            };
            // Pages have no local file, so null is passed; this is safe only because the URL
            // branch never uses fileInfo.
            _allFiles.Add(await GetLayerItemFileM(layerObjectFile, null));
        }
    }
    
    
    /// <summary>
    /// Удаление файла
    /// </summary>
    public ICommand DeleteFilesCmd =>
        _deleteFilesCmd ??= ReactiveCommand.Create<IList>(DeleteFiles, this.WhenAny(w=> w._layer.EisTable,
            w=> w._layer.Access.Write, (_, _) => CanDeleteFiles()));
    private bool CanDeleteFiles()
    {
        return _layer.Access.Write && _layer.EisTable;
    }

    private void DeleteFiles(IList files)
    {
        try
        {
            // An empty selection does nothing; a null list throws here and is only logged.
            if (!CanDeleteFiles() || files.Count <= 0) return;

            _logger.LogDebug("Delete layer object file");

            // Each element is cast to LayerItemFileM; a wrong element type throws and is logged,
            // and removals already made stay.
            foreach (LayerItemFileM file in files)
            {
                _allFiles.Remove(file);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in DeleteFiles");
        }
    }

    /// <summary>
    /// Открытие файла
    /// </summary>
    public ReactiveCommand<LayerItemFileM, Unit> OpenFileCmd =>
        _openFileCmd ??= ReactiveCommand.CreateFromTask<LayerItemFileM>(OpenFile);
    /// <summary>
    /// No can-execute check: any entry may be opened, URLs through their Url and local files
    /// through FullName.
    /// </summary>
    private async Task OpenFile(LayerItemFileM file)
    {
        try
        {
            _logger.LogDebug($@"Open file: {file.Name}");

            if (file.FileType == FileType.URL)
            {
                _processService.Start(file.Url);
                return;
            }
            _processService.Start(file.FullName);

        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in OpenFile");
            await _dialogOpenService.Show(e.Message,
                _localizationService[nameof(LayersDataEditLocalize.Error)],
                EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
        }
    }

    /// <summary>
    /// Загрузка файла
    /// </summary>
    public ReactiveCommand<IList, Unit> DownloadFilesСmd => null;

    /// <summary>
    /// Вставка файла из буффера
    /// </summary>
    public ICommand FilePasteCmd =>
        _filePasteCmd ??= new AsyncCommand(FilePaste, CanFilePaste);

    private bool CanFilePaste(object obj)
    {
        // Checks write access only, so when EisTable is false the command stays enabled and
        // FilePaste returns at its own check without pasting.
        return _clipboardService.CanPaste && _layer.Access.Write;
    }
    private async Task FilePaste(object obj)
    {
        _logger.LogInformation("Paste files to layer object");

        if (!CanAddFiles()) return;

        try
        {
            // Each clipboard drop-list entry is cast to a string path.
            var fileNames = (await _clipboardService.GetFileDropList()).Cast<string>().ToArray();
            var files = IoHelpers.GetAllFilesRecursively(fileNames).Select(x => new FileInfo(x));

            // An empty expansion returns before the completion log; the sequence is enumerated
            // again by the loop and builds new FileInfo objects.
            if (!files.Any()) return;

            foreach (var f in files)
            {
                var layerObjectFile = new LayerObjectFile()
                {
                    FileName = f.Name,
                    Type = new LayerObjectFileType()
                    {
                        Name = MapSurferFileFormatHelper.GetType(f.Extension),
                    }
                };
                
                // Same per-item build as AddFiles; a failure stops the loop, keeps earlier items
                // and shows the message.
                _allFiles.Add(await GetLayerItemFileM(layerObjectFile, f));
            }

            _logger.LogDebug("File paste complited!");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in FilePaste");
            await _dialogOpenService.Show(e.Message, _localizationService.Localize("Error"),
                EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
        }
    }

    #endregion
    
    /// <summary>
    /// Picks the item class from layerObjectFile.Type.Name. Example: a file typed AUDIO_VIDEO
    /// becomes a FileLayerItemFileM with an icon loaded, and URL becomes a page item.
    /// </summary>
    private async Task<LayerItemFileM> GetLayerItemFileM(LayerObjectFile layerObjectFile, FileInfo fileInfo)
    {
        switch (layerObjectFile.Type.Name)
        {
            case FileType.COORD_XML:
            case FileType.OTHER:
            case FileType.AUDIO_VIDEO:
                var file = new FileLayerItemFileM(layerObjectFile, fileInfo);
                file.LoadIcon();
                return file;
            case FileType.URL:
                return new PageFileLayerItemFileM(layerObjectFile);
            // IMAGE and every unlisted type become photos, which open the file for a preview, so
            // fileInfo must not be null on this path.
            case FileType.IMAGE:
            default:
                var photo = new PhotoLayerItemFileM(layerObjectFile, fileInfo);
                photo.SetPreviewIcon(fileInfo.OpenRead());
                return photo;
        }
    }
}
