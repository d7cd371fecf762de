using Avalonia.Controls;

namespace IxleZo.Schedules.Views
{
    /// <summary>
    /// The date range dialog of the schedule export; closes with true on apply.
    /// </summary>
    public partial class ExportDatesRequestV : Window
    {
        public ExportDatesRequestV()
        {
            InitializeComponent();
        }
    }
}
