/*
 * Contract for the report backend. It covers a WS connection whose answers arrive through the
 * given event handler, queries for reports, parameter values and generated items, and commands to
 * generate, cancel, delete and download.
 */
using ActiveMapLayersRestAPI.Helpers;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Models.ReportsWS;
using ActiveMapLayersRestAPI.Services;
using System;
using System.Collections.Generic;
using ActiveMapLayersRestAPI.Services.Abstract;
using System.Threading.Tasks;

namespace ReportGeneratorLibrary.Services
{
    public interface IReportService
    {
        void ConnectWS(EventHandler<ReportsAnswerEventArgs> eventHandler);
        void CloseWS();
        Task<IEnumerable<Report>> GetReports(ReportType? reportType = null, int[] taskTypes = null, int[] layers = null);
        Task<IEnumerable<ParametrValues>> GetParametrValues(int reportId, int parametrId);
        void GeneratedReport(ReportParametrs reportParametrs);
        void CancelReports(ReporTaskId taskId);
        void DeleteReport(ReporTaskId taskId);
        Task<string> DownloadReport(string fileName);
        Task<IEnumerable<ReportItem>> GetGeneretedReports();
    }

    /// <summary>
    /// The members take the values 0 to 4 in declaration order. Callers compare them with integer
    /// Status fields through casts, so the order must not change.
    /// </summary>
    public enum ReportStatus
    {
        GeneratedError,
        Successfully,
        ProcessGenerating,
        Canceled,
        QueuesGeneration
    }
}
