/*
 * Builds the Excel import preview window in code and wires each control to the view model through
 * bindings, so the window keeps little state of its own. The layout is an eight-row root grid:
 * file and organisation header, worksheet range picker, an option checkbox, the preview data grid,
 * a row counter, coordinate format groups, and an error line that shares its row with the buttons.
 * The four column comboboxes in the coordinate groups all feed one handler, which redraws asterisk
 * marks on the captions of the chosen columns. The Load and Close buttons pass the window itself
 * to their commands.
 */
using System;
using System.Data;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using CerebellumRestLib;
using IxleZo.Controls.Combobox;
using IxleZo.Services.ImportExcelService.ExcelImportPreviewTable.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace IxleZo.Services.ImportExcelService.ExcelImportPreviewTable.Views;
public partial class ExcelImportPreviewTableV : Window, IExportTaskFieldsService
{
    /// <summary>
    /// Calling InitializeComponent first means the controls and bindings exist before
    /// InitializeColumnMatching hooks the grid and before a DataContext is assigned.
    /// </summary>
    public ExcelImportPreviewTableV()
    {
        InitializeComponent();
        InitializeColumnMatching();
        DataContextChanged += UpdateSelectedColumn;
    }

    /// <summary>
    /// Chaining to the parameterless constructor builds the layout before the DataContext is set,
    /// so the bindings resolve against the view model as soon as it is assigned.
    /// </summary>
    public ExcelImportPreviewTableV(object datacontext) : this()
    {
        DataContext = datacontext;
    }

    private void UpdateSelectedColumn(object? sender, EventArgs e)
    {
        if (DataContext is not ExcelImportPreviewTableVM vm)
            return;
    }

    /// <summary>
    /// Shared handler for every coordinate column combobox. Each pass strips every mark and then
    /// re-marks from the current choices, so the captions always reflect only the latest selection.
    /// Example: latitude "Lat" and longitude "Lon" become "*Lat" and "*Lon". Choosing "Y" for
    /// latitude then leaves "Lat" unmarked and shows "*Y" and "*Lon". The address format marks
    /// nothing, because only the combined and latitude/longitude branches call ApplyColumn.
    /// </summary>
    private void SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not ExcelImportPreviewTableVM vm)
            return;

        // Earlier marks are cleared since they came from the previous column choice. The mark goes on the
        // caption (the header text), so the column's name still matches the loaded rows.
        var coordinates = vm.ExportCoordinates;
        foreach (DataColumn column in vm.DataTable.Columns)
        {
            // TrimStart removes every leading asterisk, so a caption whose own text starts with
            // '*' loses it as well.
            column.Caption = column.Caption.TrimStart('*');

            // With the combined format, only the one column chosen for it is marked.
            if (coordinates.CombinedLatLonFormat)
            {
                // A null combined-field selection compares null with the column name and never
                // matches, so nothing is marked until a field is chosen.
                if (coordinates.SelectedLatLonField?.ColumnName != column.ColumnName)
                    continue;

                ApplyColumn(column);
                continue;
            }

            // Otherwise up to two columns are marked, the latitude field and the longitude field.
            if (!coordinates.LatLonFormat
                    || (coordinates.SelectedLatitudeField?.ColumnName != column.ColumnName
                        && coordinates.SelectedLongitudeField?.ColumnName != column.ColumnName))
                continue;

            // Each column is visited once, so a column picked for both latitude and longitude
            // still gets a single asterisk.
            ApplyColumn(column);
        }
    }

    private void ApplyColumn(DataColumn column)
    {
        // The asterisk is added in front of the caption. The next SelectionChanged pass resets it.
        column.Caption = $"*{column.Caption}";
    }

    /// <summary>
    /// Does nothing when the window is already shown.
    /// </summary>
    public void ForceWindowVisible()
    {
        if (!this.IsVisible)
            this.Show();
    }

    /// <summary>
    /// Closes with false as the dialog result, which a caller awaiting ShowDialog receives.
    /// </summary>
    private void ExcelImportPreviewTableVM_RequestClose(object? sender, EventArgs e)
    {
        Close(false);
    }

    /// <summary>
    /// Builds the whole visual tree in code. A local name scope registers "view" and "importGrid".
    /// It is attached to the window and completed only at the end, so ViewBinding can look up
    /// "view" while the buttons are being built. The styles make a selected grid row's background
    /// transparent and turn a hovered selected row light gray. They also resize the radio button
    /// ellipses. The error text and the button panel share row 7, left and right. The progress bar
    /// is added last and spans all eight rows, so it draws over everything else.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        var localization = this.FindResource("LocalizationService");
        var infoIcon = this.FindResource("info_icon") as IImage;

        Name = "view";
        nameScope.Register("view", this);
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://IxleZo/Assets/icon.ico")));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Height = 650;
        Width = 1200;
        MinHeight = 450;
        MinWidth = 950;
        this.Bind(RepeatFieldsErrorProperty, new Binding(nameof(RepeatFieldsError)));
        this.Bind(RequiredFieldsErrorProperty, new Binding(nameof(RequiredFieldsError)));
        this.Bind(HasChangeProperty, new Binding(nameof(HasChange)));
        this.Bind(TitleProperty, LocalizedBinding(localization, "Preview"));

        Styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":selected"))
        {
            Children =
            {
                new Style(x => x.Nesting().Template().OfType<Rectangle>().Name("BackgroundRectangle"))
                {
                    Setters = { new Setter(Shape.FillProperty, new ImmutableSolidColorBrush(0x00FFFFFF)) }
                },
                new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Rectangle>().Name("BackgroundRectangle"))
                {
                    Setters = { new Setter(Shape.FillProperty, new ImmutableSolidColorBrush(0xFFD3D3D3)) }
                }
            }
        });
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class(":checked"))
        {
            Children =
            {
                EllipseSizeStyle("OuterEllipse", 12),
                EllipseSizeStyle("CheckOuterEllipse", 12),
                EllipseSizeStyle("CheckGlyph", 7)
            }
        });
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class(":unchecked"))
        {
            Children =
            {
                EllipseSizeStyle("OuterEllipse", 12),
                EllipseSizeStyle("CheckOuterEllipse", 12),
                EllipseSizeStyle("CheckGlyph", 6)
            }
        });
        Styles.Add(new Style(x => x.OfType<RadioButton>())
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(-2, 0, 0, 0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0))
            }
        });

        var root = new Grid
        {
            Margin = new Thickness(3),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto,Auto,Auto")
        };
        Content = root;

        root.Children.Add(CreateFileHeader(localization));
        root.Children.Add(CreateRangeGroup(localization));

        var resetEmptyFields = new CheckBox { Margin = new Thickness(0, 3, 0, 0) };
        Grid.SetRow(resetEmptyFields, 2);
        resetEmptyFields.Bind(ToggleButton.IsCheckedProperty, new Binding("ResetEmptyFields") { Mode = BindingMode.TwoWay });
        resetEmptyFields.Bind(ContentControl.ContentProperty, LocalizedBinding(localization, "DeleteEmptyCustomFieldsValues"));
        resetEmptyFields.Bind(IsVisibleProperty, new Binding("!IsInsert"));
        root.Children.Add(resetEmptyFields);

        var matchColumns = new TextBlock { Margin = new Thickness(0, 0, 0, 3) };
        Grid.SetRow(matchColumns, 3);
        matchColumns.Bind(TextBlock.TextProperty, LocalizedBinding(localization, "MatchColumnsLayerObjectsImport"));
        root.Children.Add(matchColumns);

        importGrid = new DataGrid
        {
            AutoGenerateColumns = true,
            IsReadOnly = true,
            Name = "importGrid",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetRow(importGrid, 4);
        importGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("DataTable.DefaultView"));
        nameScope.Register("importGrid", importGrid);
        importGrid.Styles.Add(new Style(x => x.OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.TextWrappingProperty, TextWrapping.WrapWithOverflow) }
        });
        root.Children.Add(importGrid);

        root.Children.Add(CreateRowCounter(localization));
        root.Children.Add(CreateCoordinatesPanel(localization, infoIcon));

        var applyError = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Normal,
            Foreground = new ImmutableSolidColorBrush(0xFFEE0000)
        };
        Grid.SetRow(applyError, 7);
        applyError.Bind(TextBlock.TextProperty, new Binding("CanApplyErrorText") { Mode = BindingMode.OneWay });
        root.Children.Add(applyError);

        var buttons = new StackPanel
        {
            Margin = new Thickness(0, 5, 0, 0),
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetRow(buttons, 7);

        var loadButton = new Button();
        loadButton.Bind(Button.CommandProperty, new Binding("ApplyCmd"));
        loadButton.Bind(Button.CommandParameterProperty, ViewBinding(nameScope));
        loadButton.Bind(ContentControl.ContentProperty, LocalizedBinding(localization, "Load"));
        buttons.Children.Add(loadButton);

        var closeButton = new Button { Margin = new Thickness(5, 0, 0, 0) };
        closeButton.Bind(Button.CommandProperty, new Binding("CancelCmd"));
        closeButton.Bind(Button.CommandParameterProperty, ViewBinding(nameScope));
        closeButton.Bind(ContentControl.ContentProperty, LocalizedBinding(localization, "Close"));
        buttons.Children.Add(closeButton);
        root.Children.Add(buttons);

        var progressBar = new IxleZo.Services.ProgressBarService.ProgressBar { Margin = new Thickness(-5) };
        Grid.SetRow(progressBar, 0);
        Grid.SetRowSpan(progressBar, 8);
        progressBar.Bind(DataContextProperty, new Binding("ProgressBarService"));
        root.Children.Add(progressBar);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Binds to the localization source's indexer with the key as the index. For example, key
    /// "MenuFile" with format "{0}:" shows the translated text followed by a colon. A null format
    /// shows the text unchanged.
    /// </summary>
    private static Binding LocalizedBinding(object? localization, string key, string? stringFormat = null) =>
        new Binding($"[{key}]")
        {
            Source = localization,
            Mode = BindingMode.OneWay,
            StringFormat = stringFormat
        };

    /// <summary>
    /// The buttons pass the window itself (the scope's "view") as the command parameter.
    /// </summary>
    private static Binding ViewBinding(INameScope nameScope) =>
        new Binding
        {
            Source = nameScope.Find("view")
        };

    /// <summary>
    /// Used as a nested child of the RadioButton :checked and :unchecked styles, so it applies only
    /// inside those states. Height and width get the same value so the ellipse stays round. The
    /// glyph is 7 when checked and 6 when unchecked.
    /// </summary>
    private static Style EllipseSizeStyle(string name, double size) =>
        new Style(x => x.Nesting().Template().OfType<Ellipse>().Name(name))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, size),
                new Setter(Layoutable.WidthProperty, size)
            }
        };

    /// <summary>
    /// A 2×2 grid with captions in column 0 and values in column 1. Row 0 shows the file name. Row
    /// 1 holds the organisation picker, and both of its parts are shown only while
    /// VisibleSelectedCreateOrg is true.
    /// </summary>
    private static Grid CreateFileHeader(object? localization)
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        Grid.SetRow(header, 0);

        var fileCaption = new TextBlock { FontWeight = FontWeight.SemiBold };
        Grid.SetRow(fileCaption, 0);
        Grid.SetColumn(fileCaption, 0);
        fileCaption.Bind(TextBlock.TextProperty, LocalizedBinding(localization, "MenuFile", "{0}:"));
        header.Children.Add(fileCaption);

        var fileName = new TextBlock { Margin = new Thickness(15, 0, 0, 0) };
        Grid.SetRow(fileName, 0);
        Grid.SetColumn(fileName, 1);
        fileName.Bind(TextBlock.TextProperty, new Binding("FileName") { Mode = BindingMode.OneWay });
        header.Children.Add(fileName);

        var organisationCaption = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 3, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(organisationCaption, 1);
        Grid.SetColumn(organisationCaption, 0);
        organisationCaption.Bind(IsVisibleProperty, new Binding("VisibleSelectedCreateOrg"));
        organisationCaption.Bind(TextBlock.TextProperty, LocalizedBinding(localization, "OrganisationCreator", "{0}:"));
        header.Children.Add(organisationCaption);

        var organisations = new Combobox { Margin = new Thickness(15, 3, 0, 0) };
        Grid.SetRow(organisations, 1);
        Grid.SetColumn(organisations, 1);
        organisations.Bind(IsVisibleProperty, new Binding("VisibleSelectedCreateOrg"));
        // TwoWay writes the user's organisation choice back to the view model.
        organisations.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOrganisation") { Mode = BindingMode.TwoWay });
        organisations.Bind(ItemsControl.ItemsSourceProperty, new Binding("Organisations"));
        organisations.MinWidth = 200;
        header.Children.Add(organisations);

        return header;
    }

    /// <summary>
    /// Worksheet, header row and end row are bound TwoWay, so edits reach the view model directly.
    /// The Recalculate button then runs FillDataCmd to reload the preview from that range.
    /// </summary>
    private static HeaderedContentControl CreateRangeGroup(object? localization)
    {
        var group = new HeaderedContentControl
        {
            Margin = new Thickness(0, 5, 0, 0),
            BorderBrush = new ImmutableSolidColorBrush(0xFFDEDEDE)
        };
        Grid.SetRow(group, 1);
        group.Classes.Add("GroupBox");
        group.Bind(HeaderedContentControl.HeaderProperty, LocalizedBinding(localization, "SpecifyRange"));

        var range = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,*")
        };
        group.Content = range;

        var worksheetCaption = new TextBlock { Margin = new Thickness(0) };
        Grid.SetRow(worksheetCaption, 0);
        Grid.SetColumn(worksheetCaption, 0);
        worksheetCaption.Bind(TextBlock.TextProperty, LocalizedBinding(localization, "Worksheet"));
        range.Children.Add(worksheetCaption);

        var worksheets = new ComboBox
        {
            Margin = new Thickness(0),
            MinWidth = 200
        };
        Grid.SetRow(worksheets, 1);
        Grid.SetColumn(worksheets, 0);
        worksheets.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataAreaSelectionVM.Worksheets"));
        worksheets.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("DataAreaSelectionVM.SelectWorkSheet") { Mode = BindingMode.TwoWay });
        range.Children.Add(worksheets);

        var rangeCaption = new TextBlock { Margin = new Thickness(5, 0, 0, 0) };
        Grid.SetRow(rangeCaption, 0);
        Grid.SetColumn(rangeCaption, 1);
        // The caption spans columns 1 and 2 so a single "Range" label sits over both the header
        // row box and the end row box.
        Grid.SetColumnSpan(rangeCaption, 2);
        rangeCaption.Bind(TextBlock.TextProperty, LocalizedBinding(localization, "Range"));
        range.Children.Add(rangeCaption);

        var headerRow = new TextBox
        {
            Margin = new Thickness(5, 0, 0, 0),
            MinWidth = 100
        };
        Grid.SetRow(headerRow, 1);
        Grid.SetColumn(headerRow, 1);
        headerRow.Bind(TextBox.TextProperty, new Binding("DataAreaSelectionVM.HeaderRow") { Mode = BindingMode.TwoWay });
        range.Children.Add(headerRow);

        var endRow = new TextBox
        {
            Margin = new Thickness(5, 0, 0, 0),
            MinWidth = 100
        };
        Grid.SetRow(endRow, 1);
        Grid.SetColumn(endRow, 2);
        endRow.Bind(TextBox.TextProperty, new Binding("DataAreaSelectionVM.EndRow") { Mode = BindingMode.TwoWay });
        range.Children.Add(endRow);

        var recalculate = new Button { Margin = new Thickness(5, 0, 0, 0) };
        Grid.SetRow(recalculate, 1);
        Grid.SetColumn(recalculate, 3);
        recalculate.Bind(Button.CommandProperty, new Binding("FillDataCmd"));
        recalculate.Bind(ContentControl.ContentProperty, LocalizedBinding(localization, "Recalculate"));
        range.Children.Add(recalculate);

        // The error text sits in the star-width column 4 and spans both rows. With bottom
        // alignment and wrapping, long messages stay beside the inputs instead of widening the
        // grid.
        var errors = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFFF0000),
            Opacity = 0.6,
            Margin = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Bottom,
            TextWrapping = TextWrapping.WrapWithOverflow
        };
        Grid.SetRow(errors, 0);
        Grid.SetRowSpan(errors, 2);
        Grid.SetColumn(errors, 4);
        errors.Bind(TextBlock.TextProperty, new Binding("Errors") { Mode = BindingMode.OneWay });
        // The double negation turns Errors into a boolean for IsVisible.
        errors.Bind(IsVisibleProperty, new Binding("!!Errors"));
        range.Children.Add(errors);

        return group;
    }

    /// <summary>
    /// Shows the loaded row count next to RowCount from the view model, with a localized word
    /// between them. It sits in root row 5, directly under the data grid.
    /// </summary>
    private static StackPanel CreateRowCounter(object? localization)
    {
        var counter = new StackPanel
        {
            Margin = new Thickness(0, 5, 0, 0),
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetRow(counter, 5);

        var loaded = new TextBlock();
        loaded.Bind(TextBlock.TextProperty, LocalizedBinding(localization, "Loaded"));
        counter.Children.Add(loaded);

        var loadedCount = new TextBlock { Margin = new Thickness(2, 0, 0, 0) };
        // DataRowCollection raises no property change notices, so this number refreshes when the
        // DataTable property itself changes, not when rows are added to the same table.
        loadedCount.Bind(TextBlock.TextProperty, new Binding("DataTable.Rows.Count") { Mode = BindingMode.OneWay });
        counter.Children.Add(loadedCount);

        var outOf = new TextBlock { Margin = new Thickness(2, 0, 0, 0) };
        outOf.Bind(TextBlock.TextProperty, LocalizedBinding(localization, "CounterOutOf"));
        counter.Children.Add(outOf);

        var rowCount = new TextBlock { Margin = new Thickness(2, 0, 0, 0) };
        rowCount.Bind(TextBlock.TextProperty, new Binding("RowCount") { Mode = BindingMode.OneWay });
        counter.Children.Add(rowCount);

        return counter;
    }

    /// <summary>
    /// Places three format groups side by side in columns 0 to 2: address, combined geometry, and
    /// separate latitude/longitude. This method is not static because the comboboxes it creates
    /// subscribe to the instance SelectionChanged handler.
    /// </summary>
    private Grid CreateCoordinatesPanel(object? localization, IImage? infoIcon)
    {
        var panel = new Grid
        {
            Margin = new Thickness(0, 5, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto")
        };
        Grid.SetRow(panel, 6);

        var addressContent = new Grid
        {
            Margin = new Thickness(0, 5, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto")
        };
        var addressCaption = CreateFieldCaption(localization, "Field");
        Grid.SetColumn(addressCaption, 0);
        addressContent.Children.Add(addressCaption);
        var addressField = CreateColumnCombobox("ExportCoordinates.SelectedAddressField", 170, new Thickness(5, 0, 0, 0), VerticalAlignment.Top);
        Grid.SetColumn(addressField, 1);
        addressContent.Children.Add(addressField);

        var addressGroup = CreateCoordinatesGroup(localization, infoIcon, "ExportCoordinates.AddressGeocodingFormat",
            "GetcoordinatesAddress", "CompineLatLonDescription", addressContent);
        Grid.SetColumn(addressGroup, 0);
        panel.Children.Add(addressGroup);

        var combinedContent = new Grid
        {
            Margin = new Thickness(0, 5, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto")
        };
        var geometryCaption = CreateFieldCaption(localization, "Geometry");
        Grid.SetColumn(geometryCaption, 0);
        combinedContent.Children.Add(geometryCaption);
        // The combined field combobox is wider (200) than the latitude and longitude ones (150).
        var combinedField = CreateColumnCombobox("ExportCoordinates.SelectedLatLonField", 200, new Thickness(5, 0, 0, 0), VerticalAlignment.Top);
        Grid.SetColumn(combinedField, 1);
        combinedContent.Children.Add(combinedField);

        var combinedGroup = CreateCoordinatesGroup(localization, infoIcon, "ExportCoordinates.CombinedLatLonFormat",
            "SelectCombinedLatLon", "CompineLatLonDescription", combinedContent);
        Grid.SetColumn(combinedGroup, 1);
        combinedGroup.Margin = new Thickness(5, 0, 0, 0);
        panel.Children.Add(combinedGroup);

        var latLonContent = new Grid
        {
            Margin = new Thickness(0, 5, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("*,*")
        };
        var latitudeCaption = CreateFieldCaption(localization, "Latitude");
        Grid.SetRow(latitudeCaption, 0);
        Grid.SetColumn(latitudeCaption, 0);
        latLonContent.Children.Add(latitudeCaption);
        var latitudeField = CreateColumnCombobox("ExportCoordinates.SelectedLatitudeField", 150, new Thickness(5, 0, 0, 0), null);
        Grid.SetRow(latitudeField, 0);
        Grid.SetColumn(latitudeField, 1);
        latLonContent.Children.Add(latitudeField);
        var longitudeCaption = CreateFieldCaption(localization, "Longitude");
        Grid.SetRow(longitudeCaption, 1);
        Grid.SetColumn(longitudeCaption, 0);
        latLonContent.Children.Add(longitudeCaption);
        var longitudeField = CreateColumnCombobox("ExportCoordinates.SelectedLongitudeField", 150, new Thickness(5, 5, 0, 0), null);
        Grid.SetRow(longitudeField, 1);
        Grid.SetColumn(longitudeField, 1);
        latLonContent.Children.Add(longitudeField);

        var latLonGroup = CreateCoordinatesGroup(localization, infoIcon, "ExportCoordinates.LatLonFormat",
            "SelectLatLonFormat", "LatLonDescription", latLonContent);
        Grid.SetColumn(latLonGroup, 2);
        latLonGroup.Margin = new Thickness(5, 0, 0, 0);
        // The latitude/longitude group is hidden entirely while GeomVisible is true.
        latLonGroup.Bind(IsVisibleProperty, new Binding("!GeomVisible"));
        panel.Children.Add(latLonGroup);

        return panel;
    }

    /// <summary>
    /// One formatPath drives both the radio button, TwoWay, and the IsEnabled state of the content.
    /// A group's field pickers can therefore be used only while its format is selected. Each radio
    /// button sits in its own header panel and has no GroupName, so Avalonia does not make them
    /// mutually exclusive. Any exclusivity comes from the bound flags.
    /// </summary>
    private static HeaderedContentControl CreateCoordinatesGroup(object? localization, IImage? infoIcon, string formatPath,
        string headerKey, string descriptionKey, Grid content)
    {
        var group = new HeaderedContentControl { BorderBrush = new ImmutableSolidColorBrush(0xFFDEDEDE) };
        group.Classes.Add("GroupBox");

        var header = new StackPanel { Orientation = Orientation.Horizontal };
        group.Header = header;

        // The fixed height keeps the three group headers level, because the header also holds a
        // 16-pixel info icon.
        var format = new RadioButton { Height = 29 };
        format.Bind(ToggleButton.IsCheckedProperty, new Binding(formatPath) { Mode = BindingMode.TwoWay });
        format.Bind(ContentControl.ContentProperty, LocalizedBinding(localization, headerKey));
        header.Children.Add(format);

        var info = new Image
        {
            Source = infoIcon,
            Width = 16,
            Height = 16,
            Margin = new Thickness(3, 0, 0, 0)
        };
        // The icon shows the format's localized description only as a tooltip.
        info.Bind(ToolTip.TipProperty, LocalizedBinding(localization, descriptionKey));
        header.Children.Add(info);

        content.Bind(IsEnabledProperty, new Binding(formatPath));
        group.Content = content;

        return group;
    }

    private static TextBlock CreateFieldCaption(object? localization, string key)
    {
        var caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // Adds a colon after the localized label, for example "Latitude:".
        caption.Bind(TextBlock.TextProperty, LocalizedBinding(localization, key, "{0}:"));
        return caption;
    }

    /// <summary>
    /// Each combobox lists the view model's Columns and binds its selected value to the given
    /// ExportCoordinates path. The tooltip is bound to the same path and repeats the selected
    /// field. Hooking SelectionChanged makes any pick or clear redraw the caption marks.
    /// </summary>
    private Combobox CreateColumnCombobox(string selectedFieldPath, double minWidth, Thickness margin, VerticalAlignment? verticalAlignment)
    {
        var combobox = new Combobox
        {
            Margin = margin,
            MinWidth = minWidth,
            IsClearButtonEnabled = true
        };
        // A null alignment leaves the control's default, which the latitude and longitude pickers
        // use.
        if (verticalAlignment.HasValue)
            combobox.VerticalAlignment = verticalAlignment.Value;
        combobox.SelectionChanged += SelectionChanged;
        combobox.Bind(ToolTip.TipProperty, new Binding(selectedFieldPath) { Mode = BindingMode.TwoWay });
        combobox.Bind(SelectingItemsControl.SelectedValueProperty, new Binding(selectedFieldPath) { Mode = BindingMode.TwoWay });
        combobox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Columns") { Mode = BindingMode.OneWay });
        return combobox;
    }
}
