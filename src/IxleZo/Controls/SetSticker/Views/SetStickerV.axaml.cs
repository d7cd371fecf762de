using Avalonia.Controls;

namespace IxleZo.Controls.SetSticker.Views
{
    /// <summary>
    /// Picks one sticker; closes with the chosen file group, or null.
    /// </summary>
    public partial class SetStickerV : Window
    {
        public SetStickerV()
        {
            InitializeComponent();
        }
    }
}
