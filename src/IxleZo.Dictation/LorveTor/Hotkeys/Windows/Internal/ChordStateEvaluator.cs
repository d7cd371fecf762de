/*
 * Decides whether every modifier and the main key of a hotkey chord are held, polling each key
 * through GetAsyncKeyState. When the caller passes the key event being handled, that event's up or
 * down state is used for the key it reports, and the polled value is used for every other key.
 */
using LorveTor.Core.Hotkeys;

namespace LorveTor.Hotkeys.Windows.Internal;

internal static class ChordStateEvaluator
{
    /// <summary>
    /// Modifiers are checked in the order Control, Shift, Alt, Windows, and the first one that is
    /// required but not held returns false. Modifiers the chord does not require are never checked,
    /// so extra held keys do not block a match. Example: for Ctrl+A with eventVirtualKey 0x41 and
    /// eventIsKeyDown false, Control is polled and A reports released, so the result is false.
    /// </summary>
    public static bool IsChordPressed(
        HotkeyChord chord,
        uint eventVirtualKey = 0,
        bool? eventIsKeyDown = null)
    {
        if (chord.Control && !IsModifierPressed(
                0x11, // VK_CONTROL
                eventVirtualKey,
                eventIsKeyDown,
                IsControlKey))
        {
            return false;
        }

        if (chord.Shift && !IsModifierPressed(
                0x10, // VK_SHIFT
                eventVirtualKey,
                eventIsKeyDown,
                IsShiftKey))
        {
            return false;
        }

        if (chord.Alt && !IsModifierPressed(
                0x12, // VK_MENU
                eventVirtualKey,
                eventIsKeyDown,
                IsAltKey))
        {
            return false;
        }

        // Either Windows key satisfies the chord. The check fails only when neither the left nor
        // the right key is held.
        if (chord.Windows &&
            !IsModifierPressed(
                0x5B, // VK_LWIN
                eventVirtualKey,
                eventIsKeyDown,
                IsWindowsKey) &&
            !IsModifierPressed(
                0x5C, // VK_RWIN
                eventVirtualKey,
                eventIsKeyDown,
                IsWindowsKey))
        {
            return false;
        }

        // ToVirtualKey never returns 0 because it throws on unsupported keys. So
        // expectedVirtualKey is nonzero, and the event override applies whenever the event's key
        // equals the main key.
        var primaryVk = VirtualKeyMapper.ToVirtualKey(chord.Key);
        return IsKeyPressed(
            (int)primaryVk,
            primaryVk,
            eventVirtualKey,
            eventIsKeyDown);
    }

    /// <summary>
    /// Any member of the family counts as the event's key, such as VK_LCONTROL 0xA2 for Control, so
    /// a left or right variant in the event decides the result. Otherwise the generic code is
    /// polled, which covers both sides.
    /// </summary>
    private static bool IsModifierPressed(
        int canonicalVirtualKey,
        uint eventVirtualKey,
        bool? eventIsKeyDown,
        Func<uint, bool> matchesFamily)
    {
        if (eventIsKeyDown.HasValue && matchesFamily(eventVirtualKey))
        {
            return eventIsKeyDown.Value;
        }

        return IsKeyPressed(canonicalVirtualKey);
    }

    private static bool IsKeyPressed(
        int canonicalVirtualKey,
        uint expectedVirtualKey = 0,
        uint eventVirtualKey = 0,
        bool? eventIsKeyDown = null)
    {
        // Only an exact code match uses the event's state; an expectedVirtualKey of 0 turns the
        // override off.
        if (expectedVirtualKey != 0 &&
            eventIsKeyDown.HasValue &&
            eventVirtualKey == expectedVirtualKey)
        {
            return eventIsKeyDown.Value;
        }

        // GetAsyncKeyState sets the high bit 0x8000 while the key is down.
        return (NativeLowLevelKeyboard.GetAsyncKeyState(canonicalVirtualKey) & 0x8000) != 0;
    }

    private static bool IsControlKey(uint virtualKey)
    {
        // VK_CONTROL, VK_LCONTROL, VK_RCONTROL
        return virtualKey is 0x11 or
            0xA2 or
            0xA3;
    }

    private static bool IsShiftKey(uint virtualKey)
    {
        // VK_SHIFT, VK_LSHIFT, VK_RSHIFT
        return virtualKey is 0x10 or
            0xA0 or
            0xA1;
    }

    private static bool IsAltKey(uint virtualKey)
    {
        // VK_MENU, VK_LMENU, VK_RMENU
        return virtualKey is 0x12 or
            0xA4 or
            0xA5;
    }

    private static bool IsWindowsKey(uint virtualKey)
    {
        // VK_LWIN, VK_RWIN
        return virtualKey is 0x5B or
            0x5C;
    }
}
