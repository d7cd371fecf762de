/*
 * Joins the REST reports client and the reports socket behind IReportService. Report lists,
 * parameter values, saved reports and file downloads go through the REST client. Generation,
 * cancel and delete requests are sent over the socket, whose answers reach the handler given to
 * ConnectWS, and CloseWS detaches that same handler. Downloaded files are kept in the configured
 * temp folder and reused.
 */
using ActiveMapLayersRestAPI.Models.ReportsWS;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Services.Abstract;
using ActiveMapLayersRestAPI.Services.ReportsWS;
using Microsoft.Extensions.Logging;
using ReportGeneratorLibrary.Models.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ReportGeneratorLibrary.Services
{
    public class ReportService : IReportService
    {
        readonly IWebSocketReports _webSocketReports;
        readonly IReportsService _reportsService;
        readonly ILogger<ReportService> _logger;
        readonly ModuleSettings _moduleSettings;
        readonly string _tempFolder;

        /// <summary>
        /// Kept so CloseWS can unsubscribe the same delegate that ConnectWS attached.
        /// </summary>
        private EventHandler<ReportsAnswerEventArgs> _eventHandler;
        /// <summary>
        /// Passed to every connect and reconnect of the socket.
        /// </summary>
        readonly string _lang;

        public ReportService(ILogger<ReportService> logger, IReportsService reportsService, IWebSocketReports webSocketReports, ModuleSettings moduleSettings, string lang)
        {
            _reportsService = reportsService;
            _webSocketReports = webSocketReports;
            _logger = logger;
            _moduleSettings = moduleSettings;
            _tempFolder = _moduleSettings.TempFolderPath;
            _lang = lang;
        }

        public async Task<IEnumerable<Report>> GetReports(ReportType? reportType = null, int[] taskTypes = null, int[] layers = null)
        {
            return await _reportsService.GetReports(reportType, taskTypes, layers);
        }

        public async Task<IEnumerable<ParametrValues>> GetParametrValues(int reportId, int parametrId)
        {
            return await _reportsService.GetParametrValues(reportId, parametrId);
        }



        public void ConnectWS(EventHandler<ReportsAnswerEventArgs> eventHandler)
        {
            try
            {
                _eventHandler = eventHandler;
                _webSocketReports.Connect(_lang);
                // The handler is attached before SendConnectToReports, so the answer to that
                // request can reach it; any failure in these steps is logged and rethrown.
                _webSocketReports.ReportsAnswerRecieved += eventHandler;
                _webSocketReports.SendConnectToReports();
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message);
                throw;
            }
        }


        public void CloseWS()
        {
            try
            {
                _webSocketReports.ReportsAnswerRecieved -= _eventHandler;
                _webSocketReports.Close();
            }
            catch
            {
                throw;
            }
        }


        public void CancelReports(ReporTaskId taskId)
        {
            try
            {
                _webSocketReports.SendCancelReport(taskId);
            }
            catch (Exception e)
            {
                // Only a socket that is not open gets one reconnect and resend; any other failure
                // is logged.
                if (e.Message == "WebSocket is not opened")
                {
                    _webSocketReports.ReConnect(_lang);
                    _webSocketReports.SendCancelReport(taskId);
                }
                else
                {
                    _logger.LogError(e.Message);
                }
            }
        }

        public void DeleteReport(ReporTaskId taskId)
        {
            try
            {
                _webSocketReports.SendDeleteReport(taskId);
            }
            catch (Exception e)
            {
                // Same single reconnect and resend as CancelReports; an exception from the resend
                // is not caught here and reaches the caller.
                if (e.Message == "WebSocket is not opened")
                {
                    _webSocketReports.ReConnect(_lang);
                    _webSocketReports.SendDeleteReport(taskId);
                }
                else
                {
                    _logger.LogError(e.Message);
                }
            }
        }

        public void GeneratedReport(ReportParametrs reportParametrs)
        {
            try
            {
                _webSocketReports.SendGetReport(reportParametrs);
            }
            catch (Exception e)
            {
                // As in DeleteReport, other failures are only logged, so the caller gets no sign
                // of them.
                if (e.Message == "WebSocket is not opened")
                {
                    _webSocketReports.ReConnect(_lang);
                    _webSocketReports.SendGetReport(reportParametrs);
                }
                else
                {
                    _logger.LogError(e.Message);
                }
            }
        }

        /// <summary>
        /// Returns the local path of a saved report file, downloading it into the temp folder only
        /// when it is not there yet.
        /// </summary>
        public async Task<string> DownloadReport(string fileName)
        {
            string path = Path.Combine(_tempFolder, fileName);

            // Rejects names that would leave the temp folder, such as "../x.pdf" or a rooted path,
            // which Path.Combine returns unchanged.
            if (!IsInsideFolder(_tempFolder, path))
            {
                throw new ArgumentException("Invalid report file name", nameof(fileName));
            }

            if (!Directory.Exists(_tempFolder))
            {
                Directory.CreateDirectory(_tempFolder);
            }

            // A file that already exists is treated as downloaded and reused without fetching it
            // again; downloads are written to a temporary file first, so it is always complete.
            if (System.IO.File.Exists(path))
            {
                return path;
            }

            // A unique temporary name plus FileMode.CreateNew keeps concurrent downloads of one
            // file from writing into each other's temp file.
            string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (Stream streamFile = await _reportsService.DownloadReport(fileName))
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write))
                {
                    await streamFile.CopyToAsync(stream);
                }
                // Move throws IOException when the target already exists; the catch below accepts
                // that only if the file is now present.
                System.IO.File.Move(tempPath, path);
            }
            catch (IOException) when (System.IO.File.Exists(path))
            {
                // Another download of the same report finished first.
            }
            finally
            {
                // Removes a partial or unmoved temp file on every exit, including failed
                // downloads.
                if (System.IO.File.Exists(tempPath))
                {
                    System.IO.File.Delete(tempPath);
                }
            }

            return path;
        }

        /// <summary>
        /// Resolves both paths to full form and checks that the file lies strictly below the
        /// folder. The appended separator stops a sibling such as "/tmp/r2/a" from matching
        /// "/tmp/r", and the length test rejects the folder itself. The comparison is ordinal, so
        /// case-sensitive; an empty folder means the current directory. For example, folder
        /// "/tmp/r" with "../etc" resolves to "/tmp/etc", which does not start with "/tmp/r/", so
        /// the result is false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string fullFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) && !fullFolder.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                fullFolder += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? Path.Combine(".", path) : path);
            return fullPath.StartsWith(fullFolder, StringComparison.Ordinal) && fullPath.Length > fullFolder.Length;
        }

        public async Task<IEnumerable<ReportItem>> GetGeneretedReports()
        {
            return await _reportsService.GetSavedReports();
        }
    }
}
