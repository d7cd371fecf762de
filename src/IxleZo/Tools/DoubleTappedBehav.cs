using System.Windows.Input;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace IxleZo.Tools;

/// <summary>
/// Runs a command when the control is double-tapped (attached Command and CommandParameter).
/// </summary>
public class DoubleTappedBehav : AvaloniaObject
{
    public static readonly AttachedProperty<ICommand> CommandProperty =
        AvaloniaProperty.RegisterAttached<DoubleTappedBehav, Interactive, ICommand>("Command");

    public static readonly AttachedProperty<object> CommandParameterProperty =
        AvaloniaProperty.RegisterAttached<DoubleTappedBehav, Interactive, object>("CommandParameter");

    static DoubleTappedBehav()
    {
        CommandProperty.Changed.AddClassHandler<Interactive>((control, e) =>
        {
            control.RemoveHandler(InputElement.DoubleTappedEvent, OnDoubleTapped);
            if (e.NewValue is ICommand)
                control.AddHandler(InputElement.DoubleTappedEvent, OnDoubleTapped);
        });
    }

    private static void OnDoubleTapped(object sender, TappedEventArgs e)
    {
        var control = (Interactive)sender;
        var command = GetCommand(control);
        var parameter = GetCommandParameter(control);
        if (command != null && command.CanExecute(parameter))
            command.Execute(parameter);
    }

    public static ICommand GetCommand(AvaloniaObject element) => element.GetValue(CommandProperty);

    public static void SetCommand(AvaloniaObject element, ICommand value) => element.SetValue(CommandProperty, value);

    public static object GetCommandParameter(AvaloniaObject element) => element.GetValue(CommandParameterProperty);

    public static void SetCommandParameter(AvaloniaObject element, object value) => element.SetValue(CommandParameterProperty, value);
}
