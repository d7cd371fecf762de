/*
 * Base for report list entries. Title and TaskId are plain properties that overriding GetValue
 * methods fill in.
 */
using ReportGeneratorLibrary.Services;

namespace ReportGeneratorLibrary.Models
{
    public abstract class ReportM : VMBase
    {
        public string Title { get; set; }
        public string TaskId { get; set; }
        public virtual void GetValue()
        { }
    }
}
