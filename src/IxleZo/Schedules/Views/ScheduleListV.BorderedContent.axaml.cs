/*
 * Builds control templates for ContentControls inside the ScheduleListV window. Each template is a
 * Border wrapping a ContentPresenter, and each is template-bound to the owning control's brush,
 * thickness, background, content, alignment and padding. All three static templates call the same
 * builder, so they yield identical trees. The builder runs again each time a template is applied,
 * so every control gets its own Border and presenter.
 */
using Avalonia;
using CerebellumRestLib.Endpoints.Classes;
using DesktopCoreLib.Extensions;
using DesktopCoreLib.Lib;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using System.Web;
using IxleZo.Services.WindowOwner;
using Mapsui.Layers;
using Microsoft.Extensions.DependencyInjection;
using PluginBase;
using System.Reactive.Subjects;

namespace IxleZo.Schedules.Views;

public partial class ScheduleListV : Window, IWindowOwner
{
    /// <summary>
    /// The owner argument is ignored; the built tree depends only on template bindings, which
    /// resolve against whichever control the template is applied to.
    /// </summary>
    private static readonly FuncControlTemplate<ContentControl> FirstBorderedContentTemplate =
        new((owner, scope) => BuildBorderedContent(scope));

    private static readonly FuncControlTemplate<ContentControl> SecondBorderedContentTemplate =
        new((owner, scope) => BuildBorderedContent(scope));

    private static readonly FuncControlTemplate<ContentControl> ThirdBorderedContentTemplate =
        new((owner, scope) => BuildBorderedContent(scope));

    private static Control BuildBorderedContent(INameScope scope)
    {
        var border = new Border { Name = "border" };
        // Registering each part in the template's name scope lets name lookups on the applied
        // template find it.
        scope.Register("border", border);
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));

        var contentPresenter = new ContentPresenter { Name = "contentPresenter" };
        border.Child = contentPresenter;
        scope.Register("contentPresenter", contentPresenter);
        contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        // Keeping the presenter unfocusable leaves keyboard focus with the templated control.
        contentPresenter.Focusable = false;
        contentPresenter.Bind(HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        // The control's Padding becomes the presenter's Margin, insetting content inside the
        // border.
        contentPresenter.Bind(MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        contentPresenter.RecognizesAccessKey = true;
        contentPresenter.Bind(VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

        return border;
    }
}
