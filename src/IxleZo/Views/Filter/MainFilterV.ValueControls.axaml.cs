/*
 * Builds, in code, the value editors for a filter row: a text box, a combo box and a check box,
 * each two-way bound to the row's Value. All three share one visibility binding, so an editor
 * hides when the selected operation type reports NeedValue as false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace IxleZo.Views.Filter
{
    public partial class MainFilterV : UserControl
    {
        private static BindingBase CreateNeedValueBinding()
        {
            // The path is read from the nearest ContentControl ancestor's DataContext, not the
            // editor's own. So each editor must sit inside a ContentControl whose DataContext
            // exposes SelectedOperationType. A new Binding is made on each call.
            return new Binding("DataContext.SelectedOperationType.NeedValue")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ContentControl)
                }
            };
        }

        private static Control CreateValueTextBox()
        {
            var textBox = new TextBox
            {
                Margin = new Thickness(0, 5, 0, 0)
            };
            textBox.Bind(TextBox.TextProperty, new Binding("Value"));
            textBox.Bind(Visual.IsVisibleProperty, CreateNeedValueBinding());
            return textBox;
        }

        private static Control CreateValueComboBox()
        {
            var comboBox = new ComboBox
            {
                Margin = new Thickness(0, 5, 0, 0)
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(comboBox, ScrollBarVisibility.Disabled);
            // The choices come from the row's CustomField.Values, and the chosen item is written
            // back to Value.
            comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Value"));
            comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("CustomField.Values"));
            comboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            comboBox.Bind(Visual.IsVisibleProperty, CreateNeedValueBinding());
            return comboBox;
        }

        private static Control CreateValueCheckBox()
        {
            var checkBox = new CheckBox
            {
                Margin = new Thickness(0, 1, 0, 0)
            };
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Value"));
            checkBox.Bind(Visual.IsVisibleProperty, CreateNeedValueBinding());
            return checkBox;
        }
    }
}
