using Avalonia.Controls;

namespace IxleZo.Schedules.Views.TimetablePreview
{
    /// <summary>
    /// The calendar preview of a schedule being edited.
    /// </summary>
    public partial class TimetablePreviewV : Window
    {
        public TimetablePreviewV()
        {
            InitializeComponent();
        }
    }
}
