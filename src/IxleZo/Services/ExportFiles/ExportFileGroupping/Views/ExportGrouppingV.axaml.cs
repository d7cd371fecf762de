using Avalonia.Controls;

namespace IxleZo.Services.ExportFiles.ExportFileGroupping.Views
{
    /// <summary>
    /// The grouping dialog of the attachments export; closes with true when the export is to run.
    /// </summary>
    public partial class ExportGrouppingV : Window
    {
        public ExportGrouppingV()
        {
            InitializeComponent();
        }
    }
}
