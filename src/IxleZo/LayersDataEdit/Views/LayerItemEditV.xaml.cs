/*
 * Builds the whole layer item edit window in code. The window holds a tab control with two tabs.
 * The attributes tab has typed editors for each attribute value, a map with toggles for the
 * geometry edit modes, and a files view. The tasks tab shows linked tasks. Below the tabs sit the
 * create task, save, close and report buttons, and a progress bar is laid over everything. All of
 * these bind to the window's data context. CreateMapControl builds the edit map separately and
 * wires it to a LayerChildItemsVM.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Styling;
using IxleZo.Controls.FoundLayerObjectsMap.Views;
using IxleZo.ExternalLayerObjectsMap;
using IxleZo.LayersDataEdit.Models;
using IxleZo.LayersDataEdit.ViewModels;
using IxleZo.Services.WindowOwner;
using System;
using System.Windows.Input;
using ProgressBar = IxleZo.Services.ProgressBarService.ProgressBar;

namespace IxleZo.LayersDataEdit.Views;

public partial class LayerItemEditV : Window, IWindowOwner, IDisposable
{
    private TabControl tabcontrol;
    private Panel mapPanel;

    /// <summary>
    /// The converters and templates go into Resources before any control is built, because
    /// CreateGeomToolButton looks up MapCursorIsCheckedConverter by key while it builds each
    /// toggle. The progress bar is added last, so it draws above both grid rows. NameScope.Complete
    /// runs only after view, tabcontrol and mapPanel are registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        NameScope.SetNameScope(this, nameScope);

        Name = "view";
        nameScope.Register("view", this);
        MinWidth = 670;
        MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        this.Bind(TitleProperty, new Binding("ViewTitle"));
        Height = 650;
        Width = 800;

        var pasteKeyBinding = new KeyBinding { Gesture = KeyGesture.Parse("Ctrl+V") };
        pasteKeyBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext.FileVM.FilePasteCmd") { Source = this });
        KeyBindings.Add(pasteKeyBinding);

        Resources.Add("HyperLinkVisibleConverter", CreateHyperLinkVisibleConverter());
        Resources.Add("ArrayMultiValueConverter", CreateArrayMultiValueConverter());
        Resources.Add("BoolInverterConverter", CreateBoolInverterConverter());
        Resources.Add("MapCursorIsCheckedConverter", CreateMapCursorIsCheckedConverter());
        Resources.Add("BaseLayerItem", CreateBaseLayerItemTemplate());
        Resources.Add("StringLayerItem", CreateStringLayerItemTemplate());
        Resources.Add("IntLayerItem", CreateIntLayerItemTemplate());

        DataTemplates.Add(new FuncDataTemplate<LayerChildItemsVM>((_, _) => CreateLayerChildItemsContent()));

        var validationStyle = new Style(x => x.OfType<DataValidationErrors>());
        validationStyle.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate((_, _) => CreateValidationErrorsContent())));
        validationStyle.Setters.Add(new Setter(DataValidationErrors.ErrorTemplateProperty, new DataTemplate()));
        Styles.Add(validationStyle);

        var isLayerStyle = new Style(x => x.OfType<ScrollViewer>().Class("IsLayer"));
        isLayerStyle.Setters.Add(new Setter(Grid.ColumnSpanProperty, 1));
        Styles.Add(isLayerStyle);

        var isNotLayerStyle = new Style(x => x.OfType<ScrollViewer>().Class("IsNotLayer"));
        isNotLayerStyle.Setters.Add(new Setter(Grid.ColumnSpanProperty, 2));
        Styles.Add(isNotLayerStyle);

        var rootGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,*")
        };
        Content = rootGrid;

        tabcontrol = new TabControl { Name = "tabcontrol", BorderThickness = new Thickness(0, 1, 0, 1) };
        Grid.SetRow(tabcontrol, 0);
        Grid.SetColumn(tabcontrol, 0);
        Grid.SetColumnSpan(tabcontrol, 2);
        nameScope.Register("tabcontrol", tabcontrol);
        rootGrid.Children.Add(tabcontrol);
        tabcontrol.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SeletedIndex") { Mode = BindingMode.OneWayToSource });

        // Attributes tab
        var attributesTab = new TabItem
        {
            Margin = new Thickness(5, 0, 0, 0),
            Padding = new Thickness(0, 0, 4, 0),
            BorderThickness = new Thickness(0),
            Tag = "attrs"
        };
        attributesTab.Classes.Set("first", true);
        tabcontrol.Items.Add(attributesTab);
        attributesTab.Bind(HeaderedContentControl.HeaderProperty, Localized("Data", BindingMode.OneWay));

        var attributesGrid = new Grid
        {
            Margin = new Thickness(5),
            RowDefinitions = new RowDefinitions("*,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,*")
        };
        attributesTab.Content = attributesGrid;

        var attributesScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(attributesScroll, 0);
        attributesGrid.Children.Add(attributesScroll);
        attributesScroll.BindClass("IsLayer", new Binding("Layer.IsLayer"), null);
        attributesScroll.BindClass("IsNotLayer", new Binding("!Layer.IsLayer"), null);

        var attributesList = new ItemsControl { Margin = new Thickness(5, 0, 0, 0) };
        attributesScroll.Content = attributesList;
        attributesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("LayerObjectM.AttributeValues"));
        attributesList.DataTemplates.Add(new FuncDataTemplate<StringLayerItemAttributesValueM>((_, _) => BuildStringPresenter()));
        attributesList.DataTemplates.Add(new FuncDataTemplate<RFidLayerItemAttributesValueM>((_, _) => BuildBasePresenter()));
        attributesList.DataTemplates.Add(new FuncDataTemplate<IntLayerItemAttributesValueM>((_, _) => BuildIntPresenter()));
        attributesList.DataTemplates.Add(new FuncDataTemplate<NumItemAttributesValueM>((_, _) => BuildSecondBasePresenter()));
        attributesList.DataTemplates.Add(new FuncDataTemplate<LongLayerItemAttributesValueM>((_, _) => BuildSecondIntPresenter()));
        attributesList.DataTemplates.Add(new FuncDataTemplate<DateLayerItemAttributesValueM>((_, _) => BuildDateEditor()));
        attributesList.DataTemplates.Add(new FuncDataTemplate<DateTimeLayerItemAttributesValueM>((_, _) => BuildDateTimeEditor()));
        attributesList.DataTemplates.Add(new FuncDataTemplate<BooleanTimeLayerItemAttributesValueM>((_, _) => BuildBoolEditor()));
        attributesList.DataTemplates.Add(new FuncDataTemplate<ComboBoxLayerItemAttributesValueM>((_, _) => BuildSingleChoiceRow()));
        attributesList.DataTemplates.Add(new FuncDataTemplate<MultiComboBoxLayerItemAttributesValueM>((_, _) => BuildMultiChoiceRow()));
        attributesList.DataTemplates.Add(new FuncDataTemplate<ReferenceLayerItemAttributesValueM>((_, _) => BuildRelatedObjectFieldTemplate()));
        attributesList.DataTemplates.Add(new FuncDataTemplate<DataTableLayerItemAttributesValueM>((_, _) => BuildLayerValueItem()));

        // Map with geometry tools
        var mapGrid = new Grid
        {
            Margin = new Thickness(3, 0, 0, 0),
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        Grid.SetColumn(mapGrid, 2);
        Grid.SetRow(mapGrid, 0);
        Grid.SetRowSpan(mapGrid, 1);
        attributesGrid.Children.Add(mapGrid);
        mapGrid.Bind(IsVisibleProperty, new Binding("Layer.IsLayer"));

        var geomToolbar = new StackPanel { Margin = new Thickness(0, 0, 0, 3), Orientation = Orientation.Horizontal };
        Grid.SetRow(geomToolbar, 0);
        mapGrid.Children.Add(geomToolbar);

        geomToolbar.Children.Add(CreateGeomToolButton("GeomSetAddModeCmd", "GeomAddBtnVisible", "Add", "Add", "add_icon", new Thickness(0)));
        geomToolbar.Children.Add(CreateGeomToolButton("GeomSetMoveModeCmd", "GeomMoveBtnVisible", "MoveObject", "MoveObject", "move_geom", new Thickness(3, 0, 0, 0)));
        geomToolbar.Children.Add(CreateGeomToolButton("GeomSetNodeAddModeCmd", "GeomEditNodeBtnVisible", "AddVertex", "AddNodeGeometry", "node_plus", new Thickness(3, 0, 0, 0)));
        geomToolbar.Children.Add(CreateGeomToolButton("GeomSetNodeMoveModeCmd", "GeomEditNodeBtnVisible", "MoveVertex", "EditGeometry", "node_move", new Thickness(3, 0, 0, 0)));
        geomToolbar.Children.Add(CreateGeomToolButton("GeomSetNodeRemoveModeCmd", "GeomEditNodeBtnVisible", "RemoveVertex", "DeleteNodeGeometry", "node_minus", new Thickness(3, 0, 0, 0)));

        var foundObject = new FoundObjectV
        {
            Background = Brushes.LightGray,
            Height = 25,
            Width = 25,
            CornerRadius = new CornerRadius(3)
        };
        geomToolbar.Children.Add(foundObject);
        foundObject.Bind(DataContextProperty, new Binding("SearchObjectInMap"));

        mapPanel = new Panel
        {
            Name = "mapPanel",
            Margin = new Thickness(3, 0, 0, 0),
            Background = Brushes.LightGray
        };
        Grid.SetRow(mapPanel, 1);
        nameScope.Register("mapPanel", mapPanel);
        mapGrid.Children.Add(mapPanel);

        // Files
        var filesView = new LayerItemFilesV { Margin = new Thickness(0, 5, 0, 0), Height = 170 };
        Grid.SetRow(filesView, 1);
        Grid.SetColumn(filesView, 0);
        Grid.SetColumnSpan(filesView, 2);
        attributesGrid.Children.Add(filesView);
        filesView.Bind(DataContextProperty, new Binding("FileVM"));

        // Tasks tab
        var tasksTab = new TabItem { Tag = "tasks" };
        tabcontrol.Items.Add(tasksTab);
        tasksTab.Bind(IsVisibleProperty, new Binding("RelatedTasksTabItemEnable"));
        tasksTab.Bind(HeaderedContentControl.HeaderProperty, Localized("LinkedTasks", BindingMode.OneWay));

        var tasksView = new LayerObjectTasksV();
        tasksTab.Content = tasksView;
        tasksView.Bind(DataContextProperty, new Binding("LayerObjectTasksVM"));

        // Action buttons
        var actionsPanel = new StackPanel
        {
            Margin = new Thickness(5),
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetRow(actionsPanel, 1);
        Grid.SetColumn(actionsPanel, 0);
        Grid.SetColumnSpan(actionsPanel, 2);
        rootGrid.Children.Add(actionsPanel);

        var createTaskButton = new Button();
        actionsPanel.Children.Add(createTaskButton);
        createTaskButton.Bind(IsEnabledProperty, new Binding("IsLayerAndDataTable"));
        createTaskButton.Bind(Button.CommandProperty, new Binding("CreateTaskCmd"));
        createTaskButton.Bind(IsVisibleProperty, new Binding("!IsSelectMode"));
        createTaskButton.Bind(Button.CommandParameterProperty, new Binding { Source = this });
        createTaskButton.Bind(ContentControl.ContentProperty, Localized("CreateTask", BindingMode.OneTime));

        var saveButton = new Button { Margin = new Thickness(5, 0, 0, 0) };
        actionsPanel.Children.Add(saveButton);
        saveButton.Bind(Button.CommandProperty, new Binding("SaveCmd"));
        saveButton.Bind(Button.CommandParameterProperty, new Binding { Source = this });
        saveButton.Bind(ContentControl.ContentProperty, Localized("Save", BindingMode.OneTime));

        var closeButton = new Button { Margin = new Thickness(5, 0, 0, 0) };
        actionsPanel.Children.Add(closeButton);
        closeButton.Bind(Button.CommandProperty, new Binding("CloseCmd"));
        closeButton.Bind(Button.CommandParameterProperty, new Binding { Source = this });
        closeButton.Bind(ContentControl.ContentProperty, Localized("Close", BindingMode.OneWay));

        // Reports
        var reportsPanel = new StackPanel
        {
            Margin = new Thickness(5),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetRow(reportsPanel, 1);
        Grid.SetColumn(reportsPanel, 0);
        Grid.SetColumnSpan(reportsPanel, 2);
        rootGrid.Children.Add(reportsPanel);
        reportsPanel.Bind(IsVisibleProperty, new Binding("IsVisibleReportMenu"));

        var reportsButton = new Button();
        reportsPanel.Children.Add(reportsButton);
        reportsButton.Bind(Button.CommandProperty, new Binding("MapSurferReportsShowCmd"));
        reportsButton.Bind(Button.CommandParameterProperty, new Binding { Source = this });
        reportsButton.Bind(ContentControl.ContentProperty, Localized("MenuReports", BindingMode.OneWay));

        // Progress
        var progressBar = new ProgressBar
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Grid.SetRow(progressBar, 0);
        Grid.SetRowSpan(progressBar, 2);
        Grid.SetColumn(progressBar, 0);
        Grid.SetColumnSpan(progressBar, 2);
        rootGrid.Children.Add(progressBar);
        progressBar.Bind(DataContextProperty, new Binding("ProgressHelper"));

        nameScope.Complete();
    }

    /// <summary>
    /// Wraps one geometry mode toggle in a bordered box. The caller passes the view model command,
    /// the visibility flag, the cursor mode name, the tooltip key and the icon resource key.
    /// </summary>
    private Border CreateGeomToolButton(string command, string visibleProperty, string cursorMode, string tipKey, string icon, Thickness margin)
    {
        var border = new Border { BorderThickness = new Thickness(1), Margin = margin };

        var toggle = new ToggleButton { Height = 25, Width = 25, Padding = new Thickness(3) };
        border.Child = toggle;
        toggle.Bind(Button.CommandProperty, new Binding(command));
        toggle.Bind(IsVisibleProperty, new Binding(visibleProperty));
        // Clicking the toggle runs the command, but its checked state always comes from
        // CurrentMapCursor. The converter compares the cursor with cursorMode, and the one-way
        // mode keeps the toggle's own state from being written back.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("CurrentMapCursor")
        {
            Mode = BindingMode.OneWay,
            Converter = this.FindResource("MapCursorIsCheckedConverter") as IValueConverter,
            ConverterParameter = cursorMode
        });
        toggle.Bind(ToolTip.TipProperty, Localized(tipKey, BindingMode.OneWay));

        // The icon key must exist in the reachable resources, or the image source is null.
        toggle.Content = new Image
        {
            Source = this.FindResource(icon) as IImage,
            Stretch = Stretch.Uniform
        };

        return border;
    }

    private Binding Localized(string key, BindingMode mode)
    {
        // Indexer path "[key]" reads the localized text from LocalizationService by key. The
        // resource has to be findable from this window when the binding is built.
        return new Binding($"[{key}]")
        {
            Source = this.FindResource("LocalizationService"),
            Mode = mode
        };
    }

    private MapControlForEdit CreateMapControl(LayerChildItemsVM layerChildItemsVM)
    {
        var layerObjectM = layerChildItemsVM.LayerObjectM;

        // Єдиний контрол для карти
        var mapControl = new MapControlForEdit();
        mapControl.Margin = new Avalonia.Thickness(1);
        mapControl.DataContext = layerChildItemsVM;


        mapControl.Init();

        mapControl.Tag = layerObjectM;
        mapControl.MaxZoom = 20;
        mapControl.IsDebugEnabled = false;


        // Subscribe before MapControlCreated and loading, so any update raised while the object
        // loads reaches the view model.
        mapControl.MapObjectUpdate += layerChildItemsVM.OnMapControlItemUpdate;
        layerChildItemsVM.MapControlCreated(mapControl);

        // The object is loaded into the control's internal map only after MapControlCreated has
        // handed the control to the view model.
        layerChildItemsVM.LoadLayerObjectOnMap(mapControl.mapInternal);

        return mapControl;

    }
}
