/*
 * Fills the window title, heading and version text from the given values, and raises
 * DismissRequested on any left-button press in the window; closing the window is left to
 * subscribers.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using IxleZo.Services;

namespace IxleZo.Views;

public partial class SplashWindow : Window
{
    public static readonly TimeSpan DisplayTime = TimeSpan.FromSeconds(3);

    public SplashWindow()
        : this(AppIdentity.Current.DisplayName, AppRuntime.Detect().VersionLabel)
    {
    }

    public SplashWindow(string appName, string versionLabel)
    {
        InitializeComponent();

        Title = appName;
        TitleText.Text = appName;
        VersionText.Text = versionLabel;

        // Setting handledEventsToo lets presses that child controls already handled still reach
        // the dismiss check.
        AddHandler(PointerPressedEvent, OnPointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    public event EventHandler? DismissRequested;

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        // Right and middle presses dismiss nothing.
        if (!point.Properties.IsLeftButtonPressed)
            return;

        DismissRequested?.Invoke(this, EventArgs.Empty);
    }
}
