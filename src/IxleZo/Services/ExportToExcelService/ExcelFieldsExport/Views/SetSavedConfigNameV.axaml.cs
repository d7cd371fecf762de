using Avalonia.Controls;

namespace IxleZo.Services.ExportToExcelService.ExcelFieldsExport.Views
{
    /// <summary>
    /// Asks the name of a saved export configuration; closes with true on save.
    /// </summary>
    public partial class SetSavedConfigNameV : Window
    {
        public SetSavedConfigNameV()
        {
            InitializeComponent();
        }
    }
}
