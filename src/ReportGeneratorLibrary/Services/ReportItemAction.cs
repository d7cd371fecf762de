/*
 * Describes one change to the answer list given to the callback: a report added, or removed when
 * Deleted is true.
 */
using ReportGeneratorLibrary.Models;

namespace ReportGeneratorLibrary.Services
{
    public class ReportItemAction
    {
        public ReportItemAction(bool isDelete, ReportM report)
        {
            Deleted = isDelete;
            Report = report;
        }
        public bool Deleted { get; private set; }

        public ReportM Report { get; private set; }
    }
}
