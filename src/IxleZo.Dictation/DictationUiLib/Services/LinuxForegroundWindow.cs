using System.Runtime.InteropServices;
using Dictation.Input;

namespace DictationUiLib.Services;

/// <summary>
/// X11 focus target: the active window (EWMH <c>_NET_ACTIVE_WINDOW</c>, else the input focus)
/// and its title, which is remembered for the WSL paste. Restoring asks the window manager to
/// activate the window again, stamped with the time of the latest hotkey event.
/// </summary>
internal static class LinuxForegroundWindow
{
    private const string X11 = "libX11.so.6";

    public static DictationFocusTarget Capture()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            return default;
        try
        {
            X11Lifetime.EnsureInitialized();
            var display = XOpenDisplay(nint.Zero);
            if (display == nint.Zero)
                return default;
            try
            {
                var root = XDefaultRootWindow(display);
                var window = ReadWindowProperty(display, root, "_NET_ACTIVE_WINDOW");
                if (window == nint.Zero)
                {
                    XGetInputFocus(display, out window, out _);
                    if (window is 0 or 1) // None, PointerRoot
                        return default;
                }

                var title = ReadTitle(display, window);
                LinuxPasteTarget.Remember(title);
                return new DictationFocusTarget(window, 0, $"x11:0x{window:x} \"{title}\"");
            }
            finally
            {
                XCloseDisplay(display);
            }
        }
        catch (DllNotFoundException)
        {
            return default;
        }
    }

    public static bool TryActivate(nint window)
    {
        if (window == nint.Zero || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            return false;
        try
        {
            X11Lifetime.EnsureInitialized();
            var display = XOpenDisplay(nint.Zero);
            if (display == nint.Zero)
                return false;
            try
            {
                var root = XDefaultRootWindow(display);
                var message = new XClientMessageEvent
                {
                    Type = 33, // ClientMessage
                    Window = window,
                    MessageType = XInternAtom(display, "_NET_ACTIVE_WINDOW", 0),
                    Format = 32,
                    Data0 = 2, // source: pager, so the window manager does not refuse the switch
                    Data1 = (nint)X11UserTime.Current,
                };
                const long substructureMasks = (1L << 19) | (1L << 20);
                var sent = XSendEvent(display, root, 0, (nint)substructureMasks, ref message) != 0;
                XFlush(display);
                return sent;
            }
            finally
            {
                XCloseDisplay(display);
            }
        }
        catch (DllNotFoundException)
        {
            return false;
        }
    }

    private static nint ReadWindowProperty(nint display, nint window, string name)
    {
        var atom = XInternAtom(display, name, 1);
        if (atom == nint.Zero)
            return nint.Zero;
        if (XGetWindowProperty(display, window, atom, 0, 1, 0, 33 /* XA_WINDOW */, out _, out var format,
                out var count, out _, out var data) != 0 || data == nint.Zero)
            return nint.Zero;
        try
        {
            return format == 32 && count > 0 ? Marshal.ReadIntPtr(data) : nint.Zero;
        }
        finally
        {
            XFree(data);
        }
    }

    private static string ReadTitle(nint display, nint window)
    {
        var utf8 = XInternAtom(display, "UTF8_STRING", 0);
        var netName = XInternAtom(display, "_NET_WM_NAME", 0);
        if (XGetWindowProperty(display, window, netName, 0, 1024, 0, utf8, out _, out _,
                out var count, out _, out var data) == 0 && data != nint.Zero)
        {
            try
            {
                if (count > 0)
                    return Marshal.PtrToStringUTF8(data, (int)count);
            }
            finally
            {
                XFree(data);
            }
        }

        if (XFetchName(display, window, out var name) != 0 && name != nint.Zero)
        {
            try
            {
                return Marshal.PtrToStringUTF8(name) ?? string.Empty;
            }
            finally
            {
                XFree(name);
            }
        }

        return string.Empty;
    }

    [StructLayout(LayoutKind.Sequential, Size = 192)] // sizeof(XEvent): XSendEvent reads a whole XEvent
    private struct XClientMessageEvent
    {
        public int Type;
        public nuint Serial;
        public int SendEvent;
        public nint Display;
        public nint Window;
        public nint MessageType;
        public int Format;
        public nint Data0, Data1, Data2, Data3, Data4;
    }

    [DllImport(X11)] private static extern nint XOpenDisplay(nint name);
    [DllImport(X11)] private static extern int XCloseDisplay(nint display);
    [DllImport(X11)] private static extern nint XDefaultRootWindow(nint display);
    [DllImport(X11)] private static extern nint XInternAtom(nint display, string name, int onlyIfExists);
    [DllImport(X11)] private static extern int XGetInputFocus(nint display, out nint focus, out int revertTo);
    [DllImport(X11)] private static extern int XFetchName(nint display, nint window, out nint name);
    [DllImport(X11)] private static extern int XFree(nint data);
    [DllImport(X11)] private static extern int XFlush(nint display);
    [DllImport(X11)] private static extern int XSendEvent(nint display, nint window, int propagate, nint mask, ref XClientMessageEvent ev);
    [DllImport(X11)] private static extern int XGetWindowProperty(nint display, nint window, nint property, long offset,
        long length, int delete, nint reqType, out nint actualType, out int actualFormat, out ulong itemCount,
        out ulong bytesAfter, out nint data);
}
