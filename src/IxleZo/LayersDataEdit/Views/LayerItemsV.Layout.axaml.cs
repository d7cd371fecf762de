/*
 * Builds the whole LayerItemsV window in code and handles its shutdown. InitializeComponent lays
 * out a three-column root grid: a menu across the top; a filter, sort bar and data grid on the
 * left; a pager, counters and action buttons beneath them; a splitter; a map tool panel on the
 * right; and a progress bar drawn over everything. Most controls bind by path to the window's
 * DataContext, and their texts come from the "LocalizationService" resource, looked up by key
 * through Localized. Named controls go into a NameScope that is attached to the window and
 * completed only after the tree is built. On close, map selections are cleared through each
 * FoundObjectV's view model, and Dispose detaches event handlers before disposing and clearing the
 * DataContext.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using IxleZo.Controls.FoundLayerObjectsMap.ViewModels;
using IxleZo.Controls.FoundLayerObjectsMap.Views;
using IxleZo.LayersDataEdit.ViewModels;
using IxleZo.Services.WindowOwner;
using IxleZo.Tools;
using IxleZo.LayersDataEdit.Converters;

namespace IxleZo.LayersDataEdit.Views
{
    public partial class LayerItemsV : Window, IWindowOwner, IDisposable
    {
        /// <summary>
        /// Assigned in CreateItemsGrid and dereferenced without a check in Dispose, so Dispose must
        /// only run after InitializeComponent.
        /// </summary>
        private DataGrid dataGrid;
        /// <summary>
        /// Assigned in CreateMapGrid as an empty gray Panel and also registered under the name
        /// "mapPanel", so it can be reached either through this field or by a name lookup.
        /// </summary>
        private Panel mapPanel;

        #region разметка окна

        /// <summary>
        /// Root columns are: 0, a star column with at least 550 px for the table; 1, an auto column
        /// for the splitter; 2, an auto column whose MinWidth is bound to DataContext.MinWidth with
        /// the window as Source, so it follows DataContext changes. Rows are the menu (auto), the
        /// content (star) and the bottom bar (auto). The progress bar is added last so it draws
        /// above the other children sharing its cells. Its margin of -5 on the left, right and
        /// bottom cancels the root grid's margin of 5 on those sides. Complete is called only after
        /// every Register call, because a completed NameScope rejects further registrations.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            Height = 650;
            Width = 1150;
            MinHeight = 350;
            MinWidth = 970;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Name = "LayerItemsFrm";
            nameScope.Register("LayerItemsFrm", this);
            this.Bind(TitleProperty, new Binding("WindowTitle"));

            IValueConverter mapCursorIsCheckedConverter = new MapCursorIsCheckedConverter();
            Resources.Add("MapCursorIsCheckedConverter", mapCursorIsCheckedConverter);

            var rootGrid = new Grid { Margin = new Thickness(5, 0, 5, 5) };
            rootGrid.ColumnDefinitions.Add(new ColumnDefinition(2, GridUnitType.Star) { MinWidth = 550 });
            rootGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            var mapColumn = new ColumnDefinition(GridLength.Auto);
            mapColumn.Bind(ColumnDefinition.MinWidthProperty, new Binding("DataContext.MinWidth") { Source = this });
            rootGrid.ColumnDefinitions.Add(mapColumn);
            rootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            rootGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
            rootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            rootGrid.Children.Add(CreateMenu());
            rootGrid.Children.Add(CreateItemsGrid(nameScope));
            rootGrid.Children.Add(CreateBottomGrid());
            rootGrid.Children.Add(CreateSplitter());
            rootGrid.Children.Add(CreateMapGrid(nameScope, mapCursorIsCheckedConverter));

            var progressBar = new IxleZo.Services.ProgressBarService.ProgressBar
            {
                Margin = new Thickness(-5, 0, -5, -5)
            };
            Grid.SetRow(progressBar, 0);
            Grid.SetRowSpan(progressBar, 3);
            Grid.SetColumn(progressBar, 0);
            Grid.SetColumnSpan(progressBar, 3);
            progressBar.Bind(DataContextProperty, new Binding("ProgressBarService"));
            rootGrid.Children.Add(progressBar);

            Content = rootGrid;

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Локализованная строка из сервиса локализации
        /// </summary>
        private Binding Localized(string key, string? stringFormat = null, BindingMode mode = BindingMode.OneWay)
        {
            // The path "[key]" is an indexer path, so the text is read as
            // LocalizationService[key]. The source is fetched once, when the binding is created.
            // With a StringFormat of "{0}:", a localized value such as "Total" is shown as
            // "Total:".
            return new Binding($"[{key}]")
            {
                Source = this.FindResource("LocalizationService"),
                Mode = mode,
                StringFormat = stringFormat
            };
        }

        /// <summary>
        /// Anything under resourceKey that is not an IImage, including a missing key, leaves Source
        /// null, so the image shows nothing.
        /// </summary>
        private Image CreateImage(string resourceKey)
        {
            return new Image
            {
                Source = this.FindResource(resourceKey) as IImage,
                Stretch = Stretch.Uniform
            };
        }

        private Menu CreateMenu()
        {
            // Row 0 spanning all three columns puts the menu above both the table and the map.
            var menu = new Menu { Margin = new Thickness(0, 5, 0, 0) };
            Grid.SetRow(menu, 0);
            Grid.SetColumn(menu, 0);
            Grid.SetColumnSpan(menu, 3);

            // A top-level item built without a command path only holds its submenu.
            var fileMenu = CreateMenuItem("MenuFile");
            fileMenu.Items.Add(CreateMenuItem("Close", "CloseCmd", true));
            menu.Items.Add(fileMenu);

            var importMenu = CreateMenuItem("MenuImportRoot");
            importMenu.Items.Add(CreateMenuItem("ImportObjects", "ImportCmd", true));
            importMenu.Items.Add(CreateMenuItem("UpdateObjectsExcel", "UpdateLayerObjectsFromExcelCmd", true));
            importMenu.Items.Add(CreateMenuItem("SaveTemplateExamples", "ExportTemplateCmd", true));
            menu.Items.Add(importMenu);

            var exportMenu = CreateMenuItem("MenuExportRoot");
            exportMenu.Items.Add(CreateMenuItem("ExcelExport", "ExportCmd", true));
            menu.Items.Add(exportMenu);

            var optionsMenu = CreateMenuItem("MenuOptions");
            // This item, like the CreateTask button, is shown only while IsLayerAndDataTable is
            // true.
            var createTasksItem = CreateMenuItem("LayerItemsCreateTasksByAllRows", "CreateTasksByAllCmd", true);
            createTasksItem.Bind(IsVisibleProperty, new Binding("IsLayerAndDataTable"));
            optionsMenu.Items.Add(createTasksItem);
            optionsMenu.Items.Add(CreateMenuItem("DeleteObjectsAllList", "RemoveObjectsByAllCmd", true));
            menu.Items.Add(optionsMenu);

            // The reports entry is a top-level item with its own command and no children. Its
            // visibility follows IsVisibleReportMenu.
            var reportsMenu = CreateMenuItem("MenuReports", "MapSurferReportsShowCmd", true);
            reportsMenu.Bind(IsVisibleProperty, new Binding("IsVisibleReportMenu"));
            menu.Items.Add(reportsMenu);

            return menu;
        }

        /// <summary>
        /// A null commandPath leaves the item without a command. When windowAsParameter is true,
        /// CommandParameter is set directly to this window rather than bound.
        /// </summary>
        private MenuItem CreateMenuItem(string headerKey, string? commandPath = null, bool windowAsParameter = false)
        {
            var item = new MenuItem();
            item.Bind(MenuItem.HeaderProperty, Localized(headerKey));
            if (commandPath != null)
                item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
            if (windowAsParameter)
                item.CommandParameter = this;
            return item;
        }

        /// <summary>
        /// The left column has three rows: the filter view, a shared row for the selection info and
        /// the sort controls, and the data grid taking the remaining height.
        /// </summary>
        private Grid CreateItemsGrid(INameScope nameScope)
        {
            var grid = new Grid();
            Grid.SetRow(grid, 1);
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));

            var filterHost = new Grid();
            Grid.SetRow(filterHost, 0);
            Grid.SetColumn(filterHost, 0);
            filterHost.Children.Add(new LayerItemsFilterV());
            grid.Children.Add(filterHost);

            //выбранные на карте объекты
            var selectedPanel = new StackPanel { Orientation = Orientation.Horizontal };
            // selectedPanel and sortPanel both sit in row 1. They share the cell because the sort
            // panel is right-aligned while this panel stays on the left.
            Grid.SetRow(selectedPanel, 1);
            selectedPanel.Bind(IsVisibleProperty, new Binding("ExistSelectedInMap"));

            var selectedCountPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var selectedCaption = CreateSelectedText();
            selectedCaption.Bind(TextBlock.TextProperty, Localized("SelectedOnMap", "{0}:"));
            selectedCountPanel.Children.Add(selectedCaption);
            var selectedCount = CreateSelectedText();
            selectedCount.Margin = new Thickness(2, 0, 0, 0);
            // OneWay, so the count only reflects the view model and is never written back.
            selectedCount.Bind(TextBlock.TextProperty, new Binding("ItemsCount") { Mode = BindingMode.OneWay });
            selectedCountPanel.Children.Add(selectedCount);
            selectedPanel.Children.Add(selectedCountPanel);

            // The brush value is ARGB with an alpha of 00, so the button background is fully
            // transparent.
            var clearSelectedButton = new Button
            {
                Margin = new Thickness(5, 0, 0, 0),
                Height = 18,
                Width = 18,
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1),
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                Padding = new Thickness(1),
                Content = CreateImage("close_red")
            };
            clearSelectedButton.Bind(Button.CommandProperty, new Binding("ClearSelectedInMapCmd"));
            selectedPanel.Children.Add(clearSelectedButton);
            grid.Children.Add(selectedPanel);

            //сортировка
            var sortPanel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 3),
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetRow(sortPanel, 1);

            var sortLabel = new Label();
            sortLabel.Bind(Label.ContentProperty, Localized("SortBy"));
            sortPanel.Children.Add(sortLabel);

            var sortOptionsBox = new ComboBox
            {
                Margin = new Thickness(0, 0, 5, 0),
                MinWidth = 100,
                VerticalAlignment = VerticalAlignment.Center
            };
            sortOptionsBox.Bind(ComboBox.ItemsSourceProperty, new Binding("SortOptions"));
            // TwoWay, so the user's pick is written back to SelectedSortOptions.
            sortOptionsBox.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedSortOptions") { Mode = BindingMode.TwoWay });
            sortPanel.Children.Add(sortOptionsBox);

            var sortDirectionBox = new ComboBox { VerticalAlignment = VerticalAlignment.Center };
            // SortDirection is an index, and the order of the Items.Add calls below defines it: 0
            // is the ascending item and 1 is the descending item.
            sortDirectionBox.Bind(ComboBox.SelectedIndexProperty, new Binding("SortDirection") { Mode = BindingMode.TwoWay });
            var ascItem = new ComboBoxItem();
            ascItem.Bind(ComboBoxItem.ContentProperty, Localized("SortByAsc"));
            sortDirectionBox.Items.Add(ascItem);
            var descItem = new ComboBoxItem();
            descItem.Bind(ComboBoxItem.ContentProperty, Localized("SortByDesc"));
            sortDirectionBox.Items.Add(descItem);
            sortPanel.Children.Add(sortDirectionBox);
            grid.Children.Add(sortPanel);

            //таблица объектов
            dataGrid = new DataGrid
            {
                Name = "dataGrid",
                SelectionMode = DataGridSelectionMode.Extended,
                AutoGenerateColumns = false,
                GridLinesVisibility = DataGridGridLinesVisibility.None,
                BorderBrush = new ImmutableSolidColorBrush(0xFFD3D3D3),
                VerticalScrollBarVisibility = ScrollBarVisibility.Visible
            };
            Grid.SetRow(dataGrid, 2);
            Grid.SetColumn(dataGrid, 0);
            // Registering the grid lets it be found by name as well as through the field.
            nameScope.Register("dataGrid", dataGrid);
            dataGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("Items") { Mode = BindingMode.OneWay });
            dataGrid.Bind(DataGrid.SelectedItemProperty, new Binding("SelectedItem"));
            // OpenCmd is attached through DoubleTappedBehav and is resolved from the window's
            // DataContext, because the binding's Source is the window.
            dataGrid.Bind(DoubleTappedBehav.CommandProperty, new Binding("DataContext.OpenCmd") { Source = this });
            // The style applies to every TextBlock inside the grid, so long cell text wraps onto
            // new lines.
            dataGrid.Styles.Add(new Style(x => x.OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap) }
            });
            grid.Children.Add(dataGrid);

            return grid;
        }

        /// <summary>
        /// Static because it reads no resources. 0xFFDC3333 is an opaque red.
        /// </summary>
        private static TextBlock CreateSelectedText()
        {
            return new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFDC3333),
                FontWeight = FontWeight.Medium,
                FontSize = 14
            };
        }

        /// <summary>
        /// Two rows: the pager and counters on top, the action buttons below. The auto, star and
        /// auto columns push the buttons to the right.
        /// </summary>
        private Grid CreateBottomGrid()
        {
            var grid = new Grid { Margin = new Thickness(0, 3, 0, 0) };
            Grid.SetRow(grid, 2);
            Grid.SetColumn(grid, 0);
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());

            //постраничная навигация
            var pagerPanel = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetRow(pagerPanel, 0);
            Grid.SetColumn(pagerPanel, 0);
            // Spanning all columns gives the pager the full width of the row. The counters share
            // the same row and are right-aligned.
            Grid.SetColumnSpan(pagerPanel, 3);
            // "first" and "back" reuse the right-pointing arrow images, with rotated set to true
            // so they face left.
            pagerPanel.Children.Add(CreatePageButton("first", "double_arrow_right", true, new Thickness(0), new Thickness(0)));
            pagerPanel.Children.Add(CreatePageButton("back", "arrow_right_circle", true, new Thickness(3, 0, 0, 0), new Thickness(2)));

            var pageNumber = new TextBlock
            {
                Margin = new Thickness(3, 0, 3, 0),
                Width = 30,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            pageNumber.Bind(TextBlock.TextProperty, new Binding("PageNumber"));
            pagerPanel.Children.Add(pageNumber);

            // Each pager button passes its direction string ("first", "back", "forward" or "last")
            // to the same MovePageCmd.
            pagerPanel.Children.Add(CreatePageButton("forward", "arrow_right_circle", false, new Thickness(0), new Thickness(2)));
            pagerPanel.Children.Add(CreatePageButton("last", "double_arrow_right", false, new Thickness(3, 0, 0, 0), new Thickness(2)));

            var pagesPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(3, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Shows a caption such as "TotalPages:" followed by the Pages value.
            pagesPanel.Children.Add(CreateCaptionText("TotalPages", "{0}:"));
            pagesPanel.Children.Add(CreateValueText("Pages"));
            pagerPanel.Children.Add(pagesPanel);
            grid.Children.Add(pagerPanel);

            //счётчики
            var countersPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetRow(countersPanel, 0);
            Grid.SetColumn(countersPanel, 3);

            var totalPanel = new StackPanel { Orientation = Orientation.Horizontal };
            totalPanel.Children.Add(CreateCaptionText("Total", "{0}:"));
            totalPanel.Children.Add(CreateValueText("ObjectsCount"));
            countersPanel.Children.Add(totalPanel);

            var loadedPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(10, 0, 0, 0)
            };
            // A null format means no trailing colon after this caption.
            loadedPanel.Children.Add(CreateCaptionText("LayerDataLoaded", null));
            loadedPanel.Children.Add(CreateValueText("ItemsCount"));
            countersPanel.Children.Add(loadedPanel);
            grid.Children.Add(countersPanel);

            //кнопки действий
            var buttonsPanel = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetRow(buttonsPanel, 1);
            Grid.SetColumn(buttonsPanel, 2);

            // Visible only while IsSelectMode is true.
            var selectRowButton = CreateCommandButton("LayerDataSelectRow", "SelectRowCmd", true, new Thickness(0));
            selectRowButton.Bind(IsVisibleProperty, new Binding("IsSelectMode"));
            buttonsPanel.Children.Add(selectRowButton);

            var createTaskButton = new Button { Margin = new Thickness(3, 0, 0, 0) };
            createTaskButton.Bind(Button.CommandProperty, new Binding("CreateTaskCmd"));
            createTaskButton.Bind(IsVisibleProperty, new Binding("IsLayerAndDataTable"));
            // OneTime: the localized text is read once, when the binding is set up, and does not
            // follow later changes of the source.
            createTaskButton.Bind(Button.ContentProperty, Localized("CreateTask", null, BindingMode.OneTime));
            buttonsPanel.Children.Add(createTaskButton);

            buttonsPanel.Children.Add(CreateCommandButton("Remove", "DeleteRowCmd", true, new Thickness(3, 0, 0, 0)));
            buttonsPanel.Children.Add(CreateCommandButton("Add", "CreateCmd", true, new Thickness(3, 0, 0, 0)));
            // Open is the only action button here that passes no parameter. Remove, Add and Close
            // pass the window.
            buttonsPanel.Children.Add(CreateCommandButton("Open", "OpenCmd", false, new Thickness(3, 0, 0, 0)));
            buttonsPanel.Children.Add(CreateCommandButton("Close", "CloseCmd", true, new Thickness(3, 0, 0, 0)));
            grid.Children.Add(buttonsPanel);

            return grid;
        }

        /// <summary>
        /// A rotation of 180 degrees flips the arrow image. The button itself only carries the
        /// direction string for MovePageCmd.
        /// </summary>
        private Button CreatePageButton(string direction, string imageKey, bool rotated, Thickness margin, Thickness imageMargin)
        {
            var image = CreateImage(imageKey);
            image.Margin = imageMargin;
            image.Height = 15;
            if (rotated)
                image.RenderTransform = new RotateTransform(180);

            var button = new Button
            {
                Height = 24,
                Margin = margin,
                CommandParameter = direction,
                Content = image
            };
            button.Bind(Button.CommandProperty, new Binding("MovePageCmd"));
            return button;
        }

        private TextBlock CreateCaptionText(string key, string? stringFormat)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, Localized(key, stringFormat));
            return text;
        }

        /// <summary>
        /// Static because it uses no localization, only a OneWay binding to a view-model path.
        /// </summary>
        private static TextBlock CreateValueText(string path)
        {
            var text = new TextBlock { Margin = new Thickness(2, 0, 0, 0) };
            text.Bind(TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.OneWay });
            return text;
        }

        /// <summary>
        /// Same pattern as CreateMenuItem: a localized content key, a command bound by path, and
        /// optionally the window as the fixed parameter.
        /// </summary>
        private Button CreateCommandButton(string contentKey, string commandPath, bool windowAsParameter, Thickness margin)
        {
            var button = new Button { Margin = margin };
            button.Bind(Button.ContentProperty, Localized(contentKey));
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            if (windowAsParameter)
                button.CommandParameter = this;
            return button;
        }

        /// <summary>
        /// Placed in column 1, spanning rows 1 and 2, beside the map grid. Both are bound to
        /// IsLayer, so they show and hide together.
        /// </summary>
        private GridSplitter CreateSplitter()
        {
            var splitter = new GridSplitter
            {
                Margin = new Thickness(3, 0, 0, 0),
                Background = new ImmutableSolidColorBrush(0xFFCEDEFF),
                Width = 3,
                ShowsPreview = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            Grid.SetColumn(splitter, 1);
            Grid.SetRow(splitter, 1);
            Grid.SetRowSpan(splitter, 2);
            splitter.Bind(IsVisibleProperty, new Binding("IsLayer"));
            return splitter;
        }

        /// <summary>
        /// Column 2, spanning the content and bottom rows. It holds the map tool buttons above and
        /// the map panel filling the rest of the height.
        /// </summary>
        private Grid CreateMapGrid(INameScope nameScope, IValueConverter mapCursorIsCheckedConverter)
        {
            var grid = new Grid { Margin = new Thickness(3, 3, 0, 0) };
            Grid.SetColumn(grid, 2);
            Grid.SetRow(grid, 1);
            Grid.SetRowSpan(grid, 2);
            grid.Bind(IsVisibleProperty, new Binding("IsLayer"));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));

            //инструменты карты
            var toolsPanel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 3),
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Grid.SetRow(toolsPanel, 0);

            // Each mode button passes an operation name as the converter parameter for
            // CurrMapOperation, which drives its checked state.
            toolsPanel.Children.Add(CreateMapModeButton("GeomSetAddModeCmd", "Add", "Add", "add_icon", mapCursorIsCheckedConverter, true));

            var selectBorder = CreateMapModeButton("GeomSetSelectModeCmd", "SelectObject", "SelectOnMap", "obj_select_icon", mapCursorIsCheckedConverter, false);
            selectBorder.Margin = new Thickness(10, 0, 0, 0);
            toolsPanel.Children.Add(selectBorder);

            // The rectangle tool is built but hidden. It shares the "SelectPolygon" operation with
            // the polygon tool, so both would show the same checked state.
            var rectangleBorder = CreateMapModeButton("GeomSetFilterRectangleInMapModeCmd", "SelectPolygon", "SelectOnMapRectangle", "selection_region", mapCursorIsCheckedConverter, true);
            rectangleBorder.IsVisible = false;
            toolsPanel.Children.Add(rectangleBorder);

            toolsPanel.Children.Add(CreateMapModeButton("GeomSetFilterPolygonleInMapModeCmd", "SelectPolygon", "SelectOnMapPolygon", "select_poly", mapCursorIsCheckedConverter, true));

            // This FoundObjectV is what BeforeOwnerWindowClosed later finds among the logical
            // descendants to clear its selections.
            var foundObject = new FoundObjectV();
            foundObject.Bind(DataContextProperty, new Binding("SearchObjectInMap"));
            toolsPanel.Children.Add(foundObject);
            grid.Children.Add(toolsPanel);

            //панель карты
            mapPanel = new Panel
            {
                Name = "mapPanel",
                Margin = new Thickness(3, 0, 0, 0),
                Background = new ImmutableSolidColorBrush(0xFFD3D3D3)
            };
            Grid.SetRow(mapPanel, 1);
            nameScope.Register("mapPanel", mapPanel);
            grid.Children.Add(mapPanel);

            return grid;
        }

        /// <summary>
        /// The toggle is returned inside a Border, so callers set Margin and IsVisible on the
        /// Border rather than on the button. withBorderThickness gives the toggle its own 1 px
        /// border.
        /// </summary>
        private Border CreateMapModeButton(string commandPath, string operation, string toolTipKey, string imageKey,
            IValueConverter mapCursorIsCheckedConverter, bool withBorderThickness)
        {
            var toggle = new ToggleButton
            {
                Margin = new Thickness(0),
                Height = 25,
                Width = 25,
                Padding = new Thickness(3),
                Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
                Content = CreateImage(imageKey)
            };
            if (withBorderThickness)
                toggle.BorderThickness = new Thickness(1);
            // ToggleButton derives from Button, so Button.CommandProperty applies to it.
            toggle.Bind(Button.CommandProperty, new Binding(commandPath));
            // IsChecked is computed from CurrMapOperation through the converter, with the
            // operation name as parameter.
            toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("CurrMapOperation")
            {
                Mode = BindingMode.OneWay,
                Converter = mapCursorIsCheckedConverter,
                ConverterParameter = operation
            });
            toggle.Bind(ToolTip.TipProperty, Localized(toolTipKey));

            return new Border
            {
                BorderThickness = new Thickness(1),
                Child = toggle
            };
        }
        #endregion

        #region загрузка окна

        /// <summary>
        /// Обнуление компонентов от привязки к другомуго окну, на момент конструирования окна
        /// </summary>
        private void NullControl()
        {
            // Acts only when the DataContext is a LayerItemsVM and an Owner is set.
            if (DataContext != null
               && DataContext is LayerItemsVM vm)
            {
                //обнуление привязки к главному окну навигатора
                if (Owner != null)
                    Owner.Closed -= async (s, e) => await OwnerWindowClosed();
            }
        }
        #endregion

        #region обработчики - закрытие и освобождение
        /// <summary>
        ///Событие закрытия головного окна mapNavigator
        /// </summary>
        public async Task OwnerWindowClosed()
        {
            // Clears map selections first, while the DataContext is still attached, and then
            // closes the window with a null result.
            BeforeOwnerWindowClosed(this, EventArgs.Empty);
            Close(null);
        }

        /// <summary>
        ///Событие закрытия головного окна mapNavigator
        /// </summary>
        public void BeforeOwnerWindowClosed(object? sender, EventArgs e)
        {
            // Returns early for a null DataContext or one that is not a LayerItemsVM, since
            // ObjectsOnMap is read from that view model.
            if (DataContext == null) return;
            if (DataContext is not LayerItemsVM vm_owner) return;

            // GetLogicalDescendants is enumerated lazily. Copying the matches to a list first
            // means the removal calls below run only after the tree walk has finished.
            List<Controls.FoundLayerObjectsMap.Views.FoundObjectV> foundObjectViews = new List<FoundObjectV>();

            foreach (var item in this.GetLogicalDescendants())
            {
                if (item is FoundObjectV foundObjectView)
                {
                    foundObjectViews.Add(foundObjectView);
                }
            }

            foreach (var item in foundObjectViews)
            {
                // Views whose DataContext is not a SearchObjectInMap are skipped. Each match
                // removes the owner's ObjectsOnMap from its selection on the map.
                if (item.DataContext is SearchObjectInMap vm)
                {
                    vm.RemoveSelectedInMapUI(vm_owner.ObjectsOnMap);
                }
            }

        }

        /// <summary>
        /// The order matters. NullControl runs while the DataContext is still set, because it
        /// checks the DataContext. DataContextChanged is detached before the DataContext is set to
        /// null, so its handler does not run for that change. The view model is disposed only when
        /// it implements IDisposable.
        /// </summary>
        public void Dispose()
        {
            NullControl();
            this.Opened -= LayerItemsV_Opened;
            dataGrid.SelectionChanged -= DataGrid_SelectionChanged;
            this.DataContextChanged -= LayerItemsV_DataContextChanged;
            GC.SuppressFinalize(this);
            (DataContext as IDisposable)?.Dispose();
            DataContext = null;
        }
        #endregion
    }
}
