using Avalonia.Controls;

namespace IxleZo.Schedules.ExcelServices.Import.Views
{
    /// <summary>
    /// The settings of one imported schedule; closes with true on apply.
    /// </summary>
    public partial class ScheduleImportV : Window
    {
        public ScheduleImportV()
        {
            InitializeComponent();
        }
    }
}
