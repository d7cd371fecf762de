/*
 * Report list entry built from a deletion notice. GetValue copies its Text and TaskId into Title
 * and TaskId, and leaves both empty when there is no notice or the copy fails.
 */
using ActiveMapLayersRestAPI.Models.ReportsWS;

namespace ReportGeneratorLibrary.Models
{
    public class ReportDeleteInfoM : ReportM
    {
        private readonly ReportDeleteInfo _reportDelete;

        public ReportDeleteInfoM(ReportDeleteInfo reportDelete)
        {
            _reportDelete = reportDelete;
        }

        /// <summary>
        /// The constructor does not call this, so Title and TaskId stay null until a caller invokes
        /// it.
        /// </summary>
        public override void GetValue()
        {
            try
            {
                if (_reportDelete == null)
                {
                    Title = "";
                    TaskId = "";
                }
                else
                {
                    Title = _reportDelete.Text;
                    TaskId = _reportDelete.TaskId;
                }
            }
            catch
            {
                Title = "";
                TaskId = "";
            }
        }
    }
}
