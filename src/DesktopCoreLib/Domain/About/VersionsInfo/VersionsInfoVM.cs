/*
 * Reads version_history.txt once, at construction, from the process's current working directory
 * and exposes its text as a bindable property. If the read fails, the error is logged and
 * HistoryText stays null.
 */
using DesktopCoreLib.Helpers;
using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace DesktopCoreLib.Domain.About.VersionsInfo
{
    public class VersionsInfoVM : VMBase
    {
        private readonly ILogger<VersionsInfoVM> _logger;
        private string _historyText;

        public VersionsInfoVM(ILogger<VersionsInfoVM> logger)
        {
            _logger = logger;
            _logger = logger;

            try
            {
                // The path depends on the working directory, not on the executable's folder, so
                // where the process was started decides which file is read.
                _historyText = File.ReadAllText(Path.Combine(Directory.GetCurrentDirectory(), "version_history.txt"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in VersionsInfoVM");
            }
        }

        public string HistoryText
        {
            get => _historyText;
            set
            {
                OnPropertyChanged(ref _historyText,
                    value, () => HistoryText);
            }
        }
    }
}
