/*
 * Builds in code the small controls that display list items in the schedule edit window. Each
 * static factory returns a new, unparented control tree. Its bindings name no source, so they
 * resolve against whatever DataContext the control inherits once placed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using IxleZo.Services.WindowOwner;

namespace IxleZo.Schedules.Views;

public partial class ScheduleEditV : Window , IWindowOwner
{
    public ScheduleEditV()
    {
        InitializeComponent();
    }

    private static Control BuildOrgNameItem()
    {
        var panel = new StackPanel();
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        // OneWay means the text follows OrgName changes but never writes back to it.
        text.Bind(TextBlock.TextProperty, new Binding("OrgName") { Mode = BindingMode.OneWay });
        panel.Children.Add(text);
        return panel;
    }

    private static Control BuildTitledContent()
    {
        var content = new ContentControl();
        // An empty-path Binding makes the inherited DataContext object itself the content.
        content.Bind(ContentControl.ContentProperty, new Binding());
        // The style targets ContentControl and sits in this control's own Styles, so it templates
        // this control and any ContentControl inside it. Each content object is then rendered
        // through BuildTitleItem, whose Title binding resolves against that object.
        var style = new Style(x => x.OfType<ContentControl>());
        style.Setters.Add(new Setter(ContentControl.ContentTemplateProperty,
            new FuncDataTemplate<object>((_, _) => BuildTitleItem())));
        content.Styles.Add(style);
        return content;
    }

    private static Control BuildTitleItem()
    {
        var panel = new StackPanel();
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        text.Bind(TextBlock.TextProperty, new Binding("Title") { Mode = BindingMode.OneWay });
        panel.Children.Add(text);
        return panel;
    }

    private static Control BuildNameCheckBox()
    {
        var checkBox = new CheckBox();
        // CheckBox.IsChecked binds TwoWay by default, so clicking writes the new state back to
        // IsChecked.
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked"));
        checkBox.Margin = new Thickness(0, 2, 0, 0);
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        label.TextWrapping = TextWrapping.Wrap;
        // The TextBlock label lets long names wrap instead of widening the check box.
        checkBox.Content = new ContentControl { Content = label };
        return checkBox;
    }

    private static Control BuildIndentedCheckBox()
    {
        var panel = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        var checkBox = new CheckBox();
        // Name is shown as plain content with no wrapping, unlike the other check box builders.
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Name"));
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked"));
        checkBox.Margin = new Thickness(0, 2, 0, 0);
        panel.Children.Add(checkBox);
        return panel;
    }

    private static Control BuildSubNameCheckBox()
    {
        var checkBox = new CheckBox();
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked"));
        checkBox.Margin = new Thickness(0, 2, 0, 0);
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        label.TextWrapping = TextWrapping.Wrap;
        checkBox.Content = new ContentControl { Content = label };
        return checkBox;
    }
}
