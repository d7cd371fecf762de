/*
 * View-model for one generated report. It exposes the item's status and format, decides whether an
 * open action or a progress indicator is shown, and sends delete, cancel or download requests
 * through IReportService. Those requests use the TaskId that GetValue fills in.
 */
using ActiveMapLayersRestAPI.Models.ReportsWS;
using ActiveMapLayersRestAPI.Services.Abstract;
using Microsoft.Extensions.Logging;
using ReportGeneratorLibrary.Services;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ReportGeneratorLibrary.Models
{
    public class ReportItemM : ReportM
    {
        private readonly ILogger<ReportItemM> _logger;
        private readonly ReportItem _reportItem;
        private readonly IReportService _reportService;

        public ReportItemM(ILogger<ReportItemM> logger, ReportItem reportItem, IReportService reportService)
        {
            _logger = logger;
            _reportItem = reportItem;
            _reportService = reportService;
        }

        /// <summary>
        /// Opening is offered only when the item carries a file Name.
        /// </summary>
        public bool OpenVisibility { get { return _reportItem.Name != null; } }

        /// <summary>
        /// Progress is shown while there is no file name and the status is not GeneratedError,
        /// which includes Canceled items without a name.
        /// </summary>
        public bool ProgressVisible { get { return !OpenVisibility && Status != (int)ReportStatus.GeneratedError; } }

        public int Status { get { return _reportItem.Status; } }
        public string Format { get { return _reportItem.Format; } }

        public override void GetValue()
        {
            try
            {
                if (_reportItem == null)
                {
                    Title = "";
                    TaskId = "";
                }
                else
                {
                    Title = _reportItem.Alias;
                    TaskId = _reportItem.TaskId;
                }
            }
            catch
            {
                Title = "";
                TaskId = "";
            }
        }

        /// <summary>
        /// TaskId comes from GetValue, so GetValue must run first. Error and Successfully items are
        /// deleted, ProcessGenerating and QueuesGeneration items are cancelled, and Canceled items
        /// trigger neither call.
        /// </summary>
        public void DeleteReport()
        {
            _logger.LogDebug("DeleteReport: "+ TaskId);
            if (Status == (int)ReportStatus.GeneratedError || Status == (int)ReportStatus.Successfully)
            {
                _reportService.DeleteReport(new ReporTaskId
                {
                    TaskId = TaskId
                });
            }

            if (Status == (int)ReportStatus.ProcessGenerating || Status == (int)ReportStatus.QueuesGeneration)
            {
                _reportService.CancelReports(new ReporTaskId
                {
                    TaskId = TaskId
                });
            }
        }

        public async Task OpenFile()
        {
            _logger.LogDebug("OpenFile");
            var link = await _reportService.DownloadReport(_reportItem.Name);
            using var process = new Process();
            _logger.LogDebug("OpenFile: "+ link);
            // The service returns a link for the stored Name, and UseShellExecute hands that link
            // to the operating system to open with its default handler.
            process.StartInfo = new ProcessStartInfo(link) { UseShellExecute = true };
            process.Start();
        }
    }
}
