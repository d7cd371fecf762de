/*
 * Bound state for the sign-in dialog; the toolkit generates change-notifying properties from these
 * fields, which start empty or false.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace IxleZo.AppAuth.ViewModels;

public sealed partial class SignInViewModel : ObservableObject
{
    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _error = string.Empty;

    [ObservableProperty]
    private bool _isBusy;
}
