/*
 * Part of an Avalonia user control whose constructor only loads its markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CerebellumWSRestLib;
using CerebellumWSRestLib.Files;
using IxleZo.TaskEdit.ViewModels;
using ReactiveUI;
using PluginLoader;
using IxleZo;
using IxleZo.TaskEdit.Enums;
using NetTopologySuite.Operation.Relate;

namespace IxleZo.TaskEdit.Views
{
    public partial class TaskEditFilesV : UserControl
    {
        /// <summary>
        /// Shared by every instance, yet each build creates a new WrapPanel, so no panel is reused.
        /// </summary>
        private static readonly FuncTemplate<Panel> FilesItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel());

        public TaskEditFilesV()
        {
            // Loads the paired AXAML, so named controls exist only after this call.
            this.InitializeComponent();

        }
    }
}
