using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace IxleZo.Services.ProcessService {
    class ProcessService : IProcessService {
        private readonly ILogger<ProcessService> _logger;

        public ProcessService(ILogger<ProcessService> logger) {
            _logger = logger;
        }

        /// <summary>
        /// UseShellExecute lets cmd be a file path or URL opened by its associated program, not
        /// only an executable.
        /// </summary>
        public void Start(string cmd) {
            _logger.LogDebug("Start: " + cmd);
            var processInfo = new ProcessStartInfo(cmd) {
                UseShellExecute = true
            };

            using var process = new Process
            {
                StartInfo = processInfo
            };

            // The Process object is disposed on return, and the call does not wait for exit.
            process.Start();
        }
    }
}
