/*
 * Holds one report's form state for the view: its parameter collection, open flags and chosen
 * output format. It also sends a generation request built from that state. The constructor builds
 * the parameters from the filters and picks the preferred format; CreateReport then gathers the
 * non-empty parameter values and passes them with the format to the report service.
 */
using ActiveMapLayersRestAPI.Models.ReportsWS;
using ActiveMapLayersRestAPI.Models.Rest;
using ReportGeneratorLibrary.Models;
using ReportGeneratorLibrary.Models.Parametrs;
using System.Collections.Generic;
using System.Linq;

namespace ReportGeneratorLibrary.Services
{
    public class CreateReportService : VMBase
    {
        readonly Report _report;

        bool _isOpen;

        readonly IReportService _reportService;

        readonly ParametrsCollection _parametrs;

        public CreateReportService(Report report, IReportService reportService, ReportFilters reportFilters)
        {
            _report = report;
            _reportService = reportService;
            _parametrs = new ParametrsCollection(report, _reportService, reportFilters);
            SetFormats();
        }

        public int Id => _report.Id;
        public string Title => _report.Name;
        public string Description => _report.Description;

        public bool IsOpen
        {
            get => _isOpen; set
            {
                // Skips the change notification when the value is unchanged; ReportsVM reacts to
                // IsOpen changes by closing the other forms.
                if (_isOpen == value)
                {
                    return;
                }

                OnPropertyChanged(ref _isOpen, value, () => IsOpen);
            }
        }


        public ParametrsCollection Parametrs => _parametrs;


        bool _isSplitOpen;

        public bool IsSplitOpen
        {
            get => _isSplitOpen; set => OnPropertyChanged(ref _isSplitOpen, value, () => IsSplitOpen);
        }
        ReportFormat _selectedFormat;

        public ReportFormat SelectedFormat
        {
            get => _selectedFormat; set => OnPropertyChanged(ref _selectedFormat, value, () => SelectedFormat);
        }

        public List<ReportFormat> Formats { get; set; }
        private void SetFormats()
        {
            Formats = Tools.GetReportFormats();
            // Null when the preferred format is not in the list, for example "docx", since the
            // list holds "doc"; CreateReport then falls back to the preferred format string.
            SelectedFormat = Formats.FirstOrDefault(w => w.Format == _report.PreferredFormat);
        }
        public string Format => _report.PreferredFormat;


        public void CreateReport()
        {
            string format = SelectedFormat != null ? SelectedFormat.Format : _report.PreferredFormat;
            List<ParametrValue> parametrs = new List<ParametrValue>();
            foreach (ParameterM item in Parametrs.Parameters)
            {
                // Null entries and parameters whose string value is null, empty or whitespace are
                // left out of the request.
                if (!string.IsNullOrWhiteSpace(item?.StringValue?.ToString()))
                {
                    parametrs.Add(new ParametrValue
                    {
                        Name = item.Name,
                        Type = item.Type,
                        Value = item.StringValue
                    });
                }
            }
            var reportParametrs = new ReportParametrs()
            {
                ReportId = _report.Id,
                Params = parametrs,
                FileType = format
            };
            // Only sends the request over the socket; nothing is returned here to wait on.
            _reportService.GeneratedReport(reportParametrs);
            IsSplitOpen = false;
        }
    }

}
