/*
 * Turns a chord's key name and modifier flags into numeric Win32 virtual-key and modifier codes,
 * throwing HotkeyRegistrationException for any key it cannot map.
 */
using LorveTor.Core.Hotkeys;

namespace LorveTor.Hotkeys.Windows.Internal;

internal static class VirtualKeyMapper
{
    public static uint ToVirtualKey(string key)
    {
        // A single character is matched case-insensitively. Letters and digits map to their
        // uppercase ASCII codes, which equal their virtual-key codes, so 'a' gives 0x41. Any other
        // single character throws.
        if (key.Length == 1)
        {
            var ch = char.ToUpperInvariant(key[0]);
            if (ch is >= 'A' and <= 'Z')
            {
                return ch;
            }

            if (ch is >= '0' and <= '9')
            {
                return ch;
            }

            throw new HotkeyRegistrationException($"Unsupported key '{key}'.");
        }

        // Only an uppercase F followed by 1 to 24 is a function key: F5 gives 0x6F + 5 = 0x74. F25
        // or f5 fall through to the switch below and throw, since its names match
        // case-sensitively.
        if (key.StartsWith('F') && int.TryParse(key.AsSpan(1), out var fn) && fn is >= 1 and <= 24)
        {
            return (uint)(0x6F + fn); // VK_F1 = 0x70
        }

        return key switch
        {
            "Space" => 0x20,
            "Enter" => 0x0D,
            "Tab" => 0x09,
            "Escape" => 0x1B,
            "Backspace" => 0x08,
            "Delete" => 0x2E,
            "Insert" => 0x2D,
            "Home" => 0x24,
            "End" => 0x23,
            "PageUp" => 0x21,
            "PageDown" => 0x22,
            "Up" => 0x26,
            "Down" => 0x28,
            "Left" => 0x25,
            "Right" => 0x27,
            _ => throw new HotkeyRegistrationException($"Unsupported key '{key}'.")
        };
    }

    /// <summary>
    /// Each set modifier ORs in its MOD_ bit, so Ctrl+Shift gives 0x0002 | 0x0004 = 0x0006.
    /// </summary>
    public static uint ToModifiers(HotkeyChord chord)
    {
        uint modifiers = 0;
        if (chord.Alt)
        {
            modifiers |= 0x0001; // MOD_ALT
        }

        if (chord.Control)
        {
            modifiers |= 0x0002; // MOD_CONTROL
        }

        if (chord.Shift)
        {
            modifiers |= 0x0004; // MOD_SHIFT
        }

        if (chord.Windows)
        {
            modifiers |= 0x0008; // MOD_WIN
        }

        return modifiers;
    }
}
