/*
 * Builds, in code rather than markup, the visual for one list item whose data context is a file
 * object, stacking a thumbnail, a name and a group label. Every menu command is found on the data
 * context of the enclosing ListBox through a $parent binding. A binding with no path hands the
 * item itself over as the command parameter. Converters and the localization source are fetched
 * from application resources by key when the method runs, so they must be registered before any
 * entry is built.
 */
using IxleZo.ViewModels;
using IxleZo.Views;
using IxleZo.Converters;
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Styling;

namespace IxleZo
{
	public partial class App : Application
	{
		/// <summary>
		/// One entry of a file list: a 64x64 thumbnail, the name and the group label, with a menu to open,
		/// remove, inspect or move the file to a group.
		/// </summary>
		public Control BuildFileListEntry()
		{
			var entryPanel = new StackPanel();
			entryPanel.Margin = new Thickness(0,0,0,0);
			entryPanel.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
			// Double-tapping anywhere on the entry runs the same open command as the Open menu
			// entry, with the item as parameter.
			entryPanel.Bind(IxleZo.Tools.DoubleTappedBehav.CommandProperty, new Binding("$parent[ListBox].DataContext.OpenFileCmd"));
			entryPanel.Bind(IxleZo.Tools.DoubleTappedBehav.CommandParameterProperty, new Binding());
			var contextMenu = new ContextMenu();
			entryPanel.ContextMenu = contextMenu;

			var openItem = new MenuItem();
			contextMenu.Items.Add(openItem);
			// The header is an indexer binding on the LocalizationService resource, so the text
			// follows that service's current value for the key.
			openItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, new Binding("[Open]") { Source = Application.Current.Resources["LocalizationService"] });
			openItem.Bind(MenuItem.CommandProperty, new Binding("$parent[ListBox].DataContext.OpenFileCmd"));
			openItem.Bind(MenuItem.CommandParameterProperty, new Binding());

			var removeItem = new MenuItem();
			contextMenu.Items.Add(removeItem);
			removeItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, new Binding("[Remove]") { Source = Application.Current.Resources["LocalizationService"] });
			removeItem.Bind(MenuItem.CommandProperty, new Binding("$parent[ListBox].DataContext.RemoveCmd"));
			// Unlike the other entries, Remove passes the ListBox's whole selection, so it acts on
			// every selected item rather than only the one under the pointer.
			removeItem.Bind(MenuItem.CommandParameterProperty, new Binding("$parent[ListBox].SelectedItems"));

			var infoItem = new MenuItem();
			contextMenu.Items.Add(infoItem);
			infoItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, new Binding("[Information]") { Source = Application.Current.Resources["LocalizationService"], Mode = BindingMode.OneWay });
			infoItem.Bind(MenuItem.CommandProperty, new Binding("$parent[ListBox].DataContext.OpenFileInfoCmd"));
			infoItem.Bind(MenuItem.CommandParameterProperty, new Binding());

			var moveFrmItem = new MenuItem();
			contextMenu.Items.Add(moveFrmItem);
			moveFrmItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, new Binding("[MoveToGroup]") { Source = Application.Current.Resources["LocalizationService"] });
			moveFrmItem.Bind(MenuItem.CommandProperty, new Binding("$parent[ListBox].DataContext.SetStickerFrmCmd"));
			moveFrmItem.Bind(MenuItem.CommandParameterProperty, new Binding());
			// This entry and the next are bound to the same DefaultSelectFileGroups value through
			// the same converter with opposite parameters, which selects which of the two move
			// entries appears. This one runs a single command with the item and has no submenu.
			moveFrmItem.Bind(MenuItem.IsVisibleProperty, new Binding("$parent[ListBox].DataContext.DefaultSelectFileGroups") { Converter = (BooleanResultConverter)Application.Current.Resources["BooleanResultConverter"], ConverterParameter = "false" });

			var moveItem = new MenuItem();
			contextMenu.Items.Add(moveItem);
			moveItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, new Binding("[MoveToGroup]") { Source = Application.Current.Resources["LocalizationService"] });
			// The sub-entries are generated from CurrentFileGroups, so each one's data context is
			// a group object.
			moveItem.Bind(MenuItem.ItemsSourceProperty, new Binding("$parent[ListBox].DataContext.CurrentFileGroups"));
			moveItem.Bind(MenuItem.IsVisibleProperty, new Binding("$parent[ListBox].DataContext.DefaultSelectFileGroups") { Converter = (BooleanResultConverter)Application.Current.Resources["BooleanResultConverter"], ConverterParameter = "true" });
			// The style gives each generated sub-entry the set-group command, and its pathless
			// binding passes that sub-entry's group as the parameter.
			moveItem.Styles.Add(
				new Style(x => x.OfType<MenuItem>())
				 {
					 Setters = {
						new Setter(MenuItem.CommandProperty, new Binding("$parent[ListBox].DataContext.SetStickerCmd")),
						new Setter(MenuItem.CommandParameterProperty, new Binding()),
					}
				});

			// The tooltip sits on the fixed 64x64 cell, so the name is still reachable when the
			// name text below is hidden.
			Grid thumbnailCell = new Grid() { Width = 64, Height = 64 };
			entryPanel.Children.Add(thumbnailCell);
			thumbnailCell.Bind(ToolTip.TipProperty, new Binding("Name"));
			thumbnailCell.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
			Border thumbnailBorder = new Border();
			thumbnailCell.Children.Add(thumbnailBorder);
			thumbnailBorder.BorderBrush = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromArgb(255, 0xd3, 0xd3, 0xd3));
			thumbnailBorder.BorderThickness = new Thickness(1, 1, 1, 1);


			var thumbnail = new Avalonia.Controls.Image();
			thumbnailBorder.Child = thumbnail;
			thumbnail.Margin = new Thickness(0, 0, 0, 0);
			// UniformToFill crops the image to cover the square instead of leaving empty bands.
			thumbnail.Stretch = Avalonia.Media.Stretch.UniformToFill;
			thumbnail.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
			// The converter receives the whole item, not one property, and produces the image
			// source from it.
			thumbnail.Bind(Avalonia.Controls.Image.SourceProperty, new Binding() { Converter = (FileMToImageSourceConverter)Application.Current.Resources["FileMToImageSourceConverter"] });

			var nameText = new TextBlock();
			entryPanel.Children.Add(nameText);
			nameText.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
			nameText.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
			nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
			// Together with NoWrap and CharacterEllipsis, this cap cuts a long name to one line
			// ending in an ellipsis. The tooltip shows the full name.
			nameText.MaxWidth = 105;
			nameText.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
			nameText.FontSize = 10;
			nameText.Bind(ToolTip.TipProperty, new Binding("Name"));
			// The converter decides visibility from Type with the "!photo" parameter.
			nameText.Bind(TextBlock.IsVisibleProperty, new Binding("Type") { Converter = (FileTypeToVisibleConverter)Application.Current.Resources["FileTypeToVisibleConverter"], ConverterParameter = "!photo" });


			var groupLabelBorder = new Border();
			entryPanel.Children.Add(groupLabelBorder);
			groupLabelBorder.MaxWidth = 105;
			groupLabelBorder.Background = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromArgb(255, 0, 0x85, 0xa6));
			// Whether the label shows is decided from StickerName by its converter, so items with
			// no usable group name leave no coloured strip.
			groupLabelBorder.Bind(Avalonia.Controls.Border.IsVisibleProperty, new Binding("StickerName") { Converter = (FileStickerNameVisibleConverter)Application.Current.Resources["FileStickerNameVisibleConverter"] });
			var groupLabelText = new TextBlock();
			groupLabelBorder.Child = groupLabelText;
			groupLabelText.Bind(TextBlock.TextProperty, new Binding("StickerName"));
			groupLabelText.FontSize = 13;
			groupLabelText.Foreground = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromArgb(0xff, 0xff, 0xff, 255));
			groupLabelText.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
			groupLabelText.Padding = new Thickness(2, 0, 2, 0);
			// Unlike the name, the group label wraps onto further lines within the same 105 width
			// cap instead of being trimmed.
			groupLabelText.TextWrapping = Avalonia.Media.TextWrapping.Wrap;

			return entryPanel;
		}
	}
}
