/*
 * Gives the schedule list window a parameterless constructor that only loads its markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using IxleZo.Services.WindowOwner;
using IxleZo.ViewModels;

namespace IxleZo.Schedules.Views
{
    /// <summary>
    /// Представление для показа списка графиков
    /// </summary>
    public partial class ScheduleListV : Window, IWindowOwner
    {
        public ScheduleListV()
        {
            // Builds the controls declared in the markup, so they exist before other code uses
            // them.
            InitializeComponent();
        }
    }
}
