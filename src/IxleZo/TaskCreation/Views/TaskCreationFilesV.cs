/*
 * Builds, in code, a four-tab attachment view for photos, files, audio and video. Each tab holds a
 * multi-select list bound to a view-model collection, with Add and Remove buttons beneath it.
 * InitializeComponent creates a name scope and registers the control and each list box in it, then
 * attaches and completes the scope only after all tabs exist. A kind string picks each list's item
 * template, panel and add-command parameter. Only the photos list gets a paste context menu, which
 * reaches the view's data context through the list's Tag.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using IxleZo.TaskCreation.ViewModels;
using DynamicData;
using Directory = System.IO.Directory;
using Path = System.IO.Path;
using Avalonia;
using Avalonia.Markup.Xaml;

namespace IxleZo.TaskCreation.Views
{
    public partial class TaskCreationFilesV : UserControl
    {
        public TaskCreationFilesV()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            Name = "filesView";
            nameScope.Register("filesView", this);

            Resources.Add("FilesItemTemplate", CreateFilesItemTemplate());

            var tabs = new TabControl { Padding = new Thickness(0) };
            tabs.Bind(SelectingItemsControl.SelectedIndexProperty,
                new Binding("SelectedTabItemIndex") { Mode = BindingMode.TwoWay });

            var photosTab = CreateTab("[Photos]", "Photos", "PhotosBox", "photo", nameScope, out var photosBox);
            photosTab.Classes.Set("first", true);
            photosTab.BorderThickness = new Thickness(0);
            photosBox.Bind(Control.TagProperty, new Binding
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            photosBox.ContextMenu = CreatePhotosContextMenu(photosBox);
            tabs.Items.Add(photosTab);

            tabs.Items.Add(CreateTab("[Files]", "Files", "FilesBox", "file", nameScope, out _));
            tabs.Items.Add(CreateTab("[Audio]", "Audios", "AudiosBox", "audio", nameScope, out _));
            tabs.Items.Add(CreateTab("[Video]", "Videos", "VideosBox", "video", nameScope, out _));

            var root = new Grid();
            root.Children.Add(tabs);
            Content = root;

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        private IDataTemplate CreateFilesItemTemplate() => CreateFileItemTemplate();

        /// <summary>The tile of each tab: photos, documents, audio and video each have their own.</summary>
        private IDataTemplate CreateItemTemplate(string kind) => kind switch
        {
            "photo" => new FuncDataTemplate<object>((_, _) => CreatePhotoItem()),
            "audio" => new FuncDataTemplate<object>((_, _) => FileTemplates.BuildFileItem(this)),
            "video" => new FuncDataTemplate<object>((_, _) => CreateVideoItem()),
            _ => CreateFileItemTemplate(),
        };

        /// <summary>
        /// Audio lists use the panel built by FileTemplates.BuildFilesPanel, the files tab uses the
        /// alternate panel, and every other kind, photos and video here, gets the default files
        /// panel.
        /// </summary>
        private ITemplate<Panel> CreateItemsPanel(string kind) => kind switch
        {
            "audio" => new FuncTemplate<Panel>(FileTemplates.BuildFilesPanel),
            "file" => CreateAlternateFilesItemsPanel(),
            _ => CreateFilesItemsPanel(),
        };

        /// <summary>
        /// The binding path is the localization key, read from the application resource named
        /// LocalizationService. That resource is looked up once, when the binding is built.
        /// </summary>
        private static Binding Localized(string key, BindingMode mode = BindingMode.OneWay)
        {
            return new Binding(key)
            {
                Source = Application.Current?.FindResource("LocalizationService"),
                Mode = mode
            };
        }

        /// <summary>
        /// The box is returned through the out parameter so the caller can add extras, as done for
        /// photos. It is also registered under boxName in the supplied name scope.
        /// </summary>
        private TabItem CreateTab(string headerKey, string itemsPath, string boxName, string kind,
            INameScope nameScope, out ListBox box)
        {
            var tab = new TabItem();
            tab.Bind(TabItem.HeaderProperty, Localized(headerKey));

            var grid = new Grid { Margin = new Thickness(0) };
            // The list takes all remaining height in row 0, and the buttons take their natural
            // height in row 1.
            grid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            box = new ListBox { Name = boxName, SelectionMode = SelectionMode.Multiple };
            box.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            nameScope.Register(boxName, box);
            // Every tab binds its selection to the same SelectedFiles path on the data context.
            box.Bind(ListBox.SelectedItemsProperty, new Binding("SelectedFiles"));
            box.ItemsPanel = CreateItemsPanel(kind);
            box.ItemTemplate = CreateItemTemplate(kind);
            grid.Children.Add(box);

            var buttons = new DockPanel();
            Grid.SetRow(buttons, 1);

            // The tab's kind string, such as "audio", is the add command's parameter, so one
            // AddFilesCommand serves all four tabs.
            var addButton = new Button
            {
                Margin = new Thickness(0, 3, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                CommandParameter = kind
            };
            addButton.Bind(Button.CommandProperty, new Binding("AddFilesCommand"));
            // Adding depends on Caps.CanUpdate, while removing depends on Caps.CanEditFiles.
            addButton.Bind(InputElement.IsEnabledProperty, new Binding("Caps.CanUpdate"));
            addButton.Bind(ContentControl.ContentProperty, Localized("[Add]"));
            buttons.Children.Add(addButton);

            var removeButton = new Button
            {
                Margin = new Thickness(3, 3, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            removeButton.Bind(Button.CommandProperty, new Binding("DeleteFilesCommand"));
            // The remove parameter is this list's own SelectedItems, taken from the box rather
            // than the data context.
            removeButton.Bind(Button.CommandParameterProperty, new Binding("SelectedItems") { Source = box });
            removeButton.Bind(InputElement.IsEnabledProperty, new Binding("Caps.CanEditFiles"));
            removeButton.Bind(ContentControl.ContentProperty, Localized("[Remove]"));
            buttons.Children.Add(removeButton);

            grid.Children.Add(buttons);
            tab.Content = grid;
            return tab;
        }

        private static ContextMenu CreatePhotosContextMenu(ListBox photosBox)
        {
            var menu = new ContextMenu();

            var pasteItem = new MenuItem();
            pasteItem.Bind(MenuItem.HeaderProperty, Localized("[Paste]", BindingMode.Default));

            var style = new Style(x => x.OfType<MenuItem>());
            style.Setters.Add(new Setter(MenuItem.HeaderProperty, new Binding("HeaderDisplay")));
            // With photosBox as the source, the path goes through its Tag, which is bound to the
            // enclosing UserControl, to that control's DataContext.FilePasteCommand.
            style.Setters.Add(new Setter(MenuItem.CommandProperty,
                new Binding("Tag.DataContext.FilePasteCommand") { Source = photosBox }));
            // The paste command always receives "photo" as its parameter.
            style.Setters.Add(new Setter(MenuItem.CommandParameterProperty, "photo"));
            pasteItem.Styles.Add(style);

            menu.Items.Add(pasteItem);
            return menu;
        }
    }
}
