/*
 * Builds in code the visual for one file tile in the task editor's file list: an icon, a wrapped
 * file name and a coloured group strip, plus a right-click menu. The tile's own DataContext
 * supplies the file fields. Commands come from either the nearest ListBox's Tag.DataContext or the
 * nearest UserControl's DataContext. CreateFileItem returns a new Grid on every call, so no two
 * tiles share controls or bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using IxleZo.Tools;

namespace IxleZo.TaskEdit.Views;

public partial class TaskEditFilesV : UserControl
{
    private Control CreateFileItem()
    {
        // These resources are looked up from this control. Because of the `as` cast, booleanResult
        // is null when the resource is missing or is not an IValueConverter, and the bindings that
        // use it then run without a converter.
        object? localization = this.FindResource("LocalizationService");
        IValueConverter? booleanResult = this.FindResource("BooleanResultConverter") as IValueConverter;

        // The "[key]" path reads the localization object through its indexer, so Localized("Copy")
        // binds to localization["Copy"].
        Binding Localized(string key) => new Binding($"[{key}]") { Source = localization };
        // Walks the logical tree up to the nearest ListBox and reads through its Tag's
        // DataContext. For example, FromFilesBox("SaveFilesCmd") resolves
        // ListBox.Tag.DataContext.SaveFilesCmd.
        Binding FromFilesBox(string path) => new Binding("Tag.DataContext." + path) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox), Tree = TreeType.Logical } };
        // The two move-to-group entries below pass "false" and "true" here, so the converter
        // decides each one's visibility from the same DefaultSelectFileGroups flag.
        Binding DefaultGroupsVisible(string parameter) => new Binding("Tag.DataContext.DefaultSelectFileGroups")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox), Tree = TreeType.Logical },
            Converter = booleanResult,
            ConverterParameter = parameter
        };

        // Code bindings have no XAML type table: the "$parent[...]" names are resolved as in the create dialog's tiles.
        Binding Parent(string path) => new Binding(path) { TypeResolver = TaskCreation.Views.TaskCreationFilesV.ResolveType };

        var grid = new Grid();
        // Double-tap takes its command from the nearest UserControl's DataContext rather than from
        // the ListBox Tag that the menu uses.
        grid.Bind(DoubleTappedBehav.CommandProperty, new Binding("DataContext.OpenFileCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // An empty Binding yields the tile's DataContext itself, so the double-tapped file is the
        // parameter.
        grid.Bind(DoubleTappedBehav.CommandParameterProperty, new Binding());

        var contextMenu = new ContextMenu();
        grid.ContextMenu = contextMenu;

        var downloadItem = new MenuItem();
        contextMenu.Items.Add(downloadItem);
        downloadItem.Bind(MenuItem.HeaderProperty, Localized("DownloadFiles"));
        downloadItem.Bind(MenuItem.CommandProperty, FromFilesBox("SaveFilesCmd"));
        // Download, copy and remove receive the ListBox's whole SelectedItems, so they act on
        // every selected file. Open, information and move-to-group receive only this tile's item.
        downloadItem.Bind(MenuItem.CommandParameterProperty, Parent("$parent[ListBox].SelectedItems"));

        var openItem = new MenuItem();
        contextMenu.Items.Add(openItem);
        openItem.Bind(MenuItem.HeaderProperty, Localized("Open"));
        openItem.Bind(MenuItem.CommandProperty, FromFilesBox("OpenFileCommand"));
        openItem.Bind(MenuItem.CommandParameterProperty, new Binding());

        var copyItem = new MenuItem();
        contextMenu.Items.Add(copyItem);
        copyItem.Bind(MenuItem.HeaderProperty, Localized("Copy"));
        copyItem.Bind(MenuItem.CommandProperty, FromFilesBox("CopyFilesCmd"));
        copyItem.Bind(MenuItem.CommandParameterProperty, Parent("$parent[ListBox].SelectedItems"));

        var removeItem = new MenuItem();
        contextMenu.Items.Add(removeItem);
        removeItem.Bind(MenuItem.HeaderProperty, Localized("Remove"));
        removeItem.Bind(MenuItem.CommandProperty, FromFilesBox("DeleteFilesCmd"));
        removeItem.Bind(MenuItem.CommandParameterProperty, Parent("$parent[ListBox].SelectedItems"));

        var infoItem = new MenuItem();
        contextMenu.Items.Add(infoItem);
        Binding infoHeader = Localized("Information");
        infoHeader.Mode = BindingMode.OneWay;
        infoItem.Bind(MenuItem.HeaderProperty, infoHeader);
        // Unlike the other entries, the information command comes from the enclosing UserControl's
        // DataContext.
        infoItem.Bind(MenuItem.CommandProperty, Parent("$parent[UserControl].DataContext.OpenFileInfoCmd"));
        infoItem.Bind(MenuItem.CommandParameterProperty, new Binding());

        var moveToGroupFormItem = new MenuItem();
        contextMenu.Items.Add(moveToGroupFormItem);
        moveToGroupFormItem.Bind(MenuItem.HeaderProperty, Localized("MoveToGroup"));
        moveToGroupFormItem.Bind(MenuItem.CommandProperty, FromFilesBox("SetStickerFrmCmd"));
        moveToGroupFormItem.Bind(MenuItem.CommandParameterProperty, new Binding());
        moveToGroupFormItem.Bind(Visual.IsVisibleProperty, DefaultGroupsVisible("false"));

        // Shares the header with the entry above. This one opens a submenu whose items come from
        // CurrentFileGroups.
        var moveToGroupItem = new MenuItem();
        contextMenu.Items.Add(moveToGroupItem);
        moveToGroupItem.Bind(MenuItem.HeaderProperty, Localized("MoveToGroup"));
        moveToGroupItem.Bind(ItemsControl.ItemsSourceProperty, FromFilesBox("CurrentFileGroups"));
        moveToGroupItem.Bind(Visual.IsVisibleProperty, DefaultGroupsVisible("true"));
        // Each MenuItem generated for a group gets SetStickerCmd, and the empty Binding passes
        // that item's own group object as the parameter.
        var groupItemStyle = new Style(x => x.OfType<MenuItem>());
        groupItemStyle.Setters.Add(new Setter(MenuItem.CommandProperty, FromFilesBox("SetStickerCmd")));
        groupItemStyle.Setters.Add(new Setter(MenuItem.CommandParameterProperty, new Binding()));
        moveToGroupItem.Styles.Add(groupItemStyle);

        // Row 0 takes the space left over for the icon. Rows 1 and 2 size to the name and the
        // group strip.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) });

        var icon = new Image
        {
            Width = 130,
            Height = 95,
            Margin = new Thickness(5, 5, 5, 5)
        };
        grid.Children.Add(icon);
        Grid.SetRow(icon, 0);
        icon.Bind(Image.SourceProperty, new Binding("FileIcon"));

        var nameText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        grid.Children.Add(nameText);
        Grid.SetRow(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The name wraps at 105, narrower than the 130-wide icon, so it stays centred under the
        // image.
        nameText.MaxWidth = 105;

        var groupBorder = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = new ImmutableSolidColorBrush(0xFF0085A6)
        };
        grid.Children.Add(groupBorder);
        Grid.SetRow(groupBorder, 2);
        // The shared converter decides visibility from Group.Id using the "!0" parameter.
        groupBorder.Bind(Visual.IsVisibleProperty, new Binding("Group.Id")
        {
            Converter = booleanResult,
            ConverterParameter = "!0"
        });
        groupBorder.Bind(ToolTip.TipProperty, new Binding("Group.Name"));

        // Wrapping lets a long group name use up to 40 units of height, then trimming ends it with
        // an ellipsis. The tooltip shows the full name.
        var groupText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Stretch,
            MaxHeight = 40,
            MaxWidth = 130
        };
        groupBorder.Child = groupText;
        groupText.Bind(TextBlock.TextProperty, new Binding("Group.Name"));
        groupText.Bind(ToolTip.TipProperty, new Binding("Group.Name"));

        return grid;
    }
}
