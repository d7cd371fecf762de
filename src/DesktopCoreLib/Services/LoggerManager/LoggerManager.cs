/*
 * Manages the NLog level of one named rule and the log files on disk. The constructor caches the
 * rule found by LoggerRuleName in the current NLog configuration. EditLogLevel rewrites that
 * rule's minlevel in the NLog config file, reloads LogManager.Configuration and fetches the rule
 * again, because the cached object belongs to the replaced configuration. The file methods list,
 * zip-export, age-delete and delete log files in LogFilesFolder. Every public method except
 * GetCurrentMinLogLevel catches exceptions and logs them instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DesktopCoreLib.Services.FileInfoService;
using DesktopCoreLib.Services.ProcessService;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Config;
using NLog.LayoutRenderers.Wrappers;
using NLog.Targets;
using NLog.Targets.Wrappers;
using System.Text.RegularExpressions;
using LogLevel = NLog.LogLevel;

namespace DesktopCoreLib.Services.LoggerManager
{
    public class LoggerManager : ILoggerManager
    {
        private readonly ILogger<LoggerManager> _logger;
        private readonly LocalizationService.ILocalizationService _localizationService;
        private readonly IProcessService _processService;
        private readonly ILoggerManagerFields _loggerManagerFields;

        /// <summary>
        /// Rule object from the active configuration. It must be re-read whenever
        /// LogManager.Configuration is replaced.
        /// </summary>
        private LoggingRule _currentLoggerRule;

        /// <summary>
        /// Конструктор
        /// </summary>
        public LoggerManager(ILogger<LoggerManager> logger,
            LocalizationService.ILocalizationService localizationService,
            IProcessService processService, ILoggerManagerFields loggerManagerFields)
        {
            _logger = logger;
            _localizationService = localizationService;
            _processService = processService;
            _loggerManagerFields = loggerManagerFields;

            // LogManager.Configuration must already be loaded and contain the named rule, or later
            // level queries fail.
            _currentLoggerRule = LogManager.Configuration.FindRuleByName(_loggerManagerFields.LoggerRuleName);
        }

        /// <summary>
        /// Изменить уровень логирования
        /// </summary>
        /// <param name="logLevel">новый уровень логирования</param>
        public void EditLogLevel(LogLevel logLevel)
        {
            try
            {
                _logger.LogInformation($"Edit log level: {logLevel}");

                // Skips the file rewrite and reload when the requested level is already the
                // minimum.
                if (logLevel.Equals(GetCurrentMinLogLevel()))
                    return;

                ChangeConfigFile(logLevel);

                // The reload created new rule objects, so the cached reference is refreshed.
                _currentLoggerRule = LogManager.Configuration.FindRuleByName(_loggerManagerFields.LoggerRuleName);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error in {nameof(EditLogLevel)}");
            }
        }

        /// <summary>
        /// Получить текущий уровень логирования
        /// </summary>
        /// <returns>Текущий уровень логирования</returns>
        public LogLevel GetCurrentMinLogLevel()
        {
            // Takes the first of the rule's enabled levels as its minimum, or null when the rule
            // has no levels.
            return _currentLoggerRule.Levels
                .FirstOrDefault();
        }

        /// <summary>
        /// Экспорт файлов
        /// </summary>
        /// <param name="logFiles">Файлы для экспорта</param>
        /// <param name="fileName">Имя нового архива и его расположение</param>
        public void ExportLogFiles(IEnumerable<IFileInfoWrapper> logFiles, string fileName)
        {
            _logger.LogDebug($"Export log files. Count: {logFiles?.Count()}");

            // Returns without doing anything when an empty list or a blank target path is given.
            if ((logFiles != null && logFiles.Count() <= 0) || string.IsNullOrWhiteSpace(fileName))
                return;

            try
            {
                // ZipFile.Open in Create mode fails on an existing file, so any earlier archive is
                // removed first.
                if (File.Exists(fileName))
                    File.Delete(fileName);

                using (var zip = ZipFile.Open(fileName, ZipArchiveMode.Create))
                {
                    foreach (var logFile in logFiles)
                    {
                        // Entries are named by file name only, so each file lands at the archive
                        // root.
                        zip.CreateEntryFromFile(logFile.FullName, logFile.Name);
                    }
                }

                // Opens the archive's folder through the process service once the archive is
                // closed.
                _processService.Start(Path.GetDirectoryName(fileName));
                _logger.LogDebug("Export complited: " + fileName);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error in {nameof(ExportLogFiles)}");
            }
        }

        /// <summary>
        /// Получить логи
        /// </summary>
        /// <returns>Логи</returns>
        public IEnumerable<IFileInfoWrapper> GetLogFiles()
        {
            _logger.LogDebug("Get log files");

            try
            {
                if (!Directory.Exists(_loggerManagerFields.LogFilesFolder))
                    return new List<IFileInfoWrapper>();

                var result = new List<IFileInfoWrapper>();
                // Only *.log files whose names start with a digit are listed. For example,
                // "01.log" matches but "app.log" does not.
                var files = Directory.GetFiles(_loggerManagerFields.LogFilesFolder, "*.log")
                    .Where(f => Regex.IsMatch(Path.GetFileName(f), "^[0-9]+"));

                foreach (var file in files)
                {
                    result.Add(FileInfoTools.GetFileInfoWrapper(file));
                }

                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error in {nameof(GetLogFiles)}");
                // Both a missing folder and an error produce an empty list, never null.
                return new List<IFileInfoWrapper>();
            }
        }

        /// <summary>
        /// Удалить старые файлы логирования
        /// </summary>
        public void ClearOldLogFiles()
        {
            _logger.LogDebug("Clear old log files");

            try
            {
                var info = new DirectoryInfo(_loggerManagerFields.LogFilesFolder);

                if (!info.Exists)
                    return;

                foreach (var file in info.EnumerateFiles("*.log"))
                {
                    // OlderDate is added as days, so it must be negative to reach into the past.
                    // For example, -7 deletes every *.log created more than seven days ago, with
                    // no digit filter as in GetLogFiles.
                    if (file.CreationTime < DateTime.Now.AddDays(_loggerManagerFields.OlderDate))
                    {
                        file.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error in {nameof(ClearOldLogFiles)}");
            }
        }

        /// <summary>
        /// Удалить файлы журналирования из списка
        /// </summary>
        public void DeleteLogFiles(IEnumerable<IFileInfoWrapper> logFiles)
        {
            _logger.LogDebug($"Delete log files. Count: {logFiles?.Count()}");

            if (logFiles == null)
                return;

            try
            {
                // The first failing delete ends the loop, so the remaining files in the list stay
                // on disk.
                foreach (var logFile in logFiles)
                {
                    _logger.LogDebug($"Delete '{logFile.Name}' file");

                    logFile.Delete();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error in {nameof(DeleteLogFiles)}");
            }
        }

        /// <summary>
        /// Изменение кофигурации файла журналирования
        /// </summary>
        /// <param name="logLevel">новый уровень журналирования</param>
        private void ChangeConfigFile(LogLevel logLevel)
        {
            var doc = new System.Xml.XmlDocument(); //создаем документ
            // A null resolver stops the document from resolving external resources such as DTDs
            // while loading.
            doc.XmlResolver = null;
            doc.Load(_loggerManagerFields.NlogConfigFile); //узаказываем путь к документу
            //перебор по корневому элементу
            foreach (System.Xml.XmlNode xnode in doc.DocumentElement.ChildNodes)
            {
                // Only direct children of the root named "rules" are searched.
                if (xnode.Name.Equals("rules"))
                {
                    foreach (System.Xml.XmlNode childnode in xnode.ChildNodes)
                    {
                        // Each child of rules must have a ruleName attribute, and the matching one
                        // a minlevel attribute. Otherwise a NullReferenceException reaches
                        // EditLogLevel's catch.
                        if (childnode.Attributes["ruleName"].Value == _loggerManagerFields.LoggerRuleName)
                        {
                            childnode.Attributes["minlevel"].Value = logLevel.Name;
                            doc.Save(_loggerManagerFields.NlogConfigFile);
                            break;
                        }
                    }
                }
            }

            // The configuration is reloaded from the file even if no rule matched.
            LogManager.Configuration = new XmlLoggingConfiguration(_loggerManagerFields.NlogConfigFile);
        }
    }
}
