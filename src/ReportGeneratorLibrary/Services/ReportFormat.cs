/*
 * Pairs a display name with the file type string sent as a report request's FileType.
 */
namespace ReportGeneratorLibrary.Services
{
    public class ReportFormat
    {
        public ReportFormat(string name, string format)
        {
            Name = name;
            Format = format;
        }
        public string Name { get; private set; }
        public string Format { get; private set; }
    }
}
