// macOS only: cannot run on Linux; written from its callers so the dictation library compiles whole.
using LorveTor.Core.Hotkeys;

namespace LorveTor.Hotkeys.MacOs;

/// <summary>macOS virtual key codes (kVK_*) and Carbon modifier bits for a <see cref="HotkeyChord"/>.</summary>
internal static class MacKeyCodes
{
    private const uint CmdKey = 0x0100, ShiftKey = 0x0200, OptionKey = 0x0800, ControlKey = 0x1000;

    public static bool TryGet(HotkeyChord chord, out uint keyCode, out uint modifiers)
    {
        modifiers = (chord.Windows ? CmdKey : 0) | (chord.Shift ? ShiftKey : 0) |
                    (chord.Alt ? OptionKey : 0) | (chord.Control ? ControlKey : 0);
        return Codes.TryGetValue(chord.Key, out keyCode);
    }

    private static readonly Dictionary<string, uint> Codes = new(StringComparer.Ordinal)
    {
        ["A"] = 0, ["S"] = 1, ["D"] = 2, ["F"] = 3, ["H"] = 4, ["G"] = 5, ["Z"] = 6, ["X"] = 7, ["C"] = 8,
        ["V"] = 9, ["B"] = 11, ["Q"] = 12, ["W"] = 13, ["E"] = 14, ["R"] = 15, ["Y"] = 16, ["T"] = 17,
        ["1"] = 18, ["2"] = 19, ["3"] = 20, ["4"] = 21, ["6"] = 22, ["5"] = 23, ["9"] = 25, ["7"] = 26,
        ["8"] = 28, ["0"] = 29, ["O"] = 31, ["U"] = 32, ["I"] = 34, ["P"] = 35, ["L"] = 37, ["J"] = 38,
        ["K"] = 40, ["N"] = 45, ["M"] = 46,
        ["Enter"] = 36, ["Tab"] = 48, ["Space"] = 49, ["Backspace"] = 51, ["Escape"] = 53,
        ["Home"] = 115, ["PageUp"] = 116, ["Delete"] = 117, ["End"] = 119, ["PageDown"] = 121,
        ["Left"] = 123, ["Right"] = 124, ["Down"] = 125, ["Up"] = 126,
        ["F1"] = 122, ["F2"] = 120, ["F3"] = 99, ["F4"] = 118, ["F5"] = 96, ["F6"] = 97, ["F7"] = 98,
        ["F8"] = 100, ["F9"] = 101, ["F10"] = 109, ["F11"] = 103, ["F12"] = 111, ["F13"] = 105,
        ["F14"] = 107, ["F15"] = 113, ["F16"] = 106, ["F17"] = 64, ["F18"] = 79, ["F19"] = 80, ["F20"] = 90,
    };
}
