/*
 * Builds the preview window for an import entirely in code. InitializeComponent lays out a
 * nine-row root grid and fills it from helper factories: file and layer info, layer creation,
 * range selection, the data grid, a row counter, the geometry source groups, a status line with
 * buttons, and a progress overlay. Every binding except the localized ones resolves against the
 * window's DataContext by property path. Localized text comes from the "LocalizationService"
 * resource and the info icon from "info_icon"; both are looked up while the controls are built, so
 * they must be reachable then.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using DesktopCoreLib.Services.Abstract;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace IxleZo.LayersDataEdit.Views
{
    public partial class PreviewTableV : Window, IExportFieldsService
    {
        /// <summary>
        /// Border colour shared by the range group and the four geometry format groups, so they all
        /// look the same.
        /// </summary>
        private const uint GroupBorderColor = 0xFFDEDEDE;
        /// <summary>
        /// ARGB value with a zero alpha byte, so it paints nothing visible. It still gives an
        /// element a non-null brush, where a missing brush would leave the area empty.
        /// </summary>
        private const uint TransparentWhite = 0x00FFFFFF;

        /// <summary>
        /// Builds the whole window in code instead of loading AXAML. The name scope is registered
        /// here and completed at the end, so "view" and "importGrid" can be found by name. The Load
        /// and Close buttons pass the window itself as their command parameter.
        /// </summary>
        private DataGrid importGrid;

        /// <summary>
        /// Rows 0 to 8 of the root grid receive children in order, but the status text and the
        /// button panel share row 8. The progress bar spans all nine rows and is added last, so it
        /// is drawn above everything else. The name scope is attached only after every named
        /// control is registered, so lookups by name work only once this method has returned.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();
            Name = "view";
            nameScope.Register("view", this);

            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://IxleZo/Assets/icon.ico")));
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Height = 650;
            Width = 1200;
            MinHeight = 450;
            MinWidth = 950;

            this.Bind(RepeatFieldsErrorProperty, new Binding("RepeatFieldsError"));
            this.Bind(HasChangeProperty, new Binding("HasChange"));
            this.Bind(MatchedFieldsProperty, new Binding("MatchedFields"));
            this.Bind(TitleProperty, Localized("Preview"));

            AddStyles();

            var root = new Grid
            {
                Margin = new Thickness(5),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,*,Auto,Auto,Auto")
            };
            Content = root;

            root.Children.Add(CreateFileInfo());
            root.Children.Add(CreateLayerCreatePanel());
            root.Children.Add(CreateRangeGroup());

            var resetEmptyFields = new CheckBox { Margin = new Thickness(0, 3, 0, 0) };
            Grid.SetRow(resetEmptyFields, 3);
            resetEmptyFields.Bind(ToggleButton.IsCheckedProperty, new Binding("ResetEmptyFields") { Mode = BindingMode.TwoWay });
            resetEmptyFields.Bind(ContentControl.ContentProperty, Localized("ResetEmptyFields"));
            resetEmptyFields.Bind(IsVisibleProperty, new Binding("!IsInsert"));
            root.Children.Add(resetEmptyFields);

            var matchCaption = new TextBlock { Margin = new Thickness(0, 0, 0, 3) };
            Grid.SetRow(matchCaption, 4);
            matchCaption.Bind(TextBlock.TextProperty, Localized("MatchColumnsLayerObjectsImport"));
            root.Children.Add(matchCaption);

            importGrid = new DataGrid
            {
                AutoGenerateColumns = true,
                IsReadOnly = true,
                Name = "importGrid",
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            Grid.SetRow(importGrid, 5);
            importGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("DataTable.DefaultView"));
            nameScope.Register("importGrid", importGrid);
            importGrid.Styles.Add(new Style(x => x.OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap) }
            });
            root.Children.Add(importGrid);

            root.Children.Add(CreateCounter());
            root.Children.Add(CreateGeometrySource());

            var canCreateText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.Normal,
                Foreground = new ImmutableSolidColorBrush(0xFFEE0000)
            };
            Grid.SetRow(canCreateText, 8);
            canCreateText.Bind(TextBlock.TextProperty, new Binding("CanCreateText") { Mode = BindingMode.OneWay });
            root.Children.Add(canCreateText);

            var buttons = new StackPanel
            {
                Margin = new Thickness(0, 5, 0, 0),
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetRow(buttons, 8);
            buttons.Children.Add(CreateViewButton("ApplyCmd", "Load", new Thickness(0)));
            buttons.Children.Add(CreateViewButton("CancelCmd", "Close", new Thickness(5, 0, 0, 0)));
            root.Children.Add(buttons);

            var progressBar = new IxleZo.Services.ProgressBarService.ProgressBar { Margin = new Thickness(-5) };
            Grid.SetRow(progressBar, 0);
            Grid.SetRowSpan(progressBar, 9);
            progressBar.Bind(DataContextProperty, new Binding("ProgressBarService"));
            root.Children.Add(progressBar);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Window-level styles. They cover DataGrid row selection highlighting and the size of the
        /// RadioButton glyphs used in the geometry format headers.
        /// </summary>
        private void AddStyles()
        {
            // While a row is selected, its template's BackgroundRectangle is filled transparent,
            // hiding the selection colour. A light grey fill appears only when the pointer is also
            // over that selected row.
            Styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":selected"))
            {
                Children =
                {
                    new Style(x => x.Nesting().Template().OfType<Rectangle>().Name("BackgroundRectangle"))
                    {
                        Setters = { new Setter(Shape.FillProperty, new ImmutableSolidColorBrush(TransparentWhite)) }
                    },
                    new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Rectangle>().Name("BackgroundRectangle"))
                    {
                        Setters = { new Setter(Shape.FillProperty, new ImmutableSolidColorBrush(0xFFD3D3D3)) }
                    }
                }
            });
            // Checked buttons get a 7-unit inner glyph and unchecked ones a 6-unit glyph. The
            // outer ellipses are 12 in both states.
            Styles.Add(RadioButtonStateStyle(":checked", 7));
            Styles.Add(RadioButtonStateStyle(":unchecked", 6));
            // Pulls every RadioButton 2 units left and removes its padding, so the button sits
            // tight against the group box header edge.
            Styles.Add(new Style(x => x.OfType<RadioButton>())
            {
                Setters =
                {
                    new Setter(Layoutable.MarginProperty, new Thickness(-2, 0, 0, 0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0))
                }
            });
        }

        /// <summary>
        /// Returns a style for RadioButtons in the given pseudo-class state. It holds three nested
        /// styles that resize the named template ellipses: the outer ones to 12 and the glyph to
        /// glyphSize.
        /// </summary>
        private static Style RadioButtonStateStyle(string pseudoClass, double glyphSize)
        {
            return new Style(x => x.OfType<RadioButton>().Class(pseudoClass))
            {
                Children =
                {
                    EllipseSizeStyle("OuterEllipse", 12),
                    EllipseSizeStyle("CheckOuterEllipse", 12),
                    EllipseSizeStyle("CheckGlyph", glyphSize)
                }
            };
        }

        /// <summary>
        /// Nested style that matches an Ellipse with this name inside the parent selector's
        /// template and sets equal height and width, keeping it circular.
        /// </summary>
        private static Style EllipseSizeStyle(string name, double size)
        {
            return new Style(x => x.Nesting().Template().OfType<Ellipse>().Name(name))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, size),
                    new Setter(Layoutable.WidthProperty, size)
                }
            };
        }

        /// <summary>
        /// Two-by-two grid with the file caption and name in row 0 and the layer caption and name
        /// in row 1. The layer row is hidden whenever CreateLayer is true, because no existing
        /// layer is shown then.
        /// </summary>
        private Grid CreateFileInfo()
        {
            var fileInfo = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            Grid.SetRow(fileInfo, 0);

            var fileCaption = Place(new TextBlock { FontWeight = FontWeight.SemiBold }, 0, 0);
            // The "{0}:" format appends a colon to the translated text, turning the value for
            // "MenuFile" into that value followed by ":".
            fileCaption.Bind(TextBlock.TextProperty, Localized("MenuFile", "{0}:"));
            fileInfo.Children.Add(fileCaption);

            var fileName = Place(new TextBlock { Margin = new Thickness(15, 0, 0, 0) }, 0, 1);
            fileName.Bind(TextBlock.TextProperty, new Binding("FileName") { Mode = BindingMode.OneWay });
            fileInfo.Children.Add(fileName);

            var layerCaption = Place(new TextBlock { FontWeight = FontWeight.SemiBold }, 1, 0);
            layerCaption.Bind(IsVisibleProperty, new Binding("!CreateLayer"));
            layerCaption.Bind(TextBlock.TextProperty, Localized("Layer", "{0}:"));
            fileInfo.Children.Add(layerCaption);

            var layerName = Place(new TextBlock { Margin = new Thickness(15, 0, 0, 0) }, 1, 1);
            layerName.Bind(TextBlock.TextProperty, new Binding("LayerName") { Mode = BindingMode.OneWay });
            layerName.Bind(IsVisibleProperty, new Binding("!CreateLayer"));
            fileInfo.Children.Add(layerName);

            return fileInfo;
        }

        /// <summary>
        /// Hosts a LayerCreateV whose DataContext is LayerCreateM. The panel is visible only while
        /// CreateLayer is true, the opposite of the layer row in CreateFileInfo.
        /// </summary>
        private Grid CreateLayerCreatePanel()
        {
            var layerCreatePanel = new Grid { Margin = new Thickness(0, 5, 0, 0) };
            Grid.SetRow(layerCreatePanel, 1);
            layerCreatePanel.Bind(IsVisibleProperty, new Binding("CreateLayer"));

            var layerCreate = new LayerCreateV();
            layerCreate.Bind(DataContextProperty, new Binding("LayerCreateM"));
            layerCreatePanel.Children.Add(layerCreate);

            return layerCreatePanel;
        }

        /// <summary>
        /// Group box for choosing the source area. Row 0 holds the captions and row 1 the inputs:
        /// worksheet combo in column 0, header row and end row boxes in columns 1 and 2, and the
        /// Recalculate button in column 3. The error text fills column 4 across both rows.
        /// </summary>
        private HeaderedContentControl CreateRangeGroup()
        {
            var rangeGroup = new HeaderedContentControl
            {
                Margin = new Thickness(0, 5, 0, 0),
                BorderBrush = new ImmutableSolidColorBrush(GroupBorderColor)
            };
            Grid.SetRow(rangeGroup, 2);
            rangeGroup.Classes.Add("GroupBox");

            var rangeHeader = new TextBlock { FontWeight = FontWeight.SemiBold };
            rangeHeader.Bind(TextBlock.TextProperty, Localized("SpecifyRange"));
            rangeGroup.Header = rangeHeader;

            var rangeBody = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,*")
            };

            var worksheetCaption = Place(new TextBlock { Margin = new Thickness(5, 0, 0, 0) }, 0, 0);
            worksheetCaption.Bind(TextBlock.TextProperty, Localized("Worksheet"));
            rangeBody.Children.Add(worksheetCaption);

            // Worksheet list and the chosen worksheet both come from DataAreaSelectionVM.
            // SelectedValue is two-way, so picking a sheet writes SelectWorkSheet.
            var worksheets = Place(new ComboBox { Margin = new Thickness(5, 0, 0, 0), MinWidth = 200 }, 1, 0);
            worksheets.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataAreaSelectionVM.Worksheets"));
            worksheets.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("DataAreaSelectionVM.SelectWorkSheet") { Mode = BindingMode.TwoWay });
            rangeBody.Children.Add(worksheets);

            var rangeCaption = Place(new TextBlock { Margin = new Thickness(5, 0, 0, 0) }, 0, 1);
            // The "Range" caption spans columns 1 and 2, so it sits over both the header row and
            // the end row boxes.
            Grid.SetColumnSpan(rangeCaption, 2);
            rangeCaption.Bind(TextBlock.TextProperty, Localized("Range"));
            rangeBody.Children.Add(rangeCaption);

            var headerRow = Place(new TextBox { Margin = new Thickness(5, 0, 0, 0), MinWidth = 100 }, 1, 1);
            headerRow.Bind(TextBox.TextProperty, new Binding("DataAreaSelectionVM.HeaderRow") { Mode = BindingMode.TwoWay });
            rangeBody.Children.Add(headerRow);

            var endRow = Place(new TextBox { Margin = new Thickness(5, 0, 0, 0), MinWidth = 100 }, 1, 2);
            endRow.Bind(TextBox.TextProperty, new Binding("DataAreaSelectionVM.EndRow") { Mode = BindingMode.TwoWay });
            rangeBody.Children.Add(endRow);

            // Runs FillDataCmd with no parameter, presumably to reload the grid data after the
            // worksheet or row range changes.
            var recalculate = Place(new Button { Margin = new Thickness(5, 0, 0, 0) }, 1, 3);
            recalculate.Bind(Button.CommandProperty, new Binding("FillDataCmd"));
            recalculate.Bind(ContentControl.ContentProperty, Localized("Recalculate"));
            rangeBody.Children.Add(recalculate);

            var errors = Place(new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFF0000),
                Opacity = 0.6,
                Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                TextWrapping = TextWrapping.Wrap
            }, 0, 4);
            Grid.SetRowSpan(errors, 2);
            errors.Bind(TextBlock.TextProperty, new Binding("Errors") { Mode = BindingMode.OneWay });
            // The double negation turns Errors into a boolean for IsVisible, so the block can be
            // hidden when there is no error text.
            errors.Bind(IsVisibleProperty, new Binding("!!Errors"));
            rangeBody.Children.Add(errors);

            rangeGroup.Content = rangeBody;
            return rangeGroup;
        }

        /// <summary>
        /// Horizontal line reading: localized "Loaded", then the DataTable row count, then
        /// localized "out of", then RowCount.
        /// </summary>
        private StackPanel CreateCounter()
        {
            var counter = new StackPanel
            {
                Margin = new Thickness(0, 5, 0, 0),
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Grid.SetRow(counter, 6);

            var loaded = new TextBlock();
            loaded.Bind(TextBlock.TextProperty, Localized("Loaded"));
            counter.Children.Add(loaded);

            var loadedCount = new TextBlock { Margin = new Thickness(2, 0, 0, 0) };
            loadedCount.Bind(TextBlock.TextProperty, new Binding("DataTable.Rows.Count") { Mode = BindingMode.OneWay });
            counter.Children.Add(loadedCount);

            var outOf = new TextBlock { Margin = new Thickness(2, 0, 0, 0) };
            outOf.Bind(TextBlock.TextProperty, Localized("CounterOutOf"));
            counter.Children.Add(outOf);

            var rowCount = new TextBlock { Margin = new Thickness(2, 0, 0, 0) };
            rowCount.Bind(TextBlock.TextProperty, new Binding("RowCount") { Mode = BindingMode.OneWay });
            counter.Children.Add(rowCount);

            return counter;
        }

        /// <summary>
        /// Four side-by-side group boxes in columns 0 to 3: address, GeoJSON, combined lat/lon and
        /// separate lat/lon. The whole row shows only when IsLayer is true, and the last box also
        /// needs GeomVisible. Each box pairs a header radio button with a body, and both are bound
        /// to the same format flag.
        /// </summary>
        private Grid CreateGeometrySource()
        {
            var geometrySource = new Grid
            {
                Margin = new Thickness(0, 5, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto")
            };
            Grid.SetRow(geometrySource, 7);
            geometrySource.Bind(IsVisibleProperty, new Binding("IsLayer"));

            var addressGroup = CreateGroupBox(0, new Thickness(0));
            addressGroup.Header = CreateFormatHeader(new RadioButton(), "AddressGeocodingFormat", "GetcoordinatesAddress", "CompineLatLonDescription");
            var addressBody = CreateFormatBody("AddressGeocodingFormat", true, "Auto");
            addressBody.Children.Add(Place(CreateCaption("Field"), 0, 0));
            addressBody.Children.Add(Place(CreateFieldSelector("SelectedAddressField", "Fields", 170), 0, 1));
            addressGroup.Content = addressBody;
            geometrySource.Children.Add(addressGroup);

            var geoJsonGroup = CreateGroupBox(1, new Thickness(5, 0, 0, 0));
            geoJsonGroup.Header = CreateFormatHeader(new RadioButton(), "GeoJsonFormat", "SelectGeoJsonFormat", "GeoJsonDesription");
            var geoJsonBody = CreateFormatBody("GeoJsonFormat", true, "Auto");
            geoJsonBody.Children.Add(Place(CreateCaption("Geometry"), 0, 0));
            var geomField = Place(CreateFieldSelector("SelectedGeomField", "GeomFields", 170), 0, 1);
            geomField.VerticalAlignment = VerticalAlignment.Top;
            geoJsonBody.Children.Add(geomField);
            geoJsonGroup.Content = geoJsonBody;
            geometrySource.Children.Add(geoJsonGroup);

            var combinedGroup = CreateGroupBox(2, new Thickness(5, 0, 0, 0));
            combinedGroup.Header = CreateFormatHeader(new RadioButton(), "CombinedLatLonFormat", "SelectCombinedLatLon", "CompineLatLonDescription");
            // The combined and separate lat/lon bodies get no transparent background, unlike the
            // address and GeoJSON bodies.
            var combinedBody = CreateFormatBody("CombinedLatLonFormat", false, "Auto");
            combinedBody.Children.Add(Place(CreateCaption("Geometry"), 0, 0));
            var latLonField = Place(CreateFieldSelector("SelectedLatLonField", "Fields", 200), 0, 1);
            latLonField.VerticalAlignment = VerticalAlignment.Top;
            combinedBody.Children.Add(latLonField);
            combinedGroup.Content = combinedBody;
            geometrySource.Children.Add(combinedGroup);

            var latLonGroup = CreateGroupBox(3, new Thickness(5, 0, 0, 0));
            latLonGroup.Bind(IsVisibleProperty, new Binding("GeomVisible"));
            latLonGroup.Header = CreateFormatHeader(new RadioButton { Height = 29 }, "LatLonFormat", "SelectLatLonFormat", "LatLonDescription");
            // "*,*" gives two rows, latitude over longitude. The other format bodies use a single
            // "Auto" row.
            var latLonBody = CreateFormatBody("LatLonFormat", false, "*,*");
            latLonBody.Children.Add(Place(CreateCaption("Latitude"), 0, 0));
            latLonBody.Children.Add(Place(CreateFieldSelector("SelectedLatitudeField", "LatLonFields", 150), 0, 1));
            latLonBody.Children.Add(Place(CreateCaption("Longitude"), 1, 0));
            var longitudeField = Place(CreateFieldSelector("SelectedLongitudeField", "LatLonFields", 150), 1, 1);
            // Replaces the margin set in CreateFieldSelector, keeping the 5-unit left indent and
            // adding 5 on top to separate it from the latitude row.
            longitudeField.Margin = new Thickness(5, 5, 0, 0);
            latLonBody.Children.Add(longitudeField);
            latLonGroup.Content = latLonBody;
            geometrySource.Children.Add(latLonGroup);

            return geometrySource;
        }

        /// <summary>
        /// Creates a bordered HeaderedContentControl with the "GroupBox" class and places it in the
        /// given column. The caller supplies the header and content.
        /// </summary>
        private static HeaderedContentControl CreateGroupBox(int column, Thickness margin)
        {
            var group = new HeaderedContentControl
            {
                Margin = margin,
                BorderBrush = new ImmutableSolidColorBrush(GroupBorderColor)
            };
            group.Classes.Add("GroupBox");
            Grid.SetColumn(group, column);
            return group;
        }

        private StackPanel CreateFormatHeader(RadioButton radioButton, string formatPath, string titleKey, string descriptionKey)
        {
            // Two-way binding, so checking the button sets the format flag in the view model. The
            // body from CreateFormatBody binds IsEnabled to the same path, so the fields react at
            // once.
            radioButton.Bind(ToggleButton.IsCheckedProperty, new Binding(formatPath) { Mode = BindingMode.TwoWay });
            radioButton.Bind(ContentControl.ContentProperty, Localized(titleKey));

            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(radioButton);
            header.Children.Add(CreateInfoIcon(descriptionKey));
            return header;
        }

        /// <summary>
        /// Info icon that shows the localized description for descriptionKey as a tooltip. If
        /// "info_icon" does not resolve to an IImage, the cast leaves Source null.
        /// </summary>
        private Image CreateInfoIcon(string descriptionKey)
        {
            var image = new Image
            {
                Source = this.FindResource("info_icon") as IImage,
                Width = 16,
                Height = 16,
                Margin = new Thickness(3, 0, 0, 0)
            };
            image.Bind(ToolTip.TipProperty, Localized(descriptionKey));
            return image;
        }

        /// <summary>
        /// Body grid for one format: captions in column 0 and selectors in column 1, with the row
        /// layout given by rows. It is enabled only while the bool at formatPath is true.
        /// </summary>
        private static Grid CreateFormatBody(string formatPath, bool transparentBackground, string rows)
        {
            var body = new Grid
            {
                Margin = new Thickness(0, 5, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                RowDefinitions = new RowDefinitions(rows)
            };
            // Only the address and GeoJSON bodies pass true here.
            if (transparentBackground)
            {
                body.Background = new ImmutableSolidColorBrush(TransparentWhite);
            }
            body.Bind(IsEnabledProperty, new Binding(formatPath));
            return body;
        }

        /// <summary>
        /// Caption text for a selector row, with ":" appended by the format string.
        /// </summary>
        private TextBlock CreateCaption(string key)
        {
            var caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            caption.Bind(TextBlock.TextProperty, Localized(key, "{0}:"));
            return caption;
        }

        /// <summary>
        /// Clearable field selector. Its items come one-way from itemsPath, and its selected value
        /// is bound two-way to selectedPath.
        /// </summary>
        private IxleZo.Controls.Combobox.Combobox CreateFieldSelector(string selectedPath, string itemsPath, double minWidth)
        {
            var combobox = new IxleZo.Controls.Combobox.Combobox
            {
                Margin = new Thickness(5, 0, 0, 0),
                MinWidth = minWidth,
                IsClearButtonEnabled = true
            };
            combobox.SelectionChanged += SelectionChanged;
            // The tooltip is bound to the same path as the selection, so hovering shows the
            // selected field's value.
            combobox.Bind(ToolTip.TipProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
            combobox.Bind(SelectingItemsControl.SelectedValueProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
            combobox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath) { Mode = BindingMode.OneWay });
            return combobox;
        }

        /// <summary>
        /// Bottom-right command button. The command comes from the DataContext and the caption from
        /// a localization key.
        /// </summary>
        private Button CreateViewButton(string commandPath, string captionKey, Thickness margin)
        {
            var button = new Button { Margin = margin };
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            // A binding with only Source set and no Path resolves to the source object itself,
            // here this window.
            button.Bind(Button.CommandParameterProperty, new Binding { Source = this });
            button.Bind(ContentControl.ContentProperty, Localized(captionKey));
            return button;
        }

        /// <summary>
        /// Builds a one-way binding to the LocalizationService resource through its indexer, so the
        /// text follows that service's indexer notifications. Example: Localized("Layer", "{0}:")
        /// makes the path "[Layer]" and shows the translation followed by a colon. With format
        /// null, the raw translated value is shown.
        /// </summary>
        private Binding Localized(string key, string? format = null)
        {
            return new Binding
            {
                Source = this.FindResource("LocalizationService"),
                Mode = BindingMode.OneWay,
                Path = "[" + key + "]",
                StringFormat = format
            };
        }

        /// <summary>
        /// Sets Grid row and column and returns the same control, typed as passed in. This allows
        /// calls like Place(CreateFieldSelector(...), 0, 1) to keep the Combobox type for later
        /// property changes.
        /// </summary>
        private static T Place<T>(T control, int row, int column) where T : Control
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            return control;
        }

        /// <summary>
        /// Closes the window directly, without going through CancelCmd.
        /// </summary>
        private void CloseClick()
        {
            Close();
        }

        /// <summary>
        /// Shows a standard OK/Cancel box and returns the button the user pressed.
        /// GetMessageBoxStandard takes the title first, so the arguments are passed in the reverse
        /// order of this method's parameters.
        /// </summary>
        private async Task<ButtonResult> ShowMessageBoxAsync(string message, string title)
        {
            var msgBoxWindow = MessageBoxManager.GetMessageBoxStandard(title, message, ButtonEnum.OkCancel);
            return await msgBoxWindow.ShowAsync();
        }
    }
}
