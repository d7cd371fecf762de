/*
 * Binds the Objective-C runtime, CoreGraphics and CoreFoundation through P/Invoke. This lets macOS
 * code read the frontmost application, activate an application by pid, write text to the general
 * pasteboard and post a Command+V sequence. Every public method that sends Objective-C messages
 * does so inside WithPool, so autoreleased results such as the NSStrings from NsString stay valid
 * until that call's pool drains. Messages go through the Send helpers, which look up the selector
 * by name and call a typed binding of objc_msgSend.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Dictation.Input;

internal static class MacObjC
{
    private const string ObjC = "/usr/lib/libobjc.dylib";
    private const string CoreGraphics =
        "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CoreFoundation =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    /// <summary>
    /// objc_msgSend has no fixed signature, so it is imported once per needed shape. Each caller
    /// must use the binding whose argument and return types match the selector it sends.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_IntPtr(nint receiver, nint selector, nint arg);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_int(nint receiver, nint selector, int arg);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern int objc_msgSend_ret_int(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void(nint receiver, nint selector);

    /// <summary>
    /// Objective-C BOOL is one byte, which is why the return is marshalled as I1.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_bool2(nint receiver, nint selector, nint a, nint b);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_bool_nuint(nint receiver, nint selector, nuint arg);

    [DllImport(CoreGraphics, EntryPoint = "CGEventCreateKeyboardEvent")]
    private static extern nint CGEventCreateKeyboardEvent(nint source, ushort virtualKey, bool keyDown);

    [DllImport(CoreGraphics, EntryPoint = "CGEventSetFlags")]
    private static extern void CGEventSetFlags(nint evt, ulong flags);

    [DllImport(CoreGraphics, EntryPoint = "CGEventPost")]
    private static extern void CGEventPost(uint tap, nint evt);

    [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint value);

    /// <summary>
    /// Returns 0 when there is no frontmost application; a message sent to a nil receiver yields
    /// zero, so the chain does not fault on the way.
    /// </summary>
    public static int FrontmostPid()
    {
        var pid = 0;
        WithPool(() =>
        {
            var app = Send(Send(GetClass("NSWorkspace"), "sharedWorkspace"), "frontmostApplication");
            if (app != nint.Zero)
            {
                pid = SendInt(app, "processIdentifier");
            }
        });
        return pid;
    }

    /// <summary>
    /// Returns an empty string when there is no frontmost application or its name is nil.
    /// </summary>
    public static string FrontmostName()
    {
        var name = string.Empty;
        WithPool(() =>
        {
            var app = Send(Send(GetClass("NSWorkspace"), "sharedWorkspace"), "frontmostApplication");
            if (app != nint.Zero)
            {
                name = ReadString(Send(app, "localizedName"));
            }
        });
        return name;
    }

    /// <summary>
    /// Returns false when no running application has the given pid.
    /// </summary>
    public static bool Activate(int pid)
    {
        // NSApplicationActivateIgnoringOtherApps forces the activation instead of merely
        // requesting it from the window manager.
        const nuint activateIgnoringOtherApps = 1u << 1;
        var activated = false;
        WithPool(() =>
        {
            var app = SendIntArg(GetClass("NSRunningApplication"), "runningApplicationWithProcessIdentifier:", pid);
            if (app != nint.Zero)
            {
                activated = SendBoolNuint(app, "activateWithOptions:", activateIgnoringOtherApps);
            }
        });
        return activated;
    }

    /// <summary>
    /// Clears the general pasteboard and writes the text as UTF-8 plain text. Both NSStrings are
    /// autoreleased and used inside the same pool. A false result from setString:forType: is turned
    /// into a TextInjectionException after the pool drains.
    /// </summary>
    public static void SetPasteboardText(string text)
    {
        var copied = false;
        WithPool(() =>
        {
            var pasteboard = Send(GetClass("NSPasteboard"), "generalPasteboard");
            SendVoid(pasteboard, "clearContents");
            copied = SendBool2(
                pasteboard,
                "setString:forType:",
                NsString(text),
                NsString("public.utf8-plain-text"));
        });
        if (!copied)
        {
            throw new TextInjectionException("Could not copy the transcript to the clipboard.");
        }
    }

    /// <summary>Command + V, synthesized with key events carrying the Command flag.</summary>
    public static void SendCommandV()
    {
        const ushort commandKey = 55;
        const ushort vKey = 9;
        const ulong commandFlag = 0x00100000;

        // Command goes down first, and both the V press and the V release carry the Command flag.
        // The final Command release is posted with no flags, so the modifier is not left set.
        Post(commandKey, keyDown: true, commandFlag);
        Post(vKey, keyDown: true, commandFlag);
        Post(vKey, keyDown: false, commandFlag);
        Post(commandKey, keyDown: false, 0);
    }

    /// <summary>
    /// Creates, optionally flags, posts and releases a single keyboard event. A null event is
    /// reported as the accessibility permission error, and that exception can leave earlier keys of
    /// the sequence already posted.
    /// </summary>
    private static void Post(ushort key, bool keyDown, ulong flags)
    {
        var evt = CGEventCreateKeyboardEvent(nint.Zero, key, keyDown);
        if (evt == nint.Zero)
        {
            throw new TextInjectionException(
                "Could not paste the transcript. Allow LORNEREX Dictation under System Settings → " +
                "Privacy & Security → Accessibility.");
        }

        try
        {
            // A flags value of 0 leaves the event's flags as they were created.
            if (flags != 0)
            {
                CGEventSetFlags(evt, flags);
            }

            CGEventPost(0, evt);
        }
        finally
        {
            // The event comes from a Create function and so is owned here; it is released even if
            // posting throws.
            CFRelease(evt);
        }
    }

    /// <summary>
    /// The pool is drained in finally, so autoreleased objects are freed even when the action
    /// throws. Nothing autoreleased inside the action may be used after WithPool returns.
    /// </summary>
    private static void WithPool(Action action)
    {
        var pool = Send(Send(GetClass("NSAutoreleasePool"), "alloc"), "init");
        try
        {
            action();
        }
        finally
        {
            SendVoid(pool, "drain");
        }
    }

    /// <summary>
    /// Builds a null-terminated UTF-8 copy of the string in unmanaged memory, because
    /// stringWithUTF8String: expects a C string. The buffer only has to outlive that call, which
    /// copies the bytes into the new NSString. The returned object is autoreleased, so the caller
    /// must be inside WithPool.
    /// </summary>
    private static nint NsString(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value + "\0");
        var buffer = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            var nsString = SendPtr(GetClass("NSString"), "stringWithUTF8String:", buffer);
            if (nsString == nint.Zero)
            {
                throw new TextInjectionException("Could not encode the transcript.");
            }

            return nsString;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// A nil NSString and a nil UTF8String pointer both give an empty string.
    /// </summary>
    private static string ReadString(nint value)
    {
        if (value == nint.Zero)
        {
            return string.Empty;
        }

        var utf8 = Send(value, "UTF8String");
        return utf8 == nint.Zero ? string.Empty : Marshal.PtrToStringUTF8(utf8) ?? string.Empty;
    }

    /// <summary>
    /// An unknown class name makes objc_getClass return zero. That case becomes
    /// PlatformNotSupportedException instead of a message sent to nil.
    /// </summary>
    private static nint GetClass(string name)
    {
        var cls = objc_getClass(name);
        if (cls == nint.Zero)
        {
            throw new PlatformNotSupportedException($"Objective-C class {name} is unavailable.");
        }

        return cls;
    }

    /// <summary>
    /// The selector is looked up on every send. Registering a name that is already registered
    /// returns the existing selector.
    /// </summary>
    private static nint Sel(string name) => sel_registerName(name);

    private static nint Send(nint receiver, string selector) =>
        objc_msgSend(receiver, Sel(selector));

    private static nint SendPtr(nint receiver, string selector, nint arg) =>
        objc_msgSend_IntPtr(receiver, Sel(selector), arg);

    private static nint SendIntArg(nint receiver, string selector, int arg) =>
        objc_msgSend_int(receiver, Sel(selector), arg);

    private static int SendInt(nint receiver, string selector) =>
        objc_msgSend_ret_int(receiver, Sel(selector));

    private static void SendVoid(nint receiver, string selector) =>
        objc_msgSend_void(receiver, Sel(selector));

    private static bool SendBool2(nint receiver, string selector, nint a, nint b) =>
        objc_msgSend_bool2(receiver, Sel(selector), a, b);

    private static bool SendBoolNuint(nint receiver, string selector, nuint arg) =>
        objc_msgSend_bool_nuint(receiver, Sel(selector), arg);
}
