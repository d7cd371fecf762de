/*
 * Edits the list of files and web pages attached to one object of a layer. Load fills the shown
 * list and clears the pending change lists. After that, the commands upload files from a dialog or
 * the clipboard, add pages, mark entries for deletion, download, copy to the clipboard or open
 * entries. Uploads go to the server at once and their results are queued in the added lists.
 * Deletions are only queued, and a caller reads both kinds through the Get methods. The
 * _filesActions callback runs after each add, paste or delete that gets through, and Load must run
 * first because the pending lists are null until then.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Services.Abstract;
using Avalonia.Controls;
using IxleZo.Extensions;
using DesktopCoreLib.Domain.Layers.Models;
using DesktopCoreLib.Helpers;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.ProcessService;
using IxleZo.LayersDataEdit.Abstract;
using IxleZo.LayersDataEdit.Views;
using IxleZo.Services.ClipboardService;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.WindowOwner;
using IxleZo.Tools;
using IxleZo.ViewModels;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;

namespace IxleZo.LayersDataEdit.ViewModels;

internal class EditLayerItemFileVM : ViewModelBase, IFileLayerItemVM
{
	private readonly ILogger<EditLayerItemFileVM> _logger;

	private readonly IServiceObjectFileService _serviceObjectFileService;

	private readonly IProcessService _processService;

	private readonly IDialogOpenService _dialogOpenService;

	private readonly ILocalizationService _localizationService;

	private readonly IProgressBarService _progressBarService;

	private readonly ILayerObjectFilesService _layerObjectFilesService;

	private readonly IClipboardService _clipboardService;

	private readonly string _layerObjectFileCacheFolder;

	private readonly IWindowOwner _windowOwner;

	/// <summary>
	/// Its Access.Write and EisTable flags gate the commands: adding pages needs only Write,
	/// uploading and deleting need both, and downloading needs only EisTable.
	/// </summary>
	private readonly Layer _layer;

	/// <summary>
	/// Passed with the layer Id to the layer object files service whenever shown entries are built.
	/// </summary>
	private readonly int _layerObjectId;

	/// <summary>
	/// May be null, so every call site checks it first; it signals that the pending changes have
	/// changed.
	/// </summary>
	private readonly Action _filesActions;

	/// <summary>
	/// Backing list that every add and remove touches. InitCollections exposes this same instance
	/// as Files, so later changes to this list show in Files.
	/// </summary>
	private ObservableCollection<LayerItemFileM> _allFiles;

	/// <summary>
	/// Uploaded non-photo files as name plus the first Uuid the server returned; null until Load
	/// runs.
	/// </summary>
	private List<FeatureFile> _addedFiles;

	private List<FeatureFile> _addedPhotos;

	private List<FeaturePage> _addedPages;

	/// <summary>
	/// The three remove lists hold entry Ids as strings, split by file type.
	/// </summary>
	private List<string> _removeFiles;

	private List<string> _removePhotos;

	private List<string> _removePages;

	/// <summary>
	/// Created empty in the constructor so the SelectedFiles.Count observers and Any checks have a
	/// collection before the view binds its own.
	/// </summary>
	private ObservableCollection<LayerItemFileM> _selectedFiles;

	private ReactiveCommand<Unit, Unit> _addFilesCmd;
	private ReactiveCommand<Unit, Unit> _addPageCmd;
	private ICommand _deleteFilesCmd;
	private ReactiveCommand<IList, Unit> _downloadFilesCmd;
	private ICommand _copyFilesCmd;
	private ReactiveCommand<LayerItemFileM, Unit> _openFileCmd;
	private ICommand _filePasteCmd;

	public ObservableCollection<LayerItemFileM> Files { get; private set; }

	public bool IsEdit => true;

	public ObservableCollection<LayerItemFileM> SelectedFiles
	{
		get
		{
			return _selectedFiles;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref _selectedFiles, value, "SelectedFiles");
		}
	}

	public EditLayerItemFileVM(ILogger<EditLayerItemFileVM> logger, IServiceObjectFileService serviceObjectFileService, IProcessService processService, IDialogOpenService dialogOpenService, ILocalizationService localizationService, IProgressBarService progressBarService, ILayerObjectFilesService layerObjectFilesService, IClipboardService clipboardService, IWindowOwner windowOwner, Layer layer, int layerObjectId, Action filesActions)
	{
		_logger = logger;
		_serviceObjectFileService = serviceObjectFileService;
		_processService = processService;
		_dialogOpenService = dialogOpenService;
		_localizationService = localizationService;
		_progressBarService = progressBarService;
		_layerObjectFilesService = layerObjectFilesService;
		_clipboardService = clipboardService;
		_windowOwner = windowOwner;
		_layer = layer;
		_layerObjectId = layerObjectId;
		_filesActions = filesActions;
		_selectedFiles = new ObservableCollection<LayerItemFileM>();
	}

	/// <summary>
	/// Resets all pending add/remove lists after loading, so calling Load again discards unsaved
	/// changes. If loading throws, the error is only logged; the lists are still reset.
	/// </summary>
	public async Task Load(IEnumerable<LayerObjectFile> files)
	{
		UserTask loadTask = new UserTask(_progressBarService, _localizationService.Loc("FileLoading"));
		try
		{
			_progressBarService.AddUserTask(loadTask);
			_addedFiles = new List<FeatureFile>();
			_addedPhotos = new List<FeatureFile>();
			_addedPages = new List<FeaturePage>();
			_removeFiles = new List<string>();
			_removePhotos = new List<string>();
			_removePages = new List<string>();
			await InitCollections(files);
			_progressBarService.RemoveUserTask(loadTask);
		}
		catch (Exception ex)
		{
			_progressBarService.RemoveUserTask(loadTask);
			_logger.LogError(ex, "Error in " + "Load" + ". " + ex.Message + Environment.NewLine + ex.StackTrace);
		}
	}

	/// <summary>
	/// The Get methods return the live lists rather than copies, so a caller's changes reach this
	/// view model. A later Load replaces the lists, so references taken earlier stop tracking
	/// changes.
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
		return _addedPages;
	}

	public List<string> GetRemovePages()
	{
		return _removePages;
	}

	public List<string> GetRemoveFiles()
	{
		return _removeFiles;
	}

	public List<string> GetRemovePhotos()
	{
		return _removePhotos;
	}

	/// <summary>
	/// Created lazily on first access. CanExecute follows Access.Write and EisTable, and AddFiles
	/// checks the same condition again in case it is invoked directly.
	/// </summary>
	public ReactiveCommand<Unit, Unit> AddFilesCmd => _addFilesCmd ?? (_addFilesCmd = ReactiveCommand.CreateFromTask(AddFiles, this.WhenAny((EditLayerItemFileVM w) => w._layer.Access.Write, (EditLayerItemFileVM w) => w._layer.EisTable, (_, _) => CanAddFiles())));

	private bool CanAddFiles()
	{
		return _layer.Access.Write && _layer.EisTable;
	}

	private async Task AddFiles()
	{
		// The progress entry is added before the guard, so the finally block also removes it on
		// the early returns.
		UserTask loadTask = new UserTask(_progressBarService, _localizationService.Loc("UploadFilesTitle"));
		try
		{
			_progressBarService.AddUserTask(loadTask);
			if (!CanAddFiles())
			{
				return;
			}

			_logger.LogDebug("Add files in layer object");
			string[] selectedFilsPath = await _dialogOpenService.OpenFileDialog(multiselect: true, "*", "Files");
			// A null result means the dialog was closed without a choice; the finally block still
			// clears progress.
			if (selectedFilsPath == null)
			{
				return;
			}

			// The chosen paths are expanded by IoHelpers.GetAllFilesRecursively before upload, so
			// the callback fires once after all files are handled.
			IEnumerable<FileInfo> newFiles = IoHelpers.GetAllFilesRecursively(selectedFilsPath).Select((string w) => new FileInfo(w));
			await UploadFiles(newFiles);
			Action filesActions = _filesActions;
			if (filesActions != null)
			{
				filesActions();
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error in AddFiles");
			await _dialogOpenService.Show(ex.Message, _localizationService["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
		}
		finally
		{
			_progressBarService.RemoveUserTask(loadTask);
		}
	}

	/// <summary>
	/// Needs only write access, because a page is a URL and uploads nothing.
	/// </summary>
	public ReactiveCommand<Unit, Unit> AddPageCmd => _addPageCmd ?? (_addPageCmd = ReactiveCommand.CreateFromTask(AddPage, this.WhenAny((EditLayerItemFileVM w) => w._layer.Access.Write, _ => CanAddPage())));

	private bool CanAddPage()
	{
		return _layer.Access.Write;
	}

	private async Task AddPage()
	{
		if (!CanAddPage())
		{
			return;
		}

		_logger.LogDebug("Add files in layer object");
		AddPageV addPageV = new AddPageV();
		AddPageVM vm = new AddPageVM();
		addPageV.DataContext = vm;
		if (await addPageV.ShowDialog<bool>(_windowOwner.GetWindow()))
		{
			FeaturePage newPage = vm.GetFeaturePage();
			// Builds a page entry of type page so the service can produce a shown entry without a
			// server round trip. The FeaturePage itself goes to _addedPages for the caller to
			// save.
			LayerObjectFile urlFile = new LayerObjectFile
			{
				AsUrl = true,
				Url = newPage.Url,
				Height = newPage.Size.Height,
				Width = newPage.Size.Width,
				FileName = newPage.Description,
				Type = new LayerObjectFileType
				{
					Name = FileType.page
				}
			};
			_allFiles.Add(await _layerObjectFilesService.GetLayerItemFileM(urlFile, _layer.Id, _layerObjectId, false));
			_addedPages.Add(newPage);
			_filesActions?.Invoke();
		}
	}

	/// <summary>
	/// WhenAnyValue watches SelectedFiles.Count, so the button updates as the selection grows or
	/// empties. DeleteFiles acts on the list passed as the command parameter.
	/// </summary>
	public ICommand DeleteFilesCmd => _deleteFilesCmd ?? (_deleteFilesCmd = ReactiveCommand.CreateFromTask<IList>(DeleteFiles, this.WhenAnyValue((EditLayerItemFileVM w) => w._layer.EisTable, (EditLayerItemFileVM w) => w._layer.Access.Write, (EditLayerItemFileVM w) => w.SelectedFiles.Count, (bool _, bool _, int _) => CanDeleteFiles())));

	private bool CanDeleteFiles()
	{
		if (_layer.Access.Write && _layer.EisTable)
		{
			return SelectedFiles.Any();
		}
		return false;
	}

	private async Task DeleteFiles(IList files)
	{
		try
		{
			// Both checks are needed: CanDeleteFiles looks at SelectedFiles, while the work is
			// done on the files parameter.
			if (!CanDeleteFiles() || files.Count <= 0)
			{
				return;
			}

			EMessageBoxResult res = await _dialogOpenService.Show(_localizationService.Loc("DialogFilesRemoveMessage"), _localizationService.Loc("DialogFilesRemoveTitle"), EMessageBoxButton.YesNo, EMessageBoxImage.Question, _windowOwner.GetWindow());
			// Only an explicit No cancels; any other result goes on with the delete.
			if (res == EMessageBoxResult.No)
			{
				return;
			}

			_logger.LogDebug("Delete layer objects files");
			// Entries are matched by Id against _allFiles, so a selected item that is another
			// instance with the same Id is still found.
			IEnumerable<LayerItemFileM> shownFiles = from w in Files.Cast<LayerItemFileM>()
				where files.Contains(w)
				select w;
			// Matches are gathered into a separate collection first, because removing from
			// _allFiles inside the foreach over it would break that enumeration.
			ObservableCollection<LayerItemFileM> removeFiles = new ObservableCollection<LayerItemFileM>();
			foreach (LayerItemFileM file in _allFiles)
			{
				if (shownFiles.Any((LayerItemFileM w) => w.Id == file.Id))
				{
					removeFiles.Add(file);
				}
			}
			// Each entry is queued by type. For example, a photo with Id 42 adds "42" to
			// _removePhotos. An entry of any type other than page, file or photo leaves the shown
			// list without being queued anywhere.
			foreach (LayerItemFileM item in removeFiles)
			{
				if (item.FileType == FileType.page)
				{
					_removePages.Add(item.Id.ToString());
				}
				if (item.FileType == FileType.file)
				{
					_removeFiles.Add(item.Id.ToString());
				}
				if (item.FileType == FileType.photo)
				{
					_removePhotos.Add(item.Id.ToString());
				}
				_allFiles.Remove(item);
			}
			Action filesActions = _filesActions;
			if (filesActions != null)
			{
				filesActions();
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error in DeleteFiles");
		}
	}

	/// <summary>
	/// The command name has a non-Latin letter in place of "C", and a view binding must use it
	/// exactly as written.
	/// </summary>
	public ReactiveCommand<IList, Unit> DownloadFilesСmd => _downloadFilesCmd ?? (_downloadFilesCmd = ReactiveCommand.CreateFromTask<IList>(DownloadFiles, this.WhenAny((EditLayerItemFileVM w) => w._layer.EisTable, (EditLayerItemFileVM w) => w.SelectedFiles.Count, (_, _) => CanDownloadFiles())));

	private bool CanDownloadFiles()
	{
		if (_layer.EisTable)
		{
			return SelectedFiles.Any();
		}
		return false;
	}

	private async Task DownloadFiles(IList files)
	{
		if (!CanDownloadFiles())
		{
			return;
		}

		try
		{
			// Repeats the earlier check and also returns when the parameter list is empty.
			if (!CanDownloadFiles() || files.Count <= 0)
			{
				return;
			}

			if (files.Count == 1)
			{
				// With a single selection, a page yields null here, so nothing is downloaded.
				LayerItemFileM selectedFile = files.Cast<LayerItemFileM>().Where((LayerItemFileM w) => w.FileType != FileType.page).FirstOrDefault();
				if (selectedFile == null)
				{
					return;
				}

				_logger.LogDebug("Download file: " + selectedFile?.Name);
				// Builds the save dialog pattern from the name; for example, "report.pdf" gives
				// "*.pdf".
				string ext = "*" + Path.GetExtension(selectedFile.Name);
				string selectedFilePath = await _dialogOpenService.SaveFileDialog(selectedFile?.Name, ext, GetFileFilter(selectedFile.FileType), _windowOwner.GetWindow());
				if (string.IsNullOrWhiteSpace(selectedFilePath))
				{
					return;
				}

				await _layerObjectFilesService.DownloadFile(selectedFilePath, selectedFile.Url);
				// Opens the folder that holds the saved file, not the file itself.
				_processService.Start(Path.GetDirectoryName(selectedFilePath));
			}
			else
			{
				string selectedFolder = await _dialogOpenService.FolderBrowserDialog();
				if (string.IsNullOrWhiteSpace(selectedFolder))
				{
					return;
				}

				foreach (LayerItemFileM item in files)
				{
					if (item.FileType != FileType.page)
					{
						_logger.LogDebug("Download file: " + item.Name);
						// Each file is saved as "{Id}-{Name}", so Id 7 named "a.txt" becomes
						// "7-a.txt". The Id prefix keeps two entries with the same name apart in
						// one folder, and pages are skipped.
						await _layerObjectFilesService.DownloadFile(Path.Combine(selectedFolder, $"{item.Id}-{item.Name}"), item.Url);
					}
				}
				// The folder is opened even when every selected entry was a page and nothing was
				// written.
				_processService.Start(selectedFolder);
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error in DownloadFiles");
			await _dialogOpenService.Show(ex.Message, _localizationService["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
		}
	}

	/// <summary>
	/// Uses AsyncCommand, whose can-execute check receives the command parameter instead of
	/// watching SelectedFiles.
	/// </summary>
	public ICommand CopyFilesCmd => _copyFilesCmd ?? (_copyFilesCmd = new AsyncCommand(CopyFiles, CanCopyFiles));

	private bool CanCopyFiles(object obj)
	{
		if (obj is IList { Count: >0 })
		{
			return true;
		}
		return false;
	}

	private async Task CopyFiles(object obj)
	{
		if (!CanCopyFiles(obj))
		{
			return;
		}

		_logger.LogDebug("Copy files");
		// Pages are dropped because they have no local file to put on the clipboard.
		List<LayerItemFileM> files = (from w in ((IEnumerable)obj).Cast<LayerItemFileM>()
			where w.FileType != FileType.page
			select w).ToList();
		if (await CheckMissingFiles(files))
		{
			// Exists is read again after CheckMissingFiles, which may have downloaded missing
			// files. Only entries that exist at this point are placed on the clipboard by
			// FullName.
			List<LayerItemFileM> existingFiles = (from x in files
				where x.Exists.Value
				select x).ToList();
			if (existingFiles.Any())
			{
				StringCollection filesPath = new StringCollection();
				foreach (LayerItemFileM item in existingFiles)
				{
					filesPath.Add(item.FullName);
				}
				await _clipboardService.SetFileDropList(filesPath);
			}
		}
	}

	/// <summary>
	/// Returns false only when the user cancels. Yes downloads every missing file into the cache,
	/// and No or any other answer lets the caller go on with the files already present.
	/// </summary>
	private async Task<bool> CheckMissingFiles(List<LayerItemFileM> files)
	{
		List<LayerItemFileM> missingFiles = (from x in files
			where !x.Exists.Value
			select x).ToList();
		if (!missingFiles.Any())
		{
			return true;
		}
		// The count of missing entries fills the localized question; for example, two of five
		// selected files missing gives 2.
		switch (await _dialogOpenService.Show(string.Format(_localizationService.Localize("CopyFilesQuestion"), missingFiles.Count), _localizationService.Localize("CopyFilesTitle"), EMessageBoxButton.YesNoCancel, EMessageBoxImage.Question, _windowOwner.GetWindow()))
		{
		case EMessageBoxResult.Cancel:
			return false;
		case EMessageBoxResult.Yes:
			foreach (LayerItemFileM item in missingFiles)
			{
				// The cache path is the item's FullName, as in OpenFile.
				await _layerObjectFilesService.DownloadFileInCache(item.FullName ?? "", item);
			}
			return true;
		default:
			return true;
		}
	}

	public ReactiveCommand<LayerItemFileM, Unit> OpenFileCmd => _openFileCmd ?? (_openFileCmd = ReactiveCommand.CreateFromTask<LayerItemFileM>(OpenFile));

	/// <summary>
	/// Pages open by starting their URL. A file missing locally is first downloaded into the cache
	/// at its FullName and then started from there.
	/// </summary>
	private async Task OpenFile(LayerItemFileM file)
	{
		try
		{
			_logger.LogDebug("Open file: " + file.Name);
			if (file.FileType == FileType.page)
			{
				_processService.Start(file.Url);
				return;
			}
			if (!file.Exists.Value)
			{
				await _layerObjectFilesService.DownloadFileInCache(file.FullName ?? "", file);
			}
			_processService.Start(file.FullName);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error in OpenFile");
			await _dialogOpenService.Show(ex.Message, _localizationService["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
		}
	}

	public ICommand FilePasteCmd => _filePasteCmd ?? (_filePasteCmd = new AsyncCommand(FilePaste, CanFilePaste));

	/// <summary>
	/// Checks only clipboard content and write access. FilePaste checks again with CanAddFiles,
	/// which also requires EisTable.
	/// </summary>
	private bool CanFilePaste(object obj)
	{
		if (_clipboardService.CanPaste)
		{
			return _layer.Access.Write;
		}
		return false;
	}

	private async Task FilePaste(object obj)
	{
		_logger.LogInformation("Paste files to layer object");
		if (!CanAddFiles())
		{
			return;
		}
		try
		{
			IEnumerable<FileInfo> selectedFiles = IoHelpers.GetAllFilesRecursively((await _clipboardService.GetFileDropList()).Cast<string>().ToArray())
				.Select((string x) => new FileInfo(x));
			// An empty drop list returns before any upload, so the callback does not run.
			if (!selectedFiles.Any())
			{
				return;
			}

			await UploadFiles(selectedFiles);
			_filesActions?.Invoke();
			_logger.LogDebug("File paste complited!");
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error in FilePaste");
			await _dialogOpenService.Show(ex.Message, _localizationService.Localize("Error"), EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
		}
	}

	private async Task InitCollections(IEnumerable<LayerObjectFile> files)
	{
		_logger.LogDebug("Init layer object files collection");
		// A new collection is built on each Load, so an earlier Files instance no longer receives
		// changes.
		_allFiles = new ObservableCollection<LayerItemFileM>();
		IEnumerable<LayerItemFileM> objectFiles = await _layerObjectFilesService.DownloadLayerObjectFiles(files, _layer.Id, _layerObjectId, false);
		foreach (LayerItemFileM objectFile in objectFiles)
		{
			_allFiles.Add(objectFile);
		}
		// Binds Files to _allFiles itself; the property change event makes the view pick
		// up the new instance.
		Files = _allFiles;
		// Files has a plain private setter that raises no notification, so the change is raised
		// here by hand.
		this.RaisePropertyChanged("Files");
	}

	/// <summary>
	/// Uploads one file at a time, each with its own progress entry that the finally block removes.
	/// An exception ends the loop and reaches the caller, while files uploaded before it stay in
	/// the pending lists. Uploaded files are added only to those lists, not to the shown Files.
	/// </summary>
	private async Task UploadFiles(IEnumerable<FileInfo> files)
	{
		foreach (FileInfo file in files)
		{
			_logger.LogDebug("Upload " + file.Name);
			UserTask loadTask = new UserTask(_progressBarService, _localizationService.Localize("ProgressUploadDownloadFileName", file.Name));
			_progressBarService.AddUserTask(loadTask);
			try
			{
				// The extension decides both the upload flag and which added list receives the
				// result.
				bool isPhoto = MapSurferFileFormatHelper.GetType(file.Extension) == FileType.photo;
				UploadedFile response = await _serviceObjectFileService.UploadFile(file, isPhoto);
				if (isPhoto)
				{
					_addedPhotos.Add(new FeatureFile
					{
						Name = file.Name,
						Uuid = response.Data.FirstOrDefault()
					});
				}
				else
				{
					_addedFiles.Add(new FeatureFile
					{
						Name = file.Name,
						Uuid = response.Data.FirstOrDefault()
					});
				}
			}
			finally
			{
				_progressBarService.RemoveUserTask(loadTask);
			}
		}
	}

	/// <summary>
	/// Any type not listed, photos included, falls to the image filter. Pages never arrive here
	/// because DownloadFiles skips them before calling this.
	/// </summary>
	private string GetFileFilter(FileType fileType)
	{
		switch (fileType)
		{
		case FileType.video:
			return "Video Files";
		case FileType.audio:
			return "Audio Files";
		case FileType.file:
			return "All Files";
		default:
			return "Image Files";
		}
	}
}
