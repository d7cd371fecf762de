using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using IxleZo.Services.WindowOwner;

namespace IxleZo.TaskCreation.Views
{
    /// <summary>The create-task dialog; it owns the dialogs its view model opens.</summary>
    public partial class TaskCreationV : Window, IWindowOwner
    {
        public TaskCreationV()
        {
            InitializeComponent();
        }

        public Window GetWindow() => this;
    }
}
