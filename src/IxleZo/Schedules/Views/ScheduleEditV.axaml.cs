/*
 * Creates a window that gives both its lists the same item template and returns itself as the
 * owning window.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using IxleZo.Services.WindowOwner;

namespace IxleZo.Schedules.Views
{

    public partial class ScheduleEditV : Window, IWindowOwner
    {
        public ScheduleEditV()
        {
            // This must run before TemplatesList and TasksList are used below.
            InitializeComponent();
            // Template and task cards: the job card of XamlClosure_42.
            var card = new FuncDataTemplate<object>((_, _) => (Control)XamlClosure_42.Build_15(null));
            TemplatesList.ItemTemplate = card;
            TasksList.ItemTemplate = card;
        }

        public Window GetWindow()
        {
            return this;
        }
    }

}
