using LorveTor.Core.Hotkeys;

namespace LorveTor.Hotkeys.Linux;

/// <summary>
/// X11 keysym numbers for the keys <see cref="HotkeyChord"/> can name. Letters and digits use
/// their ASCII code (X11 defines keysyms in Latin-1/ASCII where they overlap).
/// </summary>
internal static class X11KeySymbols
{
    public const uint ShiftMask = 1 << 0;
    public const uint LockMask = 1 << 1;
    public const uint ControlMask = 1 << 2;
    public const uint Mod1Mask = 1 << 3;
    public const uint Mod2Mask = 1 << 4;
    public const uint Mod4Mask = 1 << 6;

    public static uint Modifiers(HotkeyChord chord)
    {
        uint modifiers = 0;
        if (chord.Shift)
            modifiers |= ShiftMask;
        if (chord.Control)
            modifiers |= ControlMask;
        if (chord.Alt)
            modifiers |= Mod1Mask;
        if (chord.Windows)
            modifiers |= Mod4Mask;
        return modifiers;
    }

    /// <summary>Keysym for a <see cref="HotkeyChord.Key"/> token, or false if X has no such key.</summary>
    public static bool TryGetKeySym(string key, out ulong keySym)
    {
        if (key.Length == 1 && char.IsAsciiLetterOrDigit(key[0]))
        {
            // Lowercase: Shift is tracked as its own modifier bit, so the bare key has to produce
            // the unshifted key.
            keySym = char.ToLowerInvariant(key[0]);
            return true;
        }

        return Named.TryGetValue(key, out keySym);
    }

    private static readonly Dictionary<string, ulong> Named = new(StringComparer.Ordinal)
    {
        ["Space"] = 0x0020,
        ["Enter"] = 0xFF0D,
        ["Tab"] = 0xFF09,
        ["Escape"] = 0xFF1B,
        ["Backspace"] = 0xFF08,
        ["Delete"] = 0xFFFF,
        ["Left"] = 0xFF51,
        ["Up"] = 0xFF52,
        ["Right"] = 0xFF53,
        ["Down"] = 0xFF54,
        ["Home"] = 0xFF50,
        ["End"] = 0xFF57,
        ["PageUp"] = 0xFF55,
        ["PageDown"] = 0xFF56,
        ["F1"] = 0xFFBE,
        ["F2"] = 0xFFBF,
        ["F3"] = 0xFFC0,
        ["F4"] = 0xFFC1,
        ["F5"] = 0xFFC2,
        ["F6"] = 0xFFC3,
        ["F7"] = 0xFFC4,
        ["F8"] = 0xFFC5,
        ["F9"] = 0xFFC6,
        ["F10"] = 0xFFC7,
        ["F11"] = 0xFFC8,
        ["F12"] = 0xFFC9,
        ["F13"] = 0xFFCA,
        ["F14"] = 0xFFCB,
        ["F15"] = 0xFFCC,
        ["F16"] = 0xFFCD,
        ["F17"] = 0xFFCE,
        ["F18"] = 0xFFCF,
        ["F19"] = 0xFFD0,
        ["F20"] = 0xFFD1
    };
}
