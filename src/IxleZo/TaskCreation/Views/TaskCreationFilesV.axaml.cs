/*
 * Avalonia user control code-behind whose visible layout comes from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using IxleZo.TaskCreation.ViewModels;

namespace IxleZo.TaskCreation.Views
{
    public partial class TaskCreationFilesV : UserControl
    {
        public TaskCreationFilesV()
        {
            // Builds the controls declared in the XAML.
            InitializeComponent();
        }
    }
}
