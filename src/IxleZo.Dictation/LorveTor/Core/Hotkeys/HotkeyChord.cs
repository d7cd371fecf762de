/*
 * Parses a text hotkey into modifier flags, a normalized key and a canonical display string, and
 * compares chords by that display form. Parse splits on '+', sets a flag for each modifier token,
 * normalizes the single remaining key token and builds Display in a fixed modifier order. So "
 * ctrl + shift + f8 " and "Shift+Ctrl+F8" both yield "Ctrl+Shift+F8". Invalid input raises
 * HotkeyRegistrationException, which AreEquivalent turns into false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LorveTor.Core.Hotkeys;

/// <summary>
/// Parsed global hotkey chord (e.g. <c>F8</c>, <c>Ctrl+Shift+F8</c>).
/// </summary>
public sealed class HotkeyChord
{
    public bool Control { get; init; }

    public bool Shift { get; init; }

    public bool Alt { get; init; }

    public bool Windows { get; init; }

    /// <summary>Normalized primary key token (e.g. <c>F8</c>).</summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>User-visible form (e.g. <c>Ctrl+Shift+F8</c>).</summary>
    public string Display { get; init; } = string.Empty;

    /// <summary>
    /// Matched case-insensitively, with aliases mapping to one flag: Menu sets Alt and Win sets
    /// Windows.
    /// </summary>
    private static readonly HashSet<string> ModifierTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "Ctrl", "Control", "Shift", "Alt", "Menu", "Win", "Windows"
    };

    public static HotkeyChord Parse(string chord)
    {
        if (string.IsNullOrWhiteSpace(chord))
            throw new HotkeyRegistrationException("Hotkey chord is empty.");

        // Empty pieces are dropped and spaces trimmed, so "Ctrl++F8" and " Ctrl + F8 " both give
        // the two tokens Ctrl and F8.
        var parts = chord.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            throw new HotkeyRegistrationException("Hotkey chord is empty.");

        var control = false;
        var shift = false;
        var alt = false;
        var windows = false;
        string? key = null;

        foreach (var part in parts)
        {
            // Repeated modifiers are accepted and just set the same flag again.
            if (ModifierTokens.Contains(part))
            {
                switch (part.ToLowerInvariant())
                {
                    case "ctrl" or "control":
                        control = true;
                        break;
                    case "shift":
                        shift = true;
                        break;
                    case "menu" or "alt":
                        alt = true;
                        break;
                    case "windows" or "win":
                        windows = true;
                        break;
                }

                continue;
            }

            // Only one non-modifier token is allowed, so "Ctrl+A+B" throws here on B.
            if (key is not null)
            {
                throw new HotkeyRegistrationException(
                    $"Hotkey chord '{chord}' has multiple key tokens ('{key}' and '{part}').");
            }

            key = NormalizeKeyToken(part);
        }

        // A chord made only of modifiers, such as "Ctrl+Shift", ends with no key and is rejected.
        if (string.IsNullOrEmpty(key))
        {
            throw new HotkeyRegistrationException(
                $"Hotkey chord '{chord}' must include a key (e.g. F8, R, Space).");
        }

        var display = BuildDisplay(control, shift, alt, windows, key);

        return new HotkeyChord
        {
            Control = control,
            Shift = shift,
            Alt = alt,
            Windows = windows,
            Key = key,
            Display = display,
        };
    }

    private static string NormalizeKeyToken(string token)
    {
        // Single characters are uppercased: "r" becomes "R" and "1" stays "1".
        if (token.Length == 1)
            return token.ToUpperInvariant();

        // The prefix check is case-sensitive, and the number is reformatted, so "F08" becomes
        // "F8". Lowercase "f8" skips this branch but still ends as "F8" through the default case.
        // Numbers outside 1 to 24 fall through, so "F25" stays "F25".
        if (token.StartsWith('F') && int.TryParse(token.AsSpan(1), out var fn) && fn is >= 1 and <= 24)
            return $"F{fn}";

        // Known names get fixed casing. Other tokens that start with a letter are fully
        // uppercased, so "numlock" becomes "NUMLOCK", and the rest are kept as typed.
        return token.ToLowerInvariant() switch
        {
            "space" => "Space",
            "enter" or "return" => "Enter",
            "tab" => "Tab",
            "escape" or "esc" => "Escape",
            "backspace" => "Backspace",
            "delete" or "del" => "Delete",
            "insert" or "ins" => "Insert",
            "home" => "Home",
            "end" => "End",
            "pageup" => "PageUp",
            "pagedown" => "PageDown",
            "up" => "Up",
            "down" => "Down",
            "left" => "Left",
            "right" => "Right",
            _ => char.IsLetter(token[0]) ? token.ToUpperInvariant() : token,
        };
    }

    /// <summary>
    /// Modifiers always come out in the order Ctrl, Shift, Alt, Win whatever the input order, which
    /// is what lets Display serve for equality.
    /// </summary>
    private static string BuildDisplay(bool control, bool shift, bool alt, bool windows, string key)
    {
        var sb = new StringBuilder();
        if (control) Append(sb, "Ctrl");
        if (shift) Append(sb, "Shift");
        if (alt) Append(sb, "Alt");
        if (windows) Append(sb, "Win");
        Append(sb, key);
        return sb.ToString();
    }

    /// <summary>
    /// Blank or unparsable input on either side counts as not equivalent, so a missing binding
    /// never conflicts.
    /// </summary>
    public static bool AreEquivalent(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;

        try
        {
            return string.Equals(
                Parse(left).Display,
                Parse(right).Display,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (HotkeyRegistrationException)
        {
            return false;
        }
    }

    private static void Append(StringBuilder sb, string part)
    {
        if (sb.Length > 0)
            sb.Append('+');
        sb.Append(part);
    }
}
