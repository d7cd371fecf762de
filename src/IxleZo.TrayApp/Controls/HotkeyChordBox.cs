/*
 * A box that records a hotkey chord: click it, then press the combination. The pressed keys are
 * written as a chord ("Ctrl+Shift+F8") and parsed by HotkeyChord; a chord without Ctrl, Alt or
 * Shift, or one HotkeyChord refuses, leaves Chord as it was and says why in ValidationMessage.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using LorveTor.Core.Hotkeys;

namespace IxleZo.Controls;

public class HotkeyChordBox : TextBox
{
    public static readonly StyledProperty<string?> ChordProperty =
        AvaloniaProperty.Register<HotkeyChordBox, string?>(nameof(Chord), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<string> ValidationMessageProperty =
        AvaloniaProperty.Register<HotkeyChordBox, string>(nameof(ValidationMessage), string.Empty);

    static HotkeyChordBox()
    {
        ChordProperty.Changed.AddClassHandler<HotkeyChordBox>((box, _) => box.Text = box.Chord);
    }

    public HotkeyChordBox()
    {
        IsReadOnly = true;
        Watermark = "Press a key combination";
    }

    protected override Type StyleKeyOverride => typeof(TextBox);

    public string? Chord
    {
        get => GetValue(ChordProperty);
        set => SetValue(ChordProperty, value);
    }

    public string ValidationMessage
    {
        get => GetValue(ValidationMessageProperty);
        set => SetValue(ValidationMessageProperty, value);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        e.Handled = true;
        if (e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt
            or Key.LWin or Key.RWin or Key.None)
            return;

        var modifiers = e.KeyModifiers;
        if ((modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Shift)) == 0)
        {
            ValidationMessage = "Must include Ctrl, Alt or Shift.";
            return;
        }

        var parts = new List<string>();
        if (modifiers.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(KeyModifiers.Meta)) parts.Add("Win");
        parts.Add(KeyToken(e.Key));
        try
        {
            Chord = HotkeyChord.Parse(string.Join('+', parts)).Display;
            ValidationMessage = string.Empty;
        }
        catch (HotkeyRegistrationException ex)
        {
            ValidationMessage = ex.Message;
        }
    }

    /// <summary>Avalonia's key names where they differ from the chord's ("D1" is "1", "Next" is "PageDown").</summary>
    private static string KeyToken(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => ((char)('0' + (key - Key.NumPad0))).ToString(),
        Key.Next => "PageDown",
        Key.Prior => "PageUp",
        Key.Back => "Backspace",
        Key.Return => "Enter",
        _ => key.ToString(),
    };
}
