/*
 * Lists the output formats a report form can choose from; each pairs a display label with the file
 * type string sent in the request.
 */
using ReportGeneratorLibrary.Services;
using System.Collections.Generic;

namespace ReportGeneratorLibrary
{
    class Tools
    {
        public static List<ReportFormat> GetReportFormats()
        {
            return new List<ReportFormat>
            {
                new ReportFormat("PDF", "pdf"),
                new ReportFormat("EXCEL", "xlsx"),
                new ReportFormat("WORD(2007)", "doc"),
                new ReportFormat("RTF", "rtf")
            };
        }
    }
}
