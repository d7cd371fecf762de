/*
 * Builds three static cell templates that show a bound value as text wrapping within 200 pixels.
 * Each field calls the same factory, so the templates are separate instances with identical
 * settings.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using CerebellumRestLib;
using IxleZo.LayersDataEdit.ViewModels;
using DesktopCoreLib.Services.Abstract;

namespace IxleZo.LayersDataEdit.Views
{
    public partial class PreviewTableV : Window, IExportFieldsService
    {
        private static readonly IDataTemplate WrappedTextTemplateFirst = CreateWrappedTextTemplate();
        private static readonly IDataTemplate WrappedTextTemplateSecond = CreateWrappedTextTemplate();
        private static readonly IDataTemplate WrappedTextTemplateThird = CreateWrappedTextTemplate();

        private static IDataTemplate CreateWrappedTextTemplate()
        {
            // A Binding with no path binds Text to the control's data context itself, the item
            // being shown.
            return new FuncDataTemplate<object>((value, scope) => new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 200d,
                [!TextBlock.TextProperty] = new Binding()
            });
        }
    }
}
