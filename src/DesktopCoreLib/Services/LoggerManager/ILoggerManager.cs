/*
 * Holds two contracts. ILoggerManager lists, exports, deletes and prunes log files, and reads or
 * changes the NLog minimum level. ILoggerManagerFields supplies the config file, log folder,
 * archive name, logger rule name and an integer age threshold.
 */
using DesktopCoreLib.Services.FileInfoService;
using NLog;
using System.Collections.Generic;

namespace DesktopCoreLib.Services.LoggerManager
{
    public interface ILoggerManager
    {
        IEnumerable<IFileInfoWrapper> GetLogFiles();

        /// <summary>
        /// fileName names the export target for the given log files.
        /// </summary>
        void ExportLogFiles(IEnumerable<IFileInfoWrapper> logFiles, string fileName);

        void DeleteLogFiles(IEnumerable<IFileInfoWrapper> logFiles);

        void EditLogLevel(LogLevel logLevel);

        LogLevel GetCurrentMinLogLevel();

        void ClearOldLogFiles();
    }

    public interface ILoggerManagerFields
    {
        string NlogConfigFile { get; }

        string LogFilesFolder { get; }

        string ArchiveFileName { get; }

        string LoggerRuleName { get; }

        int OlderDate { get; }
    }
}
