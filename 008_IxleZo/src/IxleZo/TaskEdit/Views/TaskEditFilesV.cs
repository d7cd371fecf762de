using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace IxleZo.TaskEdit.Views
{
    public partial class TaskEditFilesV : UserControl
    {
        /// <summary>
        /// Items panel template producing a WrapPanel, so attached file items flow into rows as
        /// width allows.
        /// </summary>
        private static readonly FuncTemplate<Panel> FilesItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel());

        /// <summary>
        /// Loads the view's XAML; must run before any named control is accessed.
        /// </summary>
        public TaskEditFilesV()
        {
            this.InitializeComponent();
        }
    }
}
