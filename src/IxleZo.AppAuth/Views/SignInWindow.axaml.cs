/*
 * Code-behind for the sign-in dialog. Cancel closes with false. Confirm checks that both fields
 * are filled, then closes with true at once if no Authenticate callback is set; otherwise it
 * awaits the callback while IsBusy disables the inputs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using IxleZo.AppAuth.ViewModels;

namespace IxleZo.AppAuth.Views;

public partial class SignInWindow : Window
{
    public SignInWindow()
    {
        InitializeComponent();
    }

    public Func<SignInViewModel, Task<bool>>? Authenticate { get; set; }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    private async void OnConfirm(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SignInViewModel vm)
        {
            Close(false);
            return;
        }

        if (string.IsNullOrWhiteSpace(vm.Email) || string.IsNullOrWhiteSpace(vm.Password))
        {
            vm.Error = "Email and password are required.";
            return;
        }

        if (Authenticate is null)
        {
            Close(true);
            return;
        }

        vm.Error = string.Empty;
        vm.IsBusy = true;
        try
        {
            var ok = await Authenticate(vm);
            // A false result keeps the dialog open, with Error left empty unless the callback set
            // it on the view model.
            if (ok) Close(true);
        }
        catch (Exception ex)
        {
            vm.Error = ex.Message;
        }
        finally
        {
            vm.IsBusy = false;
        }
    }
}
