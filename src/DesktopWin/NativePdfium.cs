/*
 * Declares pdfium's bitmap creation over caller-supplied pixel memory, plus the format and
 * render-flag values passed with it.
 */
using System.Runtime.InteropServices;

namespace DesktopWin;

/// <summary>
/// Bindings for pdfium.dll. CreateEx takes a pointer and a stride for the page picture; the flags
/// are the ones the code uses.
/// </summary>
internal static class NativePdfium
{
    const string L = "pdfium";

    [DllImport(L)]
    public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);

    public const int BGRA = 4;
    public const int ANNOT = 1;
    public const int LCD_TEXT = 2;
}
