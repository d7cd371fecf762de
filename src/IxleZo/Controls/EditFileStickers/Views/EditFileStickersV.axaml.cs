using Avalonia.Controls;

namespace IxleZo.Controls.EditFileStickers.Views
{
    /// <summary>
    /// The sticker change dialog of the checked tasks; closes with true when the change is to run.
    /// </summary>
    public partial class EditFileStickersV : Window
    {
        public EditFileStickersV()
        {
            InitializeComponent();
        }
    }
}
