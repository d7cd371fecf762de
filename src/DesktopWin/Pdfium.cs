/*
 * P/Invoke bindings for the pdfium C API (fpdfview.h, fpdf_edit.h, fpdf_text.h), only the
 * functions PdfEngine and NativePdf call. The library is "pdfium": libpdfium.so beside the
 * program on Linux (from bblanchon.PDFium.Linux), pdfium.dll on Windows.
 */
using System.Runtime.InteropServices;

namespace DesktopWin;

internal static class Pdfium
{
    const string L = "pdfium";

    [StructLayout(LayoutKind.Sequential)]
    public struct FS_MATRIX { public float a, b, c, d, e, f; }

    [StructLayout(LayoutKind.Sequential)]
    public struct FS_RECTF { public float left, top, right, bottom; }

    // fpdfview.h
    [DllImport(L)] public static extern void FPDF_InitLibrary();
    [DllImport(L)] public static extern nint FPDF_LoadMemDocument(nint data, int size, string? password);
    [DllImport(L)] public static extern void FPDF_CloseDocument(nint doc);
    [DllImport(L)] public static extern int FPDF_GetPageCount(nint doc);
    [DllImport(L)] public static extern nint FPDF_LoadPage(nint doc, int index);
    [DllImport(L)] public static extern void FPDF_ClosePage(nint page);
    [DllImport(L)] public static extern void FPDF_RenderPageBitmapWithMatrix(nint bitmap, nint page, ref FS_MATRIX matrix, ref FS_RECTF clip, int flags);
    [DllImport(L)] public static extern nint FPDFBitmap_Create(int width, int height, int alpha);
    [DllImport(L)] public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);
    [DllImport(L)] public static extern void FPDFBitmap_Destroy(nint bitmap);
    [DllImport(L)] public static extern int FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);
    [DllImport(L)] public static extern nint FPDFBitmap_GetBuffer(nint bitmap);
    [DllImport(L)] public static extern int FPDFBitmap_GetStride(nint bitmap);

    // fpdf_edit.h / fpdf_transformpage.h
    [DllImport(L)] public static extern int FPDFPage_GetRotation(nint page);
    [DllImport(L)] public static extern int FPDFPage_GetMediaBox(nint page, out float left, out float bottom, out float right, out float top);
    [DllImport(L)] public static extern int FPDFPage_GetCropBox(nint page, out float left, out float bottom, out float right, out float top);
    [DllImport(L)] public static extern int FPDFPage_CountObjects(nint page);
    [DllImport(L)] public static extern nint FPDFPage_GetObject(nint page, int index);
    [DllImport(L)] public static extern int FPDFPageObj_GetType(nint obj);
    [DllImport(L)] public static extern int FPDFPageObj_GetMatrix(nint obj, out FS_MATRIX matrix);
    [DllImport(L)] public static extern int FPDFPageObj_GetStrokeWidth(nint obj, out float width);
    [DllImport(L)] public static extern int FPDFPageObj_GetStrokeColor(nint obj, out uint r, out uint g, out uint b, out uint a);
    [DllImport(L)] public static extern int FPDFPageObj_GetFillColor(nint obj, out uint r, out uint g, out uint b, out uint a);
    [DllImport(L)] public static extern int FPDFPageObj_GetDashCount(nint obj);
    [DllImport(L)] public static extern int FPDFFormObj_CountObjects(nint form);
    [DllImport(L)] public static extern nint FPDFFormObj_GetObject(nint form, uint index);
    [DllImport(L)] public static extern int FPDFPath_CountSegments(nint path);
    [DllImport(L)] public static extern nint FPDFPath_GetPathSegment(nint path, int index);
    [DllImport(L)] public static extern int FPDFPath_GetDrawMode(nint path, out int fillmode, out int stroke);
    [DllImport(L)] public static extern int FPDFPathSegment_GetPoint(nint segment, out float x, out float y);
    [DllImport(L)] public static extern int FPDFPathSegment_GetType(nint segment);
    [DllImport(L)] public static extern int FPDFPathSegment_GetClose(nint segment);

    // fpdf_text.h
    [DllImport(L)] public static extern nint FPDFText_LoadPage(nint page);
    [DllImport(L)] public static extern void FPDFText_ClosePage(nint textPage);
    [DllImport(L)] public static extern int FPDFText_CountChars(nint textPage);
    [DllImport(L)] public static extern uint FPDFText_GetUnicode(nint textPage, int index);
    [DllImport(L)] public static extern double FPDFText_GetFontSize(nint textPage, int index);
    [DllImport(L)] public static extern float FPDFText_GetCharAngle(nint textPage, int index);
    [DllImport(L)] public static extern int FPDFText_GetCharBox(nint textPage, int index, out double left, out double right, out double bottom, out double top);
    [DllImport(L)] public static extern int FPDFText_GetCharOrigin(nint textPage, int index, out double x, out double y);
}
