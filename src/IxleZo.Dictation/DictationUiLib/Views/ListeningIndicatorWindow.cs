/*
 * Builds a borderless, always-on-top, click-through overlay that shows a title, an optional stop
 * hint, one horizontal bar and an optional partial transcript. The single bar serves two modes. In
 * listening mode it shows microphone level in green. Once SetStatus is given a progress value, it
 * switches to progress mode, turns the bar and frame amber and ignores level updates.
 * SetListeningMode, SetStopping and ResetInputLevel leave progress mode and restore the green
 * frame. The window height grows with the length of the partial transcript, within fixed limits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;

namespace DictationUiLib.Views;

internal sealed class ListeningIndicatorWindow : Window
{
    private const double BaseHeight = 140;
    private const double BarHeight = 7;
    private const string IconFontFile = "avares://IxleZo/Assets/Icons/Fonts/HugeIcons/hgi-stroke-rounded.ttf";
    private readonly TextBlock _titleText;
    private readonly TextBlock _hintText;
    private readonly Border _levelTrack;
    private readonly Border _levelFill;
    private readonly TextBlock _partialText;
    /// <summary>
    /// Set only when SetStatus receives a progress value; while it is true, SetInputLevel returns
    /// early so microphone level cannot overwrite the progress fill.
    /// </summary>
    private bool _progressMode;

    public ListeningIndicatorWindow()
    {
        Title = string.Empty;
        Width = 420;
        Height = BaseHeight;
        MinWidth = 240;
        MinHeight = BaseHeight;
        MaxWidth = 520;
        CanResize = false;
        ShowInTaskbar = false;
        WindowDecorations = WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        // The window is not activated, not focusable and not hit-testable, so showing it leaves
        // keyboard focus and clicks with the window the user is typing into.
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;
        Background = Brushes.Transparent;

        var icon = new TextBlock
        {
            Text = char.ConvertFromUtf32(0xF211C),
            // The icon font ships with the app (assembly IxleZo). Avalonia throws when a font family
            // cannot be made, so without the file the default font keeps the overlay opening.
            FontFamily = AssetLoader.Exists(new Uri(IconFontFile))
                ? new FontFamily(IconFontFile + "#Hugeicons Stroke Rounded")
                : FontFamily.Default,
            FontSize = 22,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        };

        _titleText = new TextBlock
        {
            Text = "Listening…",
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        };

        _hintText = new TextBlock
        {
            Text = string.Empty,
            FontSize = 14,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            IsVisible = false,
        };

        var headerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8,
            Children = { icon, _titleText }
        };

        // The fill starts at zero width and is left-aligned inside the stretched track, so its
        // Width alone expresses the level or progress.
        _levelFill = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(180, 140, 220, 160)),
            CornerRadius = new CornerRadius(BarHeight / 2),
            Height = BarHeight,
            Width = 0,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        _levelTrack = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(90, 0, 40, 20)),
            CornerRadius = new CornerRadius(BarHeight / 2),
            Height = BarHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = _levelFill
        };

        _partialText = new TextBlock
        {
            Text = string.Empty,
            FontSize = 14,
            Foreground = Brushes.White,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsVisible = false
        };

        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(250, 30, 120, 60)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(255, 120, 255, 160)),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20, 14),
            Child = new StackPanel
            {
                Spacing = 8,
                Children = { headerRow, _hintText, _levelTrack, _partialText }
            }
        };
    }

    public void SetStopHint(string hint)
    {
        // A null or whitespace-only hint hides the row entirely rather than leaving an empty gap
        // in the stack.
        var text = string.IsNullOrWhiteSpace(hint) ? string.Empty : hint.Trim();
        _hintText.Text = text;
        _hintText.IsVisible = text.Length > 0;
    }

    public void SetPartialTranscript(string partial)
    {
        if (string.IsNullOrWhiteSpace(partial))
        {
            _partialText.Text = string.Empty;
            _partialText.IsVisible = false;
            Height = BaseHeight;
            return;
        }

        _partialText.Text = partial.Trim();
        _partialText.IsVisible = true;
        // The window grows by one pixel per three characters above 88, clamped between BaseHeight
        // and 236, using the untrimmed length. For example, 300 characters gives 88 + 100 = 188,
        // while 30 characters gives 98, which is raised to 140.
        Height = Math.Min(236, Math.Max(BaseHeight, 88 + partial.Length / 3));
    }

    public void SetStatus(string title, double? progress01 = null)
    {
        _titleText.Text = string.IsNullOrWhiteSpace(title) ? "Listening…" : title.Trim();
        // Without a progress value only the title changes; the current mode, bar and frame colours
        // are left as they were.
        if (progress01 is { } p)
        {
            _progressMode = true;
            SetProgressBar(p);
        }
    }

    public void SetListeningMode()
    {
        _progressMode = false;
        _titleText.Text = "Listening…";
        RestoreListeningChrome();
        SetBarFill(0f, micColors: true);
    }

    public void SetStopping()
    {
        _progressMode = false;
        _titleText.Text = "Stopping…";
        RestoreListeningChrome();
        SetBarFill(0f, micColors: true);
    }

    public void SetInputLevel(float level01)
    {
        if (_progressMode)
        {
            return;
        }

        level01 = Math.Clamp(level01, 0f, 1f);
        SetBarFill(level01, micColors: true);
    }

    public void ResetInputLevel()
    {
        // Leaving progress mode here also restores the green frame that the amber progress fill
        // had replaced.
        if (_progressMode)
        {
            _progressMode = false;
            RestoreListeningChrome();
        }

        SetBarFill(0f, micColors: true);
    }

    private void SetProgressBar(double progress01)
    {
        progress01 = Math.Clamp(progress01, 0, 1);
        SetBarFill((float)progress01, micColors: false);
    }

    private void SetBarFill(float fill01, bool micColors)
    {
        const double padding = 44;
        // Bounds is zero before the first layout pass, so the requested Width is used instead. The
        // 44 subtracted equals the border's 20 + 20 horizontal padding plus its 2 + 2 thickness.
        // For a 420-wide window that has not yet been laid out, a fill of 0.5 gives (420 - 44) *
        // 0.5 = 188.
        var trackWidth = Math.Max(0, Bounds.Width - padding);
        if (trackWidth <= 0)
        {
            trackWidth = Width - padding;
        }

        _levelFill.Width = trackWidth * fill01;

        if (micColors)
        {
            // Dim accent when mic is silent; bright accent when input is detected.
            _levelFill.Background = fill01 < 0.05f
                ? new SolidColorBrush(Color.FromArgb(160, 90, 160, 110))
                : new SolidColorBrush(Color.FromArgb(230, 160, 255, 180));
        }
        else
        {
            // Progress accent — warm colors
            _levelFill.Background = new SolidColorBrush(Color.FromArgb(230, 255, 200, 80));
            // Progress colours also repaint the outer frame amber. It stays amber until
            // RestoreListeningChrome runs from SetListeningMode, SetStopping or ResetInputLevel.
            Background = Brushes.Transparent;
            if (Content is Border border)
            {
                border.Background = new SolidColorBrush(Color.FromArgb(250, 90, 70, 20));
                border.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 255, 200, 80));
            }
        }
    }

    private void RestoreListeningChrome()
    {
        // Rebuilds the same green brushes the constructor used, so the frame returns to its
        // initial look.
        if (Content is Border border)
        {
            border.Background = new SolidColorBrush(Color.FromArgb(250, 30, 120, 60));
            border.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 120, 255, 160));
        }
    }
}
