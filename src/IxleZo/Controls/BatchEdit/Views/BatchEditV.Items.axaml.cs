using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using IxleZo.Models.TaskModels.CustomFields;

namespace IxleZo.Controls.BatchEdit.Views
{
    /// <summary>
    /// The item templates and panels PopulateLayout names: one text line per dictionary entry, and
    /// per custom field a check box with the field's editor (BuildValueEditor picks it by the field's type).
    /// </summary>
    public partial class BatchEditV
    {
        private static Control BuildNameItem(string path)
        {
            var textBlock = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            textBlock.Bind(TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.OneWay });
            return textBlock;
        }

        private static Control BuildStageItem() => BuildNameItem("Name");
        private static Control BuildPriorityItem() => BuildNameItem("Name");
        private static Control BuildWorkTypeItem() => BuildNameItem("Name");
        private static Control BuildStadiumItem() => BuildNameItem("Name");
        private static Control BuildOrganisationItem() => BuildNameItem("OrgName");
        private static Control BuildPerformerItem() => BuildNameItem("FIO");

        private static Panel BuildStageItemsPanel() => new StackPanel();
        private static Panel BuildPriorityItemsPanel() => new StackPanel();
        private static Panel BuildWorkTypeItemsPanel() => new StackPanel();
        private static Panel BuildStadiumItemsPanel() => new StackPanel();
        private static Panel BuildOrganisationItemsPanel() => new StackPanel();
        private static Panel BuildPerformerItemsPanel() => new StackPanel();
        private static Panel BuildCustomFieldsItemsPanel() => new StackPanel();

        /// <summary>
        /// One Checkable&lt;CustomFieldValueM&gt;: the check box marks the field for change, the editor below
        /// edits Data.Value.
        /// </summary>
        private Control BuildCustomFieldItem()
        {
            var panel = new StackPanel { Margin = new Thickness(0, 5, 0, 0) };
            var checkBox = new CheckBox();
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
            checkBox.Bind(ContentControl.ContentProperty, new Binding("Data.CustomField.NameRus") { Mode = BindingMode.OneWay });
            panel.Children.Add(checkBox);

            var editor = new ContentControl
            {
                Margin = new Thickness(0, 2, 0, 0),
                ContentTemplate = new FuncDataTemplate<CustomFieldValueM>((field, _) => BuildValueEditor(field))
            };
            editor.Bind(ContentControl.ContentProperty, new Binding("Data"));
            editor.Bind(IsEnabledProperty, new Binding("IsChecked"));
            panel.Children.Add(editor);

            var error = new TextBlock { Foreground = Avalonia.Media.Brushes.Red, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            error.Bind(TextBlock.TextProperty, new Binding("Data.Error") { Mode = BindingMode.OneWay });
            panel.Children.Add(error);
            return panel;
        }

        private Control BuildValueEditor(CustomFieldValueM field) => field switch
        {
            TelephoneCustomFieldValueM => BuildPhoneValueEditor(),
            TextCustomFieldValueM => BuildMultilineTextValueEditor(),
            StringCustomFieldValueM => BuildTextValueEditor(),
            IntCustomFieldValueM or FloatCustomFieldValueM => BuildNumberValueEditor(),
            DateOnlyCustomFieldValueM => BuildDateValueEditor(),
            DateCustomFieldValueM => BuildDateTimeValueEditor(),
            ListCustomFieldValueM => BuildListValueEditor(),
            BoolCustomFieldValueM => BuildBooleanValueEditor(),
            DataTableCustomFieldValueM => BuildLayerObjectFieldTemplate(),
            _ => BuildDefaultValueEditor()
        };

        private static Control BuildValueItemTemplate() => (Control)XamlClosure_3.Build_28(null);
    }
}
