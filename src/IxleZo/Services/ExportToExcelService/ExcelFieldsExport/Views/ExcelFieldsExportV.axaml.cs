using Avalonia.Controls;

namespace IxleZo.Services.ExportToExcelService.ExcelFieldsExport.Views
{
    /// <summary>
    /// The field chooser of the task export; closes with true when the export is to run.
    /// </summary>
    public partial class ExcelFieldsExportV : Window
    {
        public ExcelFieldsExportV()
        {
            InitializeComponent();
        }
    }
}
