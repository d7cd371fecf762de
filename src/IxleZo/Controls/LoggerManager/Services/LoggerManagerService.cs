using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using IxleZo.Services.DialogOpenService;
using DesktopCoreLib.Services.FileInfoService;
using DesktopCoreLib.Services.LoggerManager;
using NLog;

namespace IxleZo.Controls.LoggerManager.ViewModels
{
    interface ILoggerManagerService
    {
        IEnumerable<IFileInfoWrapper> GetLogFiles();

        /// <summary>Asks where to save, then zips the files there.</summary>
        Task ExportLogFiles(IEnumerable<IFileInfoWrapper> logFiles, Window owner);

        void DeleteLogFiles(IEnumerable<IFileInfoWrapper> logFiles);

        void EditLogLevel(LogLevel logLevel);

        LogLevel GetCurrentMinLogLevel();
    }

    /// <summary>
    /// The log manager of the window: DesktopCoreLib's LoggerManager with the save dialog in front of the export.
    /// </summary>
    class LoggerManagerService : ILoggerManagerService
    {
        private readonly ILoggerManager _loggerManager;
        private readonly ILoggerManagerFields _loggerManagerFields;
        private readonly IDialogOpenService _dialogOpenService;

        public LoggerManagerService(ILoggerManager loggerManager, ILoggerManagerFields loggerManagerFields, IDialogOpenService dialogOpenService)
        {
            _loggerManager = loggerManager;
            _loggerManagerFields = loggerManagerFields;
            _dialogOpenService = dialogOpenService;
        }

        public IEnumerable<IFileInfoWrapper> GetLogFiles() => _loggerManager.GetLogFiles();

        public async Task ExportLogFiles(IEnumerable<IFileInfoWrapper> logFiles, Window owner)
        {
            var fileName = await _dialogOpenService.SaveFileDialog(_loggerManagerFields.ArchiveFileName, "*.zip", "Zip", owner);
            if (fileName != null)
                _loggerManager.ExportLogFiles(logFiles, fileName);
        }

        public void DeleteLogFiles(IEnumerable<IFileInfoWrapper> logFiles) => _loggerManager.DeleteLogFiles(logFiles);

        public void EditLogLevel(LogLevel logLevel) => _loggerManager.EditLogLevel(logLevel);

        public LogLevel GetCurrentMinLogLevel() => _loggerManager.GetCurrentMinLogLevel();
    }

    /// <summary>
    /// Where the logs are: the names match Data/nlog.config.
    /// </summary>
    class LoggerManagerFields : ILoggerManagerFields
    {
        public string NlogConfigFile => "./Data/nlog.config";

        public string LogFilesFolder => Path.Combine(System.AppContext.BaseDirectory, "logs");

        public string ArchiveFileName => "logs.zip";

        public string LoggerRuleName => "main";

        public int OlderDate => 30;
    }
}
