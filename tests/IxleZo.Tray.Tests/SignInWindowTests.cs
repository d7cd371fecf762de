using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using IxleZo.AppAuth.ViewModels;
using IxleZo.AppAuth.Views;
using Xunit;

namespace IxleZo.Tray.Tests;

public class SignInWindowTests
{
    private static void ClickSignIn(SignInWindow window) =>
        window.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Sign in"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void Confirm_with_a_blank_field_sets_the_error_and_stays_open()
    {
        var called = false;
        var vm = new SignInViewModel { Email = "user@example.com" };
        var window = new SignInWindow { DataContext = vm, Authenticate = _ => { called = true; return Task.FromResult(true); } };
        window.Show();

        ClickSignIn(window);

        Assert.Equal("Email and password are required.", vm.Error);
        Assert.False(called);
        Assert.True(window.IsVisible);
    }

    [AvaloniaFact]
    public void Confirm_with_both_fields_calls_Authenticate_and_closes_on_success()
    {
        SignInViewModel? seen = null;
        var vm = new SignInViewModel { Email = "user@example.com", Password = "secret" };
        var window = new SignInWindow { DataContext = vm, Authenticate = v => { seen = v; return Task.FromResult(true); } };
        window.Show();

        ClickSignIn(window);

        Assert.Same(vm, seen);
        Assert.False(window.IsVisible);
    }
}
