using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using ActiveMapLayersRestAPI.Models.Rest;
using DesktopCoreLib.Domain.Layers.Models;
using DesktopCoreLib.Models.Layers;
using DesktopCoreLib.Services.LayersDataServices.Models;
using IxleZo.LayersDataEdit.Converters;
using static IxleZo.LayersDataEdit.Views.LayersViewTools;

namespace IxleZo.LayersDataEdit.Views
{
    /// <summary>
    /// The filter rows of a layer table (its view model's Filters): simple conditions and combined
    /// ones (a bracket of conditions), each joined to the others by AND/OR; add, remove, clear and
    /// apply. The child tables (LayerChildItemsVM) have the same commands.
    /// </summary>
    public class LayerItemsFilterV : UserControl
    {
        public LayerItemsFilterV()
        {
            var root = new StackPanel { Margin = new Thickness(0, 3) };
            var rows = new ItemsControl();
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Filters"));
            rows.DataTemplates.Add(new FuncDataTemplate<GroupItemFilterM>((_, _) => CreateGroup()));
            rows.DataTemplates.Add(new FuncDataTemplate<ItemFilterM>((_, _) => CreateRow(null)));
            root.Children.Add(rows);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3) };
            buttons.Children.Add(CommandButton(this, "AddCondition", "AddFilterCmd"));
            buttons.Children.Add(CommandButton(this, "AddCombinedCondition", "AddCombinedConditionCmd"));
            buttons.Children.Add(CommandButton(this, "Clear", "ClearFilterCmd"));
            buttons.Children.Add(CommandButton(this, "Apply", "ApplyFilterCmd"));
            root.Children.Add(buttons);
            Content = root;
        }

        /// <summary>A command of the table's view model, reached from inside a row template.</summary>
        private Binding TableCommand(string command) => new Binding("DataContext." + command) { Source = this };

        /// <summary>One condition: AND/OR, field, operator, value (text or list) and its remove button.</summary>
        private Control CreateRow(Control group)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, Margin = new Thickness(0, 1) };
            row.Children.Add(new ComboBox { Width = 70, [!ItemsControl.ItemsSourceProperty] = new Binding("FilterConditions"), [!SelectingItemsControl.SelectedItemProperty] = new Binding("Condition") { Mode = BindingMode.TwoWay } });
            row.Children.Add(new ComboBox
            {
                Width = 180,
                [!ItemsControl.ItemsSourceProperty] = new Binding("Fields"),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedField") { Mode = BindingMode.TwoWay },
                ItemTemplate = new FuncDataTemplate<LayerField>((_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding("Title") })
            });
            row.Children.Add(new ComboBox
            {
                Width = 150,
                [!ItemsControl.ItemsSourceProperty] = new Binding("Operators"),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedOperator") { Mode = BindingMode.TwoWay },
                ItemTemplate = new FuncDataTemplate<FilterOperator>((_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding("OperatorName") })
            });
            row.Children.Add(new TextBox { Width = 180, [!TextBox.TextProperty] = new Binding("Value") { Mode = BindingMode.TwoWay }, [!IsVisibleProperty] = new Binding("IsValueVisible") });
            row.Children.Add(new ComboBox
            {
                Width = 180,
                [!ItemsControl.ItemsSourceProperty] = new Binding("ComboboxValues"),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedComboboxValue") { Mode = BindingMode.TwoWay },
                [!IsVisibleProperty] = new Binding("IsComboboxVisible")
            });

            var remove = new Button { Content = "x" };
            if (group == null)
            {
                remove.Bind(Button.CommandProperty, TableCommand("RemoverFilterItemCmd"));
                remove.Bind(Button.CommandParameterProperty, new Binding());
            }
            else
            {
                // [condition, its group], as RemoveChildFilterItemCmd reads them.
                remove.Bind(Button.CommandProperty, TableCommand("RemoveChildFilterItemCmd"));
                remove.Bind(Button.CommandParameterProperty, new MultiBinding
                {
                    Converter = new ArrayMultiValueConverter(),
                    Bindings = { new Binding(), new Binding("DataContext") { Source = group } }
                });
            }
            row.Children.Add(remove);
            return row;
        }

        /// <summary>A combined condition: AND/OR, its conditions in a frame, add and remove buttons.</summary>
        private Control CreateGroup()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, Margin = new Thickness(0, 1) };
            panel.Children.Add(new ComboBox { Width = 70, VerticalAlignment = VerticalAlignment.Top, [!ItemsControl.ItemsSourceProperty] = new Binding("FilterConditions"), [!SelectingItemsControl.SelectedItemProperty] = new Binding("Condition") { Mode = BindingMode.TwoWay } });
            var frame = new Border { BorderThickness = new Thickness(1), BorderBrush = Avalonia.Media.Brushes.Gray, Padding = new Thickness(3) };
            var items = new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("Filters") };
            items.ItemTemplate = new FuncDataTemplate<GrouppedItemFilterM>((_, _) => CreateRow(frame));
            frame.Child = items;
            panel.Children.Add(frame);
            var add = new Button { Content = "+", VerticalAlignment = VerticalAlignment.Top, [!Button.CommandParameterProperty] = new Binding() };
            add.Bind(Button.CommandProperty, TableCommand("AddCombinedFilterCmd"));
            panel.Children.Add(add);
            var remove = new Button { Content = "x", VerticalAlignment = VerticalAlignment.Top, [!Button.CommandParameterProperty] = new Binding() };
            remove.Bind(Button.CommandProperty, TableCommand("RemoverFilterItemCmd"));
            panel.Children.Add(remove);
            return panel;
        }
    }
}
