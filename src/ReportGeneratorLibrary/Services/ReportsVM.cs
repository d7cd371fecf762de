/*
 * Loads the reports available for the current filters and keeps a list of report answers in step
 * with socket messages. Load queries the service, wraps each report in a CreateReportService, then
 * connects the socket with AnswerWS as handler. AnswerWS turns the connection answer into
 * per-report commands and passes other answers straight on. AddAnswerReports wraps them in ReportM
 * entries, replaces any entry with the same task id, and tells the optional callback of each
 * removal and insertion. Opening one report form closes all the others.
 */
using ActiveMapLayersRestAPI.Models.ReportsWS;
using Microsoft.Extensions.Logging;
using ReportGeneratorLibrary.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ReportGeneratorLibrary.Services
{
    public class ReportsVM
    {
        readonly IReportService _reportService;
        readonly ILoggerFactory _loggerFactory;
        readonly ILogger<ReportsVM> _logger;
        /// <summary>
        /// Optional; when null, the answer list still changes, but without notification.
        /// </summary>
        readonly Action<ReportItemAction> _changedAnswerReports;
        public ReportsVM(ILoggerFactory loggerFactory, ILogger<ReportsVM> logger, IReportService reportService, Action<ReportItemAction> changedAnswerReports = null)
        {
            _loggerFactory = loggerFactory;
            _logger = logger;
            _reportService = reportService;
            _changedAnswerReports = changedAnswerReports;
        }

        List<CreateReportService> _createReports;
        public List<CreateReportService> CreateReports => _createReports;
        List<ReportM> _answerReports;
        public List<ReportM> AnswerReports => _answerReports;


        ReportFilters _reportFilters;

        public async Task Load(ReportFilters reportFilters)
        {
            try
            {
                _reportFilters = reportFilters;
                IEnumerable<ActiveMapLayersRestAPI.Models.Rest.Report> reports = null;
                // Query choice: a layer id wins and is sent with the report type; otherwise task
                // filters send only their task types, without the report type; otherwise only the
                // report type is used.
                if (_reportFilters.LayerId.HasValue)
                {
                    reports = await _reportService.GetReports(reportType: reportFilters.ReportType,
                        layers: new int[] { _reportFilters.LayerId.Value });
                }
                else if (_reportFilters.TaskFilters != null)
                {
                    int[] taskTypes = _reportFilters.TaskFilters?.Select(w => w.TaskType).ToArray();
                    reports = await _reportService.GetReports(taskTypes: taskTypes);
                }
                else
                    reports = await _reportService.GetReports(reportType: reportFilters.ReportType);
                // Replaces the forms of any earlier Load; each Load also connects the socket again
                // with a new handler.
                _createReports = new List<CreateReportService>();
                foreach (var item in reports)
                {
                    var create = new CreateReportService(item, _reportService, _reportFilters);
                    create.PropertyChanged += Create_PropertyChanged;
                    _createReports.Add(create);
                }

                // Connected only after the forms exist, because AnswerWS filters connection
                // answers against _createReports.
                _reportService.ConnectWS(new EventHandler<ReportsAnswerEventArgs>((sender, e) =>
                {
                    AnswerWS(e);
                }));
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in Load");
                throw;
            }
        }


        public void CloseWS()
        {
            _reportService.CloseWS();
        }


        void AnswerWS(ReportsAnswerEventArgs e)
        {
            try
            {
                // Created on the first answer, so AnswerReports stays null until the socket sends
                // something.
                if (AnswerReports == null)
                {
                    _answerReports = new List<ReportM>();
                }
                if (e.ReportAnswerData is AnswerConnectedToReports reports)
                {
                    // The connection answer lists saved reports; only those belonging to a loaded
                    // report are kept, each mapped by its status to a ready, in-work or in-queue
                    // command.
                    foreach (var report in reports.Data)
                    {
                        if (_createReports.Any(w => w.Id == report.ReportId))
                        {
                            AddAnswerReports(GetCommandName(report));
                        }
                    }
                }
                else
                {
                    AddAnswerReports(e.ReportAnswerData);
                }
            }
            catch (Exception e1)
            {
                _logger.LogError(e1, "AnswerWS Error: " + e1.Message + System.Environment.NewLine + e1.StackTrace);
                throw e1;
            }
        }

        void AddAnswerReports(Command command)
        {
            try
            {
                ReportM reportWS = null;

                // Only ReportItem and ReportDeleteInfo answers produce an entry; any other command
                // is ignored.
                if (command is Command<ReportItem> reportItem)
                {
                    reportWS = new ReportItemM(_loggerFactory.CreateLogger<ReportItemM>(), reportItem.Data, _reportService);
                }
                else if (command is Command<ReportDeleteInfo> reportDeleteInfo)
                {
                    reportWS = new ReportDeleteInfoM(reportDeleteInfo.Data);
                }

                if (reportWS != null)
                {
                    reportWS.GetValue();
                    // Removes the older entry for the same task, so a task moving from queued to
                    // in work to ready shows once, in its latest state.
                    RemoveReportM(reportWS.TaskId);


                    // A cancel answer only removes the task's entry and adds nothing.
                    if (command is AnswerReportCanceled)
                    {
                        return;
                    }

                    // Entries with a blank title are not shown; new ones go to the front, so the
                    // list runs newest first.
                    if (!string.IsNullOrWhiteSpace(reportWS.Title))
                    {
                        AnswerReports.Insert(0, reportWS);
                        _changedAnswerReports?.Invoke(new ReportItemAction(false, reportWS));
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "AddAnswerReports Error: " + e.Message + System.Environment.NewLine + e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Turns a numeric status into the matching answer command. GeneratedError, Successfully,
        /// Canceled and any unknown value all count as ready, ProcessGenerating as in work and
        /// QueuesGeneration as queued.
        /// </summary>
        private Command GetCommandName(ReportItem reportItem)
        {
            switch (reportItem.Status)
            {
                case (int)ReportStatus.GeneratedError:
                case (int)ReportStatus.Successfully:
                case (int)ReportStatus.Canceled:
                    return new AnswerReportReady() { Data = reportItem };
                case (int)ReportStatus.ProcessGenerating:
                    return new AnswerReportInWork() { Data = reportItem };
                case (int)ReportStatus.QueuesGeneration:
                    return new AnswerReportInQueue() { Data = reportItem };
            }
            return new AnswerReportReady() { Data = reportItem };
        }

        private void RemoveReportM(string taskId)
        {
            try
            {
                // When no entry has this task id, report is null; Remove then changes nothing, and
                // the callback still gets a removal action whose Report is null.
                var report = AnswerReports.FirstOrDefault(w => w.TaskId.Equals(taskId));
                AnswerReports.Remove(report);
                _changedAnswerReports?.Invoke(new ReportItemAction(true, report));
                // Every delete-info entry is also cleared on each change, so such a notice lasts
                // only until the next answer. ToList copies the matches first, because the list
                // cannot change while it is being enumerated.
                foreach (var item in AnswerReports.Where(w => w is ReportDeleteInfoM).ToList())
                {
                    AnswerReports.Remove(item);
                    _changedAnswerReports?.Invoke(new ReportItemAction(true, item));
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "AnswerWS Error: " + e.Message + System.Environment.NewLine + e.StackTrace);
                throw;
            }
        }

        private void Create_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsOpen")
            {
                var current = (CreateReportService)sender;
                // Only opening a form closes the others. Setting them to false raises IsOpen
                // again, but with IsOpen false this handler does nothing more, so it does not
                // recurse.
                if (current.IsOpen)
                {
                    var other = CreateReports
                        .OfType<CreateReportService>()
                        .Except(new CreateReportService[] { current });
                    foreach (var item in other)
                    {
                        item.IsOpen = false;
                    }
                }
            }
        }
    }
}
