using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using static IxleZo.LayersDataEdit.Views.LayersViewTools;

namespace IxleZo.LayersDataEdit.Views
{
    /// <summary>
    /// Dialog that adds a web page to a layer object's files (AddPageVM): address, description and
    /// frame size. Closes with true on apply.
    /// </summary>
    public class AddPageV : Window
    {
        public AddPageV()
        {
            Width = 460;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Bind(TitleProperty, Localized(this, "AddPage"));

            var grid = new Grid { Margin = new Thickness(10), ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto") };
            AddRow(grid, 0, "Url", new TextBox { [!TextBox.TextProperty] = new Binding("Url") { Mode = BindingMode.TwoWay } });
            AddRow(grid, 1, "Description", new TextBox { [!TextBox.TextProperty] = new Binding("Description") { Mode = BindingMode.TwoWay } });
            AddRow(grid, 2, "Width", new NumericUpDown { Minimum = 0, [!NumericUpDown.ValueProperty] = new Binding("Width") { Mode = BindingMode.TwoWay } });
            AddRow(grid, 3, "Height", new NumericUpDown { Minimum = 0, [!NumericUpDown.ValueProperty] = new Binding("Height") { Mode = BindingMode.TwoWay } });

            var sizes = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
            foreach (var size in new[] { "small", "medium", "large" })
                sizes.Children.Add(new Button { Content = size, Margin = new Thickness(0, 0, 5, 0), CommandParameter = size, [!Button.CommandProperty] = new Binding("SetPageSizeCmd") });
            Grid.SetRow(sizes, 4);
            Grid.SetColumn(sizes, 1);
            grid.Children.Add(sizes);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            buttons.Children.Add(CommandButton(this, "Add", "ApplyCmd", this));
            buttons.Children.Add(CommandButton(this, "Cancel", "CancelCmd", this));
            Grid.SetRow(buttons, 5);
            Grid.SetColumnSpan(buttons, 2);
            grid.Children.Add(buttons);
            Content = grid;
        }

        private void AddRow(Grid grid, int row, string key, Control editor)
        {
            var label = Label(this, key);
            Grid.SetRow(label, row);
            grid.Children.Add(label);
            editor.Margin = new Thickness(0, 2);
            Grid.SetRow(editor, row);
            Grid.SetColumn(editor, 1);
            grid.Children.Add(editor);
        }
    }
}
