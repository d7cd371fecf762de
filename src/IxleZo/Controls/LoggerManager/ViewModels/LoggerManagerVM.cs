/*
 * View model for a log manager window. It lists log files from the logger manager service as
 * checkable items, shows the text and line count of the selected file, changes the minimum log
 * level, and exports or deletes the checked files after dialog confirmation. The constructor loads
 * the current level and the file list at once. Selecting a file, or running the refresh-data
 * command, reads that file again. Each item's check callback recomputes HasChecked, which enables
 * the export and delete commands.
 */
using Avalonia.Controls;
using IxleZo.Services.DialogOpenService;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.FileInfoService;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.Logging;
using NLog;
using LogLevel = NLog.LogLevel;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Text;
using System.Threading.Tasks;

namespace IxleZo.Controls.LoggerManager.ViewModels
{
    internal class LoggerManagerVM : ViewModelBase, IDisposable
    {
        private readonly ILogger<LoggerManagerVM> _logger;
        private readonly ILoggerManagerService _loggerManagerService;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// Size limit in bytes (1024 × 1024), compared with the file length in LogWatch; larger
        /// files are only counted, not shown.
        /// </summary>
        private readonly int _fileSizeLimit = 1048576;

        private ObservableCollection<Checkable<IFileInfoWrapper>> _logFiles;
        private Checkable<IFileInfoWrapper> _selectLogFile;
        private string _logFileData;
        private LogLevel _selectLogLevel;
        /// <summary>
        /// Level last read from the service; the save command is enabled only while SelectLogLevel
        /// differs from it.
        /// </summary>
        private LogLevel _currentMinLogLevel;
        /// <summary>
        /// Reset to 0 before each read and set to null when reading fails, so the view can tell an
        /// empty file from an error.
        /// </summary>
        private int? _logFileLineCount;
        private bool _hasChecked;

        public LoggerManagerVM(ILogger<LoggerManagerVM> logger, ILoggerManagerService loggerManagerService, IDialogOpenService dialogOpenService, ILocalizationService localizationService)
        {
            _logger = logger;
            _loggerManagerService = loggerManagerService;
            _dialogOpenService = dialogOpenService;
            _loggerManagerService = loggerManagerService;
            _localizationService = localizationService;

            Load();
        }

        public ObservableCollection<Checkable<IFileInfoWrapper>> LogFiles { get => _logFiles; }
        public string LogFileData { get => _logFileData; set => this.RaiseAndSetIfChanged(ref _logFileData, value); }
        /// <summary>
        /// LogWatch runs on every set, after the change notification, so the shown text always
        /// belongs to the newly selected file.
        /// </summary>
        public Checkable<IFileInfoWrapper> SelectLogFile
        {
            get => _selectLogFile;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectLogFile, value);
                LogWatch();
            }
        }

        /// <summary>
        /// NLog's fixed list of levels, offered as the choices for SelectLogLevel.
        /// </summary>
        public IEnumerable<LogLevel> LogLevels { get => LogLevel.AllLoggingLevels; }
        public LogLevel SelectLogLevel { get => _selectLogLevel; set => this.RaiseAndSetIfChanged(ref _selectLogLevel, value); }

        public int? LogFileLineCount { get => _logFileLineCount; }
        public bool HasChecked { get => _hasChecked; set => this.RaiseAndSetIfChanged(ref _hasChecked, value); }


        public void Dispose()
        {
            // Clears the checks on items still checked when the view model is disposed.
            LogFiles.Where(w => w.IsChecked).ToList().ForEach(w => w.IsChecked = false);
        }

        #region 

        private ReactiveCommand<Window, Unit> _saveLogLevelCmd;
        public ReactiveCommand<Window, Unit> SaveLogLevelCmd
        {
            // Built once on first access; can-execute is re-evaluated only when SelectLogLevel
            // changes, by comparing it with _currentMinLogLevel.
            get => _saveLogLevelCmd ?? (_saveLogLevelCmd = ReactiveCommand.CreateFromTask<Window>(SaveLogLevel,
                this.WhenAny(w => w.SelectLogLevel, w => CanSaveLogLevel(w.Value))));
        }
        private bool CanSaveLogLevel(LogLevel logLevel) => _currentMinLogLevel != logLevel;
        private async Task SaveLogLevel(Window window)
        {
            // Repeats the can-execute test because the method can still be reached while the
            // selection equals the current level.
            if (!CanSaveLogLevel(SelectLogLevel))
                return;

            if (await _dialogOpenService.Show(_localizationService.Loc("SetMinLevelLoggerDialog"),
                _localizationService.Loc("SetMinLevelLoggerDialogTitle"), EMessageBoxButton.YesNo, EMessageBoxImage.Question, window) == EMessageBoxResult.No)
                return;

            _loggerManagerService.EditLogLevel(SelectLogLevel);
            // Reads the level back from the service instead of assuming the selected value took
            // effect, so later comparisons use the real level.
            _currentMinLogLevel = _loggerManagerService.GetCurrentMinLogLevel();
            await _dialogOpenService.Show(_localizationService.Loc("SetMinLevelLoggerDialogComplited"), _localizationService.Loc("Information"), EMessageBoxButton.OK, EMessageBoxImage.Information, window);
        }
        #endregion

        #region 

        private ReactiveCommand<Window, Unit> _exportLogFilesCmd;
        public ReactiveCommand<Window, Unit> ExportLogFilesCmd
        {
            // The selector ignores the observed value and reads HasChecked directly; both give the
            // same result.
            get => _exportLogFilesCmd ?? (_exportLogFilesCmd = ReactiveCommand.CreateFromTask<Window>(ExportLogFiles,
                this.WhenAny(w => w.HasChecked, w => HasChecked)));
        }
        private async Task ExportLogFiles(Window window)
        {
            if (!HasChecked)
                return;

            // Only the wrapped file infos of checked items are handed to the service, together
            // with the owner window.
            await _loggerManagerService.ExportLogFiles(LogFiles.Where(w => w.IsChecked).Select(w => w.Data), window);
        }
        #endregion

        #region 

        private ReactiveCommand<Window, Unit> _deleteLogFileCmd;
        public ReactiveCommand<Window, Unit> DeleteLogFileCmd
        {
            get => _deleteLogFileCmd ?? (_deleteLogFileCmd = ReactiveCommand.CreateFromTask<Window>(DeleteLogFile,
                this.WhenAny(w => w.HasChecked, w => HasChecked)));
        }
        private async Task DeleteLogFile(Window window)
        {
            if (!HasChecked)
                return;

            if (await _dialogOpenService.Show(_localizationService.Loc("LogFilesDeleteDialog"), _localizationService.Loc("LogFilesDeleteTitle"), EMessageBoxButton.YesNo, EMessageBoxImage.Question, window) == EMessageBoxResult.No)
                return;

            _loggerManagerService.DeleteLogFiles(LogFiles.Where(w => w.IsChecked).Select(w => w.Data));

            // Rebuilds the list so deleted files disappear; this also resets HasChecked to false,
            // which disables export and delete until something is checked again.
            LoadLogFiles();

            await _dialogOpenService.Show(_localizationService.Loc("FilesDeletedDialog"), _localizationService.Loc("LogFilesDeleteTitle"), EMessageBoxButton.OK, EMessageBoxImage.Information, window);
        }
        #endregion

        #region 

        private ReactiveCommand<Unit, Unit> _selectAllCmd;
        public ReactiveCommand<Unit, Unit> SelectAllCmd
        {
            get => _selectAllCmd ?? (_selectAllCmd = ReactiveCommand.Create(SelectAll));
        }
        private void SelectAll() => LogFiles.ToList().ForEach(w => w.IsChecked = true);

        #endregion

        #region 

        private ReactiveCommand<Unit, Unit> _refreshFilesListCmd;
        public ReactiveCommand<Unit, Unit> RefreshFilesListCmd
        {
            get => _refreshFilesListCmd ?? (_refreshFilesListCmd = ReactiveCommand.Create(LoadLogFiles));
        }

        #endregion

        #region 

        private ReactiveCommand<Unit, Unit> _refreshFileDataCmd;
        public ReactiveCommand<Unit, Unit> RefreshFileDataCmd
        {
            get => _refreshFileDataCmd ?? (_refreshFileDataCmd = ReactiveCommand.Create(LogWatch));
        }

        #endregion

        #region 

        private ReactiveCommand<Window, Unit> _closeCmd;
        public ReactiveCommand<Window, Unit> CloseCmd
        {
            get => _closeCmd ?? (_closeCmd = ReactiveCommand.Create<Window>(Close));
        }
        private void Close(Window window) => window.Close();

        #endregion

        private void Load()
        {
            _logger.LogDebug($"Load {nameof(LoggerManagerVM)}");

            _currentMinLogLevel = _loggerManagerService.GetCurrentMinLogLevel();
            SelectLogLevel = _currentMinLogLevel;

            LoadLogFiles();
        }
        /// <summary>
        /// Replaces the collection instead of clearing it. LogFiles has no setter, so the
        /// property-changed event is raised by hand for bindings to pick up the new instance.
        /// </summary>
        private void LoadLogFiles()
        {
            _logFiles = new ObservableCollection<Checkable<IFileInfoWrapper>>();

            foreach (var item in _loggerManagerService.GetLogFiles())
            {
                // Every item starts unchecked and gets FileChecked as its callback.
                _logFiles.Add(new Checkable<IFileInfoWrapper>(item, false, FileChecked));
            }

            this.RaisePropertyChanged(nameof(LogFiles));
            HasChecked = false;
        }
        /// <summary>
        /// Recomputes from all items, so unchecking one of two checked files leaves HasChecked
        /// true.
        /// </summary>
        private void FileChecked(Checkable<IFileInfoWrapper> obj) => HasChecked = LogFiles.Any(w => w.IsChecked);

        private void LogWatch()
        {
            try
            {
                _logger.LogDebug("Watch log file: " + _selectLogFile?.Data?.Name);

                if (_selectLogFile is null)
                    return;

                var fi = _selectLogFile.Data;
                // Refreshes the cached file info so Length matches the current size of a log that
                // may still be growing.
                fi.Refresh();

                // True when the file is within the limit. A 2,000,000-byte file gives false: its
                // lines are still counted, but the text is replaced by a message and the path.
                bool ifLimit = fi.Length <= _fileSizeLimit;

                _logFileLineCount = 0;
                LogFileData = string.Empty;

                // FileShare.ReadWrite allows opening a log file that the logger still holds open
                // for writing.
                using var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs, Encoding.UTF8);

                string line = null;
                while ((line = sr.ReadLine()) != null)
                {
                    _logFileLineCount++;
                    if (ifLimit)
                        LogFileData += line + Environment.NewLine;
                }

                if(!ifLimit)
                    LogFileData = _localizationService.Loc("LogFileSizeLimitDialog") + "\n" + fi.FullName;

                // LogFileLineCount has no setter, so its change notification is raised by hand
                // after counting.
                this.RaisePropertyChanged(nameof(LogFileLineCount));

            }
            catch (Exception ex)
            {
                // Any failure, such as a missing or locked file, clears both the text and the
                // count to null instead of showing partial data.
                _logger.LogDebug(ex, "Error in LogWatch");
                LogFileData = null;
                _logFileLineCount = null;
                this.RaisePropertyChanged(nameof(LogFileLineCount));
            }
        }
    }
}
