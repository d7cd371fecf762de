/*
 * Builds the schedule edit window: it loads its XAML markup only outside design mode, and writes
 * debug trace lines on entering and leaving the constructor.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Diagnostics;

namespace IxleZo.Schedules.Views;

public partial class ScheduleEditV : Window, Services.WindowOwner.IWindowOwner
{
    public void AfterXamLoaded()
    {
        
    }

    
    
    public ScheduleEditV()
    {
        Debug.WriteLine($"Inside {this.GetType().FullName} {System.Reflection.MethodBase.GetCurrentMethod().Name}");
        
        // Skipped while the Avalonia designer previewer is running.
        if (Avalonia.Controls.Design.IsDesignMode == false)
        {
            AvaloniaXamlLoader.Load(this);    
        }
        Debug.WriteLine("Leaving " + System.Reflection.MethodInfo.GetCurrentMethod().Name);
    }
}
