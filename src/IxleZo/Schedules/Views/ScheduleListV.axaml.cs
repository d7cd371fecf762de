/*
 * Avalonia window listing schedules, with every list item drawn by BuildScheduleItem and itself
 * returned as the owner window.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using IxleZo.Services.WindowOwner;

namespace IxleZo.Schedules.Views
{
    public partial class ScheduleListV : Window, IWindowOwner
    {
        public ScheduleListV()
        {
            // Must run first: it loads the XAML and sets SchedulesList, which the template
            // assignment below needs.
            this.InitializeComponent();
            this.Icon = new WindowIcon(App.BrandProperties.AppIcon);
            // The schedule card (BuildScheduleItem) is the list's item template.
            SchedulesList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildScheduleItem());
        }

        public Window GetWindow()
        {
            return this;
        }
    }
}
