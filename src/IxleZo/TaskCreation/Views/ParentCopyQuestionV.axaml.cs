using Avalonia.Controls;

namespace IxleZo.TaskCreation.Views
{
    /// <summary>Asks what a subtask copies from its parent task.</summary>
    public partial class ParentCopyQuestionV : Window
    {
        public ParentCopyQuestionV()
        {
            InitializeComponent();
        }
    }
}
