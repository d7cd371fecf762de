/*
 * Builds, in code, the rows of a layer item editor: presenters that show an item through a data
 * template looked up by resource key, date and date-time pickers, and a three-state check box.
 * Each editor binds two-way to the data context's Value. Each editor sits in column 1 of a
 * two-column grid whose first column shows the bound Title. Presenters bind Content to the whole
 * data context, so the template receives the item itself.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using LayerDateTimePicker = global::IxleZo.Controls.DateTimePicker.DateTimePicker;

namespace IxleZo.LayersDataEdit.Views {

    public partial class LayerItemEditV : Window, global::IxleZo.Services.WindowOwner.IWindowOwner, global::System.IDisposable {

        private Control BuildStringPresenter() {
            return BuildItemPresenter("StringLayerItem");
        }

        private Control BuildBasePresenter() {
            return BuildItemPresenter("BaseLayerItem");
        }

        private Control BuildIntPresenter() {
            return BuildItemPresenter("IntLayerItem");
        }

        /// <summary>
        /// Uses the same key as BuildBasePresenter but returns a new control, since an Avalonia
        /// control can have only one visual parent.
        /// </summary>
        private Control BuildSecondBasePresenter() {
            return BuildItemPresenter("BaseLayerItem");
        }

        private Control BuildSecondIntPresenter() {
            return BuildItemPresenter("IntLayerItem");
        }

        private Control BuildDateEditor() {
            var picker = new LayerDateTimePicker();
            Grid.SetColumn(picker, 1);
            picker.MinWidth = 140;
            picker.MaxWidth = 150;
            picker.FormatString = "dd.MM.yyyy";
            picker.HorizontalAlignment = HorizontalAlignment.Left;
            picker.VerticalAlignment = VerticalAlignment.Center;
            // A two-way binding writes the picked date back into Value, so edits reach the item
            // without extra handlers.
            picker.Bind(LayerDateTimePicker.DateTimeProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            return BuildTitledRow(picker);
        }

        private Control BuildDateTimeEditor() {
            var picker = new LayerDateTimePicker();
            Grid.SetColumn(picker, 1);
            picker.MinWidth = 140;
            picker.MaxWidth = 150;
            picker.HorizontalAlignment = HorizontalAlignment.Left;
            picker.VerticalAlignment = VerticalAlignment.Center;
            picker.FormatString = "dd.MM.yyyy HH:mm";
            picker.Bind(LayerDateTimePicker.DateTimeProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            return BuildTitledRow(picker);
        }

        private Control BuildBoolEditor() {
            var checkBox = new CheckBox();
            Grid.SetColumn(checkBox, 1);
            checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            // Three-state mode lets the check box show and set a null Value as well as true and
            // false.
            checkBox.IsThreeState = true;
            return BuildTitledRow(checkBox);
        }

        private Control BuildItemPresenter(string templateKey) {
            var presenter = new ContentControl();
            presenter.Bind(ContentControl.ContentProperty, new Binding());
            // If the key is not found or the resource is not a data template, the as-cast leaves
            // ContentTemplate null.
            presenter.ContentTemplate = this.FindResource(templateKey) as IDataTemplate;
            return presenter;
        }

        /// <summary>
        /// Column 0 is fixed at 150 pixels and column 1 takes the remaining width. Callers must set
        /// column 1 on the editor beforehand, as every builder here does.
        /// </summary>
        private static Control BuildTitledRow(Control editor) {
            var grid = new Grid {
                Margin = new Avalonia.Thickness(0, 4, 0, 0),
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition {
                Width = new GridLength(150, GridUnitType.Pixel),
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition {
                Width = new GridLength(1, GridUnitType.Star),
            });

            var title = new TextBlock();
            grid.Children.Add(title);
            Grid.SetColumn(title, 0);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            // Wrapping keeps long titles inside the fixed 150-pixel column instead of clipping
            // them.
            title.TextWrapping = TextWrapping.Wrap;
            title.VerticalAlignment = VerticalAlignment.Center;

            grid.Children.Add(editor);
            return grid;
        }
    }
}
