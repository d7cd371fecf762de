using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using DesktopCoreLib.Domain.Layers.Models;
using static IxleZo.LayersDataEdit.Views.LayersViewTools;

namespace IxleZo.LayersDataEdit.Views
{
    /// <summary>
    /// The files of a layer object (IFileLayerItemVM): add files or a web page, download, copy,
    /// open (also by double tap) and delete the selected ones; Ctrl+V pastes through the window.
    /// </summary>
    public class LayerItemFilesV : UserControl
    {
        public LayerItemFilesV()
        {
            var root = new DockPanel();
            var list = new ListBox { SelectionMode = SelectionMode.Multiple | SelectionMode.Toggle };
            list.Bind(ItemsControl.ItemsSourceProperty, new Binding("Files"));
            list.Bind(ListBox.SelectedItemsProperty, new Binding("SelectedFiles") { Mode = BindingMode.TwoWay });
            list.ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel());
            list.ItemTemplate = new FuncDataTemplate<LayerItemFileM>((_, _) =>
            {
                var panel = new StackPanel { Width = 120, Margin = new Thickness(2) };
                panel.Children.Add(new TextBlock { FontSize = 10, [!TextBlock.TextProperty] = new Binding("FileType") });
                panel.Children.Add(new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("Name") });
                return panel;
            });

            var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 3) };
            toolbar.Children.Add(CommandButton(this, "AddFiles", "AddFilesCmd"));
            toolbar.Children.Add(CommandButton(this, "AddPage", "AddPageCmd"));
            toolbar.Children.Add(ListButton(list, "DownloadFiles", "DownloadFilesСmd"));
            toolbar.Children.Add(ListButton(list, "Copy", "CopyFilesCmd"));
            toolbar.Children.Add(ListButton(list, "Delete", "DeleteFilesCmd"));
            var open = CommandButton(this, "Open", "OpenFileCmd");
            open.Bind(Button.CommandParameterProperty, new Binding("SelectedItem") { Source = list });
            toolbar.Children.Add(open);
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);
            root.Children.Add(list);

            list.DoubleTapped += (_, _) =>
            {
                if (list.SelectedItem is LayerItemFileM file && (DataContext as Abstract.IFileLayerItemVM)?.OpenFileCmd is { } command)
                    command.Execute(file).Subscribe(new System.Reactive.AnonymousObserver<System.Reactive.Unit>(_ => { }));
            };
            Content = root;
        }

        private Button ListButton(ListBox list, string key, string command)
        {
            var button = CommandButton(this, key, command);
            button.Bind(Button.CommandParameterProperty, new Binding("SelectedItems") { Source = list });
            return button;
        }
    }
}
