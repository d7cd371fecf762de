/*
 * Builds the task editor's attachment view in code: a tab control with one tab each for photos,
 * files, audio and video, each holding a multi-select list, its buttons, a context menu and
 * Ctrl+C/Ctrl+V shortcuts. Controls are created and bound before their names are registered, so
 * cross-element bindings go through ElementSource, which fills in the element once the shared name
 * scope registers it. Each list takes its items from a per-kind sub-view-model but sends selection
 * and commands to the view's own DataContext. The name scope is attached to the view and completed
 * last, after every control has registered.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace IxleZo.TaskEdit.Views {
    public partial class TaskEditFilesV : UserControl {

        /// <summary>
        /// Path geometry used by both GPS legend markers; CreateGpsMarker parses it again on each
        /// call, so each marker gets its own Geometry.
        /// </summary>
        private const string GpsMarkerData =
            "M12,11.5A2.5,2.5 0 0,1 9.5,9A2.5,2.5 0 0,1 12,6.5A2.5,2.5 0 0,1 14.5,9A2.5,2.5 0 0,1 " +
            "12,11.5M12,2A7,7 0 0,0 5,9C5,14.25 12,22 12,22C12,22 19,14.25 19,9A7,7 0 0,0 12,2Z";

        /// <summary>
        /// Creates every control first, then attaches the name scope and completes it. Registration
        /// must come before Complete so every pending ElementSource lookup can resolve.
        /// </summary>
        private void InitializeComponent() {
            var nameScope = new NameScope();
            object localization = Application.Current?.FindResource("LocalizationService");

            Resources.Add("SetMainPhotoMenuVisible", CreateSetMainPhotoMenuVisible());

            var tabs = new TabControl { Padding = new Thickness(0) };
            tabs.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedTabItemIndex") { Mode = BindingMode.TwoWay });
            tabs.Items.Add(CreatePhotosTab(nameScope, localization));
            tabs.Items.Add(CreateFilesTab(nameScope, localization, "[Files]", "FilesBox", "DocumentsVM", "file", CreateFilesPanel, CreateFileItem));
            tabs.Items.Add(CreateFilesTab(nameScope, localization, "[Audio]", "AudiosBox", "AudiosVM", "audio", CreateAudiosPanel, CreateAudioItem));
            tabs.Items.Add(CreateFilesTab(nameScope, localization, "[Video]", "VideosBox", "VideosVM", "video", CreateVideosPanel, CreateVideoItem));

            var root = new Grid();
            root.Children.Add(tabs);
            Content = root;

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// The photos tab differs from the other tabs by an overlaid usage statistic and a GPS
        /// legend after the buttons.
        /// </summary>
        private TabItem CreatePhotosTab(INameScope nameScope, object localization) {
            var tab = new TabItem {
                BorderThickness = new Thickness(0),
                Header = CreateTabHeader(nameScope, localization, "[Photos]", "PhotosBox")
            };
            // Sets the "first" style class, which only this tab gets, so styles can treat the
            // leftmost tab differently.
            tab.Classes.Set("first", true);

            // The list spans rows 0 and 1 so the statistic panel in row 1 (ZIndex 1) floats over
            // its bottom-right corner instead of taking space of its own; the buttons go in row 2.
            var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto,Auto") };

            var list = CreateFileList(nameScope, localization, "PhotosBox", "PhotosVM", "photo", CreatePhotosPanel, CreatePhotoItem);
            Grid.SetRowSpan(list, 2);
            grid.Children.Add(list);

            grid.Children.Add(CreateUsageStatistic(nameScope, localization));

            var buttons = CreateFileButtons(nameScope, localization, "PhotosBox", "photo", 2);
            buttons.Children.Add(CreateGpsLegend(localization));
            grid.Children.Add(buttons);

            tab.Content = grid;
            return tab;
        }

        /// <summary>
        /// Shared builder for the files, audio and video tabs; the kind string becomes the Add and
        /// Paste command parameter so the shared commands know which collection to act on.
        /// </summary>
        private TabItem CreateFilesTab(INameScope nameScope, object localization, string titleKey, string listName,
            string viewModel, string kind, Func<Panel> itemsPanel, Func<Control> itemTemplate) {
            var tab = new TabItem { Header = CreateTabHeader(nameScope, localization, titleKey, listName) };

            var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
            grid.Children.Add(CreateFileList(nameScope, localization, listName, viewModel, kind, itemsPanel, itemTemplate));
            grid.Children.Add(CreateFileButtons(nameScope, localization, listName, kind, 1));

            tab.Content = grid;
            return tab;
        }

        /// <summary>
        /// Header reads as the localized title plus the list's item count, e.g. a photo list with 3
        /// items shows the title followed by " (3)".
        /// </summary>
        private static StackPanel CreateTabHeader(INameScope nameScope, object localization, string titleKey, string listName) {
            var header = new StackPanel { Orientation = Orientation.Horizontal };

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, LocalizedBinding(localization, titleKey, BindingMode.OneWay));
            header.Children.Add(title);

            header.Children.Add(new TextBlock { Text = " (" });

            var count = new TextBlock();
            // The header is built before its list is registered, which is why the count comes
            // through the deferred element lookup rather than a direct reference.
            count.Bind(TextBlock.TextProperty, ElementBinding(nameScope, listName, "ItemsSource.Count", BindingMode.OneWay));
            header.Children.Add(count);

            header.Children.Add(new TextBlock { Text = ")" });
            return header;
        }

        /// <summary>
        /// Registers the list under listName so headers, menus, shortcuts and buttons bound by that
        /// name can find it.
        /// </summary>
        private static ListBox CreateFileList(INameScope nameScope, object localization, string listName, string viewModel,
            string kind, Func<Panel> itemsPanel, Func<Control> itemTemplate) {
            var list = new ListBox { Name = listName };
            nameScope.Register(listName, list);
            Grid.SetRow(list, 0);
            // Files is resolved against the list's own DataContext, which the next binding sets to
            // the per-kind view-model (for example PhotosVM).
            list.Bind(ItemsControl.ItemsSourceProperty, new Binding("Files"));
            list.Bind(DataContextProperty, new Binding(viewModel));
            list.SelectionMode = SelectionMode.Multiple;
            // Selection is bound through the enclosing UserControl because the list's own
            // DataContext is the sub-view-model, not the one holding SelectedFiles and
            // SelectedFile.
            list.Bind(ListBox.SelectedItemsProperty, new Binding("DataContext.SelectedFiles") { RelativeSource = UserControlAncestor() });
            list.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("DataContext.SelectedFile") { RelativeSource = UserControlAncestor() });
            // Tag holds the UserControl itself, so shortcuts and the context menu reach its
            // commands with paths like "Tag.DataContext.CopyFilesCmd".
            list.Bind(TagProperty, new Binding { RelativeSource = UserControlAncestor() });
            // Disabling horizontal scrolling limits the items panel to the viewport width instead
            // of letting it grow sideways.
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            list.ItemsPanel = new FuncTemplate<Panel>(itemsPanel);

            var copy = new KeyBinding { Gesture = KeyGesture.Parse("Ctrl+C") };
            copy.Bind(KeyBinding.CommandProperty, ElementBinding(nameScope, listName, "Tag.DataContext.CopyFilesCmd"));
            // Ctrl+C copies the whole current selection, passed as the list's SelectedItems.
            copy.Bind(KeyBinding.CommandParameterProperty, ElementBinding(nameScope, listName, "SelectedItems"));
            list.KeyBindings.Add(copy);

            var paste = new KeyBinding { Gesture = KeyGesture.Parse("Ctrl+V") };
            paste.Bind(KeyBinding.CommandProperty, ElementBinding(nameScope, listName, "Tag.DataContext.FilePasteCommand"));
            // Ctrl+V passes only the kind, so the paste target is the collection of the focused
            // tab.
            paste.CommandParameter = kind;
            list.KeyBindings.Add(paste);

            list.ContextMenu = CreateFileMenu(nameScope, localization, listName, kind);
            // The template ignores the item and builds a fresh control each time; item data
            // reaches it through the inherited DataContext.
            list.ItemTemplate = new FuncDataTemplate<object>((item, scope) => itemTemplate());
            return list;
        }

        private static ContextMenu CreateFileMenu(INameScope nameScope, object localization, string listName, string kind) {
            var sortItem = new MenuItem();
            sortItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, LocalizedBinding(localization, "[SortBy]"));
            // The sort submenu gets one entry per element of the view-model's SortOptions.
            sortItem.Bind(ItemsControl.ItemsSourceProperty, ElementBinding(nameScope, listName, "Tag.DataContext.SortOptions"));
            // This style shapes each generated sort entry: header text from HeaderDisplay, and the
            // option object itself (empty binding path) as the SetSortOptionCmd parameter.
            sortItem.Styles.Add(new Style(x => x.OfType<MenuItem>()) {
                Setters = {
                    new Setter(HeaderedSelectingItemsControl.HeaderProperty, new Binding("HeaderDisplay")),
                    new Setter(MenuItem.CommandProperty, ElementBinding(nameScope, listName, "Tag.DataContext.SetSortOptionCmd")),
                    new Setter(MenuItem.CommandParameterProperty, new Binding())
                }
            });

            var pasteItem = new MenuItem();
            pasteItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, LocalizedBinding(localization, "[Paste]"));
            // The paste entry gets FilePasteCommand with the kind parameter through a style,
            // matching the Ctrl+V shortcut.
            pasteItem.Styles.Add(new Style(x => x.OfType<MenuItem>()) {
                Setters = {
                    new Setter(HeaderedSelectingItemsControl.HeaderProperty, new Binding("HeaderDisplay")),
                    new Setter(MenuItem.CommandProperty, ElementBinding(nameScope, listName, "Tag.DataContext.FilePasteCommand")),
                    new Setter(MenuItem.CommandParameterProperty, kind)
                }
            });

            var menu = new ContextMenu();
            menu.Items.Add(sortItem);
            menu.Items.Add(pasteItem);
            return menu;
        }

        /// <summary>
        /// The row argument places the buttons below the list: row 1 in the single-list tabs, row 2
        /// in the photos tab.
        /// </summary>
        private static WrapPanel CreateFileButtons(INameScope nameScope, object localization, string listName, string kind, int row) {
            var add = new Button { CommandParameter = kind, HorizontalAlignment = HorizontalAlignment.Left };
            // Bound against the inherited DataContext, the view's own, because the buttons sit
            // outside the list whose DataContext is the sub-view-model.
            add.Bind(Button.CommandProperty, new Binding("AddFilesCmd"));
            add.Bind(ContentControl.ContentProperty, LocalizedBinding(localization, "[Add]", BindingMode.OneWay));

            var buttons = new StackPanel {
                Margin = new Thickness(0, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Orientation = Orientation.Horizontal
            };
            buttons.Children.Add(add);
            // Download and Remove both receive the list's current SelectedItems as their
            // parameter.
            buttons.Children.Add(CreateSelectionButton(nameScope, localization, listName, "SaveFilesCmd", "[DownloadFiles]"));
            buttons.Children.Add(CreateSelectionButton(nameScope, localization, listName, "DeleteFilesCmd", "[Remove]"));

            var panel = new WrapPanel { Orientation = Orientation.Horizontal };
            Grid.SetRow(panel, row);
            panel.Children.Add(buttons);
            return panel;
        }

        private static Button CreateSelectionButton(INameScope nameScope, object localization, string listName, string command, string titleKey) {
            var button = new Button {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(3, 0, 0, 0)
            };
            button.Bind(Button.CommandProperty, new Binding(command));
            button.Bind(Button.CommandParameterProperty, ElementBinding(nameScope, listName, "SelectedItems"));
            button.Bind(ContentControl.ContentProperty, LocalizedBinding(localization, titleKey, BindingMode.OneWay));
            return button;
        }

        /// <summary>
        /// The toggle and the popup stay in step both ways: checking the toggle opens the popup,
        /// and a light-dismiss click outside closes it and unchecks the toggle.
        /// </summary>
        private StackPanel CreateUsageStatistic(INameScope nameScope, object localization) {
            var panel = new StackPanel {
                ZIndex = 1,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 25, 5)
            };
            Grid.SetRow(panel, 1);
            // The double negation turns UsageStatictic into a boolean, so the panel shows only
            // when the photos view-model has a statistic value.
            panel.Bind(Visual.IsVisibleProperty, new Binding("!!PhotosVM.UsageStatictic"));
            panel.Bind(ToolTip.TipProperty, LocalizedBinding(localization, "[FileStickerUsage]", BindingMode.OneWay));

            var toggle = new ToggleButton { Name = "StatToggle" };
            nameScope.Register("StatToggle", toggle);
            // StatPopup is registered only a few lines later; the deferred lookup lets this
            // two-way link connect once it is.
            toggle.Bind(ToggleButton.IsCheckedProperty, ElementBinding(nameScope, "StatPopup", "IsOpen", BindingMode.TwoWay));
            // Replaces the toggle's template with the control from CreateStatToggleContent.
            toggle.Styles.Add(new Style(x => x.OfType<ToggleButton>()) {
                Setters = {
                    new Setter(TemplatedControl.TemplateProperty,
                        new FuncControlTemplate<ToggleButton>((button, scope) => CreateStatToggleContent()))
                }
            });
            panel.Children.Add(toggle);

            var popup = new Popup { Name = "StatPopup", Focusable = false, IsLightDismissEnabled = true };
            nameScope.Register("StatPopup", popup);
            // An empty path binds to the found element itself, so the popup opens next to the
            // toggle.
            popup.Bind(Popup.PlacementTargetProperty, ElementBinding(nameScope, "StatToggle", ""));

            var statistic = new ItemsControl {
                Opacity = 0.8,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(5, 0, 25, 5),
                ItemsPanel = new FuncTemplate<Panel>(CreateUsageStatisticPanel),
                ItemTemplate = new FuncDataTemplate<object>((item, scope) => CreateUsageStatisticItem())
            };
            statistic.Bind(ItemsControl.ItemsSourceProperty, new Binding("PhotosVM.UsageStatictic"));
            Grid.SetRow(statistic, 0);

            popup.Child = new Border {
                BorderThickness = new Thickness(1),
                Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
                BorderBrush = new ImmutableSolidColorBrush(0xFF808080),
                Child = statistic
            };
            panel.Children.Add(popup);
            return panel;
        }

        /// <summary>
        /// Visible only when the view model reports HasGpsPhotos; shows each marker with its
        /// caption, then the distance value and a closing suffix.
        /// </summary>
        private static StackPanel CreateGpsLegend(object localization) {
            var legend = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 0, 3)
            };
            legend.Bind(Visual.IsVisibleProperty, new Binding("HasGpsPhotos"));

            legend.Children.Add(CreateGpsMarker(0xFF008000));
            legend.Children.Add(CreateLegendText(LocalizedBinding(localization, "[PhotoNearToThePoint]", BindingMode.OneWay), new Thickness(5, 3, 0, 0)));
            legend.Children.Add(CreateGpsMarker(0xFFF08080));
            legend.Children.Add(CreateLegendText(LocalizedBinding(localization, "[PhotoFarFromThePoint]", BindingMode.OneWay), new Thickness(5, 3, 0, 0)));
            // PhotoDistance has no left margin, so it follows the far-photo caption directly.
            legend.Children.Add(CreateLegendText(new Binding("PhotoDistance") { Mode = BindingMode.OneWay }, new Thickness(0, 3, 0, 0)));
            legend.Children.Add(new TextBlock {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 0),
                Text = "м.)"
            });
            return legend;
        }

        private static TextBlock CreateLegendText(Binding text, Thickness margin) {
            var block = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = margin };
            block.Bind(TextBlock.TextProperty, text);
            return block;
        }

        /// <summary>
        /// A Canvas does not size itself from its children, so the fixed 18x18 size is what gives
        /// the marker room in the layout; only the fill differs between the two markers.
        /// </summary>
        private static Canvas CreateGpsMarker(uint fill) {
            var canvas = new Canvas {
                Height = 18,
                Width = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsVisible = true
            };
            canvas.Children.Add(new Path {
                Data = Geometry.Parse(GpsMarkerData),
                Stroke = new ImmutableSolidColorBrush(0xFF444242),
                StrokeThickness = 1,
                Fill = new ImmutableSolidColorBrush(fill),
                Opacity = 0.8
            });
            return canvas;
        }

        /// <summary>
        /// Binds to an indexer-style key such as "[Photos]" on the localization object rather than
        /// on the DataContext.
        /// </summary>
        private static Binding LocalizedBinding(object localization, string key, BindingMode mode = BindingMode.Default) =>
            new Binding(key) { Source = localization, Mode = mode };

        // Avalonia 12 bindings carry no name scope and the controls are bound before they join the
        // view, so the element is taken from the view's scope once it is registered there.
        private static Binding ElementBinding(INameScope nameScope, string elementName, string path, BindingMode mode = BindingMode.Default) =>
            new Binding(string.IsNullOrEmpty(path) ? nameof(ElementSource.Element) : nameof(ElementSource.Element) + "." + path) {
                Source = new ElementSource(nameScope, elementName),
                Mode = mode
            };

        /// <summary>
        /// Gives bindings a source whose Element property starts empty and is set once the named
        /// control is registered, raising PropertyChanged so dependent paths re-evaluate.
        /// </summary>
        private sealed class ElementSource : System.ComponentModel.INotifyPropertyChanged {
            public ElementSource(INameScope nameScope, string elementName) {
                // The lookup can complete later, when the name is registered in the scope.
                var found = nameScope.FindAsync(elementName);
                found.OnCompleted(() => {
                    // Set before the event is raised, so handlers that read Element already see
                    // the control.
                    Element = found.GetResult();
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Element)));
                });
            }

            public object? Element { get; private set; }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// Finds the nearest UserControl above the bound control, which is this view for every
        /// control built here.
        /// </summary>
        private static RelativeSource UserControlAncestor() =>
            new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) };
    }
}
