/*
 * Builds a tray icon whose native menu drives the desktop shell: toggling dictation, stopping
 * listening, showing the main window, signing out and exiting. Start must run first, because it
 * stores the shell and the menu items in fields that Refresh and ShowListeningCommand need. On
 * each shell StateChanged, Refresh is posted to the UI thread. It updates the icon's visibility,
 * the On checkbox and its glyph, and the account label. While the shell is listening, it puts Stop
 * listening in place of On.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using IxleZo.Abstractions;

namespace IxleZo.Tray;

/// <summary>
/// Contributes a cross-platform notification area icon with toggle-dictation and logout.
/// </summary>
public sealed class TrayModule : IAppModule, IDesktopShellContributor
{
    private TrayIcon? _icon;
    private NativeMenu? _menu;
    private NativeMenuItem? _onItem;
    private NativeMenuItem? _stopItem;
    private NativeMenuItem? _emailItem;
    private IDesktopShell? _shell;
    /// <summary>
    /// True while Refresh writes menu state, so the On item's Click handler returns without
    /// toggling.
    /// </summary>
    private bool _updatingMenu;

    public string Name => "Tray";
    public bool HideMainWindowOnClose => true;

    public void Start(IDesktopShell shell)
    {
        _shell = shell;
        _onItem = new NativeMenuItem("On")
        {
            ToggleType = MenuItemToggleType.CheckBox,
            Icon = Glyph("mic-01")
        };
        _onItem.Click += (_, _) =>
        {
            if (_updatingMenu || _shell is null)
            {
                return;
            }

            // Reads the current state when the posted action runs and sets its opposite, so the
            // item acts as a toggle.
            Dispatcher.UIThread.Post(() => _shell.SetDictationEnabled(!_shell.IsDictationEnabled));
        };
        // Not added to the menu here; ShowListeningCommand puts it at On's position while
        // listening.
        _stopItem = new NativeMenuItem("Stop listening")
        {
            Icon = Glyph("mic-off-01")
        };
        _stopItem.Click += (_, _) => shell.StopListening();
        var settingsItem = new NativeMenuItem("Settings")
        {
            Icon = Glyph("settings-02")
        };
        settingsItem.Click += (_, _) => shell.ShowMainWindow();
        // Only a null email falls back to "Account" here; Refresh also treats blank or whitespace
        // emails as missing.
        _emailItem = new NativeMenuItem(shell.AccountEmail ?? "Account")
        {
            Icon = Glyph("user")
        };
        _emailItem.Click += (_, _) => shell.ShowMainWindow();
        var logoutItem = new NativeMenuItem("Logout")
        {
            Icon = Glyph("logout-01")
        };
        logoutItem.Click += (_, _) => shell.SignOut();
        var exitItem = new NativeMenuItem("Exit");
        exitItem.Click += (_, _) => shell.Exit();

        var menu = new NativeMenu();
        _menu = menu;
        menu.Add(_onItem);
        menu.Add(settingsItem);
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(_emailItem);
        menu.Add(logoutItem);
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(exitItem);

        // Hidden until the user is authenticated; Refresh keeps visibility in step with the shell.
        _icon = new TrayIcon
        {
            ToolTipText = shell.DisplayName,
            Menu = menu,
            IsVisible = shell.IsAuthenticated
        };
        try
        {
            using var stream = shell.OpenBrandingIcon();
            _icon.Icon = new WindowIcon(stream);
        }
        catch (Exception)
        {
            // A missing application icon is not fatal for the tray host.
        }

        _icon.Clicked += (_, _) => shell.ShowMainWindow();

        if (Application.Current is { } app)
        {
            // Skipped when no Application is running, in which case the icon is never attached to
            // an application.
            TrayIcon.SetIcons(app, new TrayIcons { _icon });
        }

        shell.StateChanged += (_, _) => Dispatcher.UIThread.Post(Refresh);
        // Applies the current shell state at once instead of waiting for the first StateChanged.
        Refresh();
    }

    private void Refresh()
    {
        if (_shell is null || _icon is null || _onItem is null || _emailItem is null)
        {
            return;
        }

        _icon.IsVisible = _shell.IsAuthenticated;
        _updatingMenu = true;
        _onItem.IsChecked = _shell.IsDictationEnabled;
        _onItem.Icon = Glyph(_shell.IsDictationEnabled ? "mic-01" : "mic-off-01");
        _emailItem.Header = string.IsNullOrWhiteSpace(_shell.AccountEmail) ? "Account" : _shell.AccountEmail;
        ShowListeningCommand(_shell.IsListening);
        _updatingMenu = false;
    }

    private void ShowListeningCommand(bool listening)
    {
        if (_menu is null || _onItem is null || _stopItem is null)
        {
            return;
        }

        // For example, listening=true makes Stop visible and On hidden; if Stop is already in the
        // menu, nothing changes.
        var visibleItem = listening ? _stopItem : _onItem;
        var hiddenItem = listening ? _onItem : _stopItem;
        if (_menu.Items.Contains(visibleItem))
        {
            return;
        }

        // The visible item takes the hidden item's slot, such as slot 0 for On. If the hidden item
        // is absent (IndexOf gives -1), it goes at the top.
        var index = _menu.Items.IndexOf(hiddenItem);
        if (index < 0)
        {
            index = 0;
        }

        if (_menu.Items.Contains(hiddenItem))
        {
            _menu.Items.Remove(hiddenItem);
        }

        _menu.Items.Insert(index, visibleItem);
    }

    internal static Bitmap? Glyph(string kind)
    {
        return TrayMenuGlyph.Create(kind);
    }
}
