using Avalonia.Controls;

namespace IxleZo.Services.ProgressBarService
{
    /// <summary>
    /// The progress overlay of a window over its IProgressBarService.
    /// </summary>
    public partial class ProgressBar : UserControl
    {
        public ProgressBar()
        {
            InitializeComponent();
        }
    }
}
