/*
 * Builds the editor controls for a batch edit value, one method per kind of value, and each call
 * returns a new control. Every editor binds to the "Value" path of its data context. The list
 * editor also reads "CustomField.Values" from that data context. The phone editor is the only
 * instance method, because it looks up an icon from this window's resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ComboboxControl = IxleZo.Controls.Combobox.Combobox;
using DateTimePickerControl = IxleZo.Controls.DateTimePicker.DateTimePicker;

namespace IxleZo.Controls.BatchEdit.Views
{
	public partial class BatchEditV : Window
	{
		/// <summary>
		/// FindResource searches from this window; if "phone_circle" is missing or is not an
		/// IImage, the `as` cast yields null and the icon column stays empty.
		/// </summary>
		private Control BuildPhoneValueEditor()
		{
			var grid = new Grid();
			// The fixed 22-pixel column holds the icon, and the star column gives the text box the
			// rest of the width.
			grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(22, GridUnitType.Pixel)));
			grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

			var icon = new Image
			{
				Source = this.FindResource("phone_circle") as IImage,
				Stretch = Stretch.Uniform
			};
			Grid.SetColumn(icon, 0);
			grid.Children.Add(icon);

			var textBox = new TextBox
			{
				Margin = new Thickness(4, 0, 0, 0),
				VerticalAlignment = VerticalAlignment.Top
			};
			Grid.SetColumn(textBox, 1);
			textBox.Bind(TextBox.TextProperty, new Binding("Value"));
			grid.Children.Add(textBox);

			return grid;
		}

		private static Control BuildMultilineTextValueEditor()
		{
			var textBox = new TextBox
			{
				TextWrapping = TextWrapping.Wrap,
				AcceptsReturn = true
			};
			textBox.Bind(TextBox.TextProperty, new Binding("Value"));
			return textBox;
		}

		private static Control BuildTextValueEditor()
		{
			var textBox = new TextBox();
			textBox.Bind(TextBox.TextProperty, new Binding("Value"));
			return textBox;
		}

		/// <summary>
		/// A plain text box with no numeric restriction, so any text reaches the binding to Value.
		/// </summary>
		private static Control BuildNumberValueEditor()
		{
			var textBox = new TextBox();
			textBox.Bind(TextBox.TextProperty, new Binding("Value"));
			return textBox;
		}

		private static Control BuildDateTimeValueEditor()
		{
			var picker = new DateTimePickerControl
			{
				FormatString = "dd.MM.yyyy HH:mm:ss"
			};
			// Two-way, so a date picked here is written back to Value; the date-only editor
			// differs only in its FormatString.
			picker.Bind(DateTimePickerControl.DateTimeProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
			return picker;
		}

		private static Control BuildDateValueEditor()
		{
			var picker = new DateTimePickerControl
			{
				FormatString = "dd.MM.yyyy"
			};
			picker.Bind(DateTimePickerControl.DateTimeProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
			return picker;
		}

		private static Control BuildListValueEditor()
		{
			var comboBox = new ComboboxControl
			{
				VerticalAlignment = VerticalAlignment.Top,
				Padding = new Thickness(5, 0, 0, 0)
			};
			// SelectedItem and ItemsSource bind to sibling paths on one data context, so Value is
			// shown against the items listed in CustomField.Values.
			comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Value"));
			comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("CustomField.Values"));
			comboBox.ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel());
			comboBox.ItemTemplate = new FuncDataTemplate<object>((item, scope) =>
			{
				var textBlock = new TextBlock
				{
					VerticalAlignment = VerticalAlignment.Center,
					TextWrapping = TextWrapping.Wrap
				};
				// A binding with no path shows the item itself as text.
				textBlock.Bind(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneWay });
				return textBlock;
			});
			return comboBox;
		}

		private static Control BuildBooleanValueEditor()
		{
			var checkBox = new CheckBox();
			checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Value"));
			// Three-state lets the checkbox show and set null as well as true or false.
			checkBox.IsThreeState = true;
			return checkBox;
		}

		private static Control BuildDefaultValueEditor()
		{
			var textBox = new TextBox();
			textBox.Bind(TextBox.TextProperty, new Binding("Value"));
			return textBox;
		}
	}
}
