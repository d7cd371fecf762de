/*
 * Shows a sign-in gate whose Login button awaits the module's SignInAsync with a per-attempt
 * cancellation token, and Cancel, Exit or closing the window cancel that token. While a sign-in is
 * pending, SetWaiting disables Login and Exit and shows Cancel. A successful sign-in sets
 * _succeeded and closes the window. Any other close, or the Exit button, calls the module's
 * ExitFromGate, and the _succeeded and _exiting flags keep OnClosing from calling it a second
 * time.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace IxleZo.PortalAuth;

internal sealed class SignInGateWindow : Window
{
    private const string IconFont = "avares://IxleZo/Assets/Icons/Fonts/HugeIcons/hgi-stroke-rounded.ttf#Hugeicons Stroke Rounded";
    private readonly PortalAuthModule _module;
    private readonly TextBlock _detail;
    private readonly Button _login;
    private readonly Button _cancel;
    private readonly Button _exit;
    /// <summary>
    /// Replaced on each Login click; stays null until the first attempt, hence the null-conditional
    /// cancels below.
    /// </summary>
    private CancellationTokenSource? _loginCts;
    private bool _succeeded;
    private bool _exiting;

    public SignInGateWindow(PortalAuthModule module, string displayName)
    {
        _module = module;
        Title = displayName;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;

        TextBlock heading = Body(
            "Sign in to use " + displayName + ".", 18, FontWeight.SemiBold, "TextPrimaryBrush");
        _detail = Body(
            "Dictation stays off until you sign in with the portal.", 14, FontWeight.Normal, "TextSecondaryBrush");

        _login = ActionButton("Login", 991219, OnLogin);
        _login.Classes.Add("brand");
        _cancel = ActionButton("Cancel", 989372, OnCancel);
        // Cancel is only meaningful while a sign-in is pending, so SetWaiting shows it then.
        _cancel.IsVisible = false;
        _exit = ActionButton("Exit", 991227, OnExit);

        Border panel = new Border
        {
            Padding = new Thickness(28),
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    heading,
                    _detail,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { _login, _cancel, _exit },
                    },
                },
            },
        };

        panel.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AppBackgroundBrush"));
        Content = panel;
        Closing += OnClosing;
    }

    /// <summary>
    /// Cancellation is swallowed here, but any other exception from SignInAsync leaves this async
    /// void handler after the finally block, skipping the authentication check.
    /// </summary>
    private async void OnLogin(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _loginCts = new CancellationTokenSource();
        SetWaiting(true);
        try
        {
            await _module.SignInAsync(_loginCts.Token);
        }
        catch (OperationCanceledException)
        {
            // User cancelled the browser login.
        }
        finally
        {
            // Restores the buttons on every outcome; when the module has no gate message this also
            // puts back the default text.
            SetWaiting(false);
        }

        if (_module.IsAuthenticated)
        {
            // Must be set before Close so OnClosing treats the close as a success and does not
            // call ExitFromGate.
            _succeeded = true;
            Close();
            return;
        }

        // A blank message leaves whatever text SetWaiting(false) just set.
        if (!string.IsNullOrWhiteSpace(_module.GateMessage))
        {
            _detail.Text = _module.GateMessage;
        }
    }

    private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _loginCts?.Cancel();
    }

    private void OnExit(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Set before ExitFromGate so that, if that call closes this window, OnClosing returns
        // without calling it again.
        _exiting = true;
        _loginCts?.Cancel();
        _module.ExitFromGate();
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Any close stops a pending browser sign-in, including the close that follows a success,
        // where the attempt has already finished.
        _loginCts?.Cancel();
        if (_succeeded || _exiting)
        {
            return;
        }

        // A close that is neither a success nor an explicit exit, such as the title-bar button,
        // still ends the app through the gate. The flag guards against a second call.
        _exiting = true;
        _module.ExitFromGate();
    }

    private void SetWaiting(bool waiting)
    {
        _login.IsEnabled = !waiting;
        _cancel.IsVisible = waiting;
        _exit.IsEnabled = !waiting;
        if (waiting)
        {
            _detail.Text = "Complete sign-in in the browser. Cancel returns here without signing in.";
        }
        else if (!_module.IsAuthenticated && string.IsNullOrWhiteSpace(_module.GateMessage))
        {
            _detail.Text = "Dictation stays off until you sign in with the portal.";
        }
    }

    /// <summary>
    /// Lets the owner mark an exit begun elsewhere, so a later close does not call ExitFromGate.
    /// </summary>
    internal void ExitFromOutside()
    {
        _exiting = true;
    }

    private static TextBlock Body(string text, double size, FontWeight weight, string foregroundKey)
    {
        TextBlock tb = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap };
        // A dynamic resource binding, so the brush updates when the resource under that key
        // changes.
        tb.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(foregroundKey));
        return tb;
    }

    private static Button ActionButton(string label, int glyph, EventHandler<Avalonia.Interactivity.RoutedEventArgs> click)
    {
        Button button = new Button();
        button.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    // The code point is drawn in the icon font. ConvertFromUtf32 throws for
                    // surrogate or out-of-range values.
                    Text = char.ConvertFromUtf32(glyph),
                    FontFamily = new FontFamily(IconFont),
                    FontSize = 16,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center },
            },
        };
        button.Click += click;
        return button;
    }
}
