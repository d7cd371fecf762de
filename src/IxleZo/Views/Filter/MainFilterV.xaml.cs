/*
 * Builds the filter view and, in code, one reusable row for filtering by a custom field. The
 * constructor loads the XAML content and then calls SetTemplates. Each row binds to its own data
 * context for the field list, the chosen field, the operation list and the chosen operation. Its
 * delete button reaches up to the enclosing UserControl's data context for the command. The value
 * editor is picked by matching the chosen field's runtime type against the templates on the value
 * host.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using IxleZo.Models.TaskModels.CustomFields;

namespace IxleZo.Views.Filter;

/// <summary>
/// Главный вью для фильтрации доступных в фильтре объектов
/// </summary>
public partial class MainFilterV : UserControl
{
    public MainFilterV()
    {
        // Loads the XAML-defined content before SetTemplates runs on this control.
        this.InitializeComponent();
        SetTemplates();
    }

    /// <summary>
    /// Строка фильтра по пользовательскому полю: удаление, выбор поля, выбор операции и значение
    /// </summary>
    private static Control BuildCustomFieldFilterRow()
    {
        // Row 0 holds the delete button in the auto-sized column 0 and the field picker across
        // columns 1 and 2. Row 1 holds the operation picker in column 1 and the value editor in
        // column 2, so column 0 only takes the button's width.
        var grid = new Grid { Margin = new Thickness(5, 5, 5, 5) };
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // The fixed 100-pixel column keeps the operation picker the same width in every row. The
        // star column gives the value editor the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(100, GridUnitType.Pixel)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

        var deleteImage = new Image { Stretch = Stretch.Uniform };
        // Binding to the resource observable lets the source resolve once the image sits in a tree
        // that defines close_red, and follow later changes to that resource.
        deleteImage.Bind(Image.SourceProperty, deleteImage.GetResourceObservable("close_red"));

        // The command is looked up on the nearest UserControl ancestor's data context, because the
        // row's own data context is the filter item. The bare Binding() passes that item itself as
        // the parameter, so the command knows which row to remove.
        var deleteButton = new Button
        {
            Height = 25,
            Padding = new Thickness(0, 0, 0, 0),
            Content = deleteImage,
            [!Button.CommandProperty] = new Binding("DataContext.DeleteCustomFieldFilterCmd")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            },
            [!Button.CommandParameterProperty] = new Binding(),
        };
        Grid.SetRow(deleteButton, 0);
        Grid.SetColumn(deleteButton, 0);
        grid.Children.Add(deleteButton);

        // Items are shown by their CustomField.NameRus, so each entry in CustomFields must carry a
        // CustomField property. The selection writes to SelectedCustomField, the same property the
        // value host below displays.
        var customFieldComboBox = new ComboBox
        {
            Margin = new Thickness(5, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!ItemsControl.ItemsSourceProperty] = new Binding("CustomFields"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedCustomField"),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("CustomField.NameRus")
            }),
        };
        Grid.SetRow(customFieldComboBox, 0);
        Grid.SetColumn(customFieldComboBox, 1);
        // The field picker spans columns 1 and 2 so it lines up with the operation picker and
        // value editor beneath it.
        Grid.SetColumnSpan(customFieldComboBox, 2);
        // Turning off horizontal scrolling makes long field names fit the available width instead
        // of widening the popup.
        ScrollViewer.SetHorizontalScrollBarVisibility(customFieldComboBox, ScrollBarVisibility.Disabled);
        grid.Children.Add(customFieldComboBox);

        // The top margin of 5 separates this picker from the field picker in the row above.
        var operationComboBox = new ComboBox
        {
            Margin = new Thickness(5, 5, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Bottom,
            [!ItemsControl.ItemsSourceProperty] = new Binding("OperationTypes"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedOperationType"),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name")
            }),
        };
        Grid.SetRow(operationComboBox, 1);
        Grid.SetColumn(operationComboBox, 1);
        grid.Children.Add(operationComboBox);

        // Binding Content to SelectedCustomField means a new field choice swaps in the editor for
        // that field's type. While nothing is selected, the host shows nothing.
        var valueContent = new ContentControl
        {
            Margin = new Thickness(5, 0, 0, 0),
            [!ContentControl.ContentProperty] = new Binding("SelectedCustomField"),
        };
        Grid.SetRow(valueContent, 1);
        Grid.SetColumn(valueContent, 2);
        // Each template is registered for one exact value-model type, so adding a new field type
        // needs its own entry here.
        valueContent.DataTemplates.Add(new FuncDataTemplate(typeof(BarcodeCustomFileldValueM), (_, _) => CreateBarcodeValueEditor()));
        valueContent.DataTemplates.Add(new FuncDataTemplate(typeof(TelephoneCustomFieldValueM), (_, _) => CreateTelephoneValueEditor()));
        valueContent.DataTemplates.Add(new FuncDataTemplate(typeof(FloatCustomFieldValueM), (_, _) => CreateFloatValueEditor()));
        valueContent.DataTemplates.Add(new FuncDataTemplate(typeof(StringCustomFieldValueM), (_, _) => CreateStringValueEditor()));
        valueContent.DataTemplates.Add(new FuncDataTemplate(typeof(IntCustomFieldValueM), (_, _) => CreateIntValueEditor()));
        valueContent.DataTemplates.Add(new FuncDataTemplate(typeof(TextCustomFieldValueM), (_, _) => CreateTextValueEditor()));
        valueContent.DataTemplates.Add(new FuncDataTemplate(typeof(ListCustomFieldValueM), (_, _) => CreateListValueEditor()));
        valueContent.DataTemplates.Add(new FuncDataTemplate(typeof(BoolCustomFieldValueM), (_, _) => CreateBoolValueEditor()));
        valueContent.DataTemplates.Add(new FuncDataTemplate(typeof(DateCustomFieldValueM), (_, _) => CreateDateValueEditor()));
        valueContent.DataTemplates.Add(new FuncDataTemplate(typeof(DateOnlyCustomFieldValueM), (_, _) => CreateDateOnlyValueEditor()));
        grid.Children.Add(valueContent);

        // Each call builds a fresh set of controls, so rows never share controls and the grid
        // belongs to whichever caller places it.
        return grid;
    }
}
