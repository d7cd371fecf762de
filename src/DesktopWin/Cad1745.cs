/*
 * Holds shared drawing definitions: icon outlines as SVG path-data strings, plain value structs
 * for styles, layers, segments, snap points and hits, text and drawn items, and an interface for
 * handlers that take pointer, wheel and key input and paint an overlay.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace DesktopWin;

internal static class Cad1745Paths
{
    /// <summary>
    /// Path data in SVG syntax: M moves, h, v and l draw lines, a draws arcs and z closes;
    /// lower-case commands are relative to the previous point.
    /// </summary>
    public const string Logo = "M5 5h8.5L19 10.5V19H5zM12 13.5a2 2 0 1 0-4 0 2 2 0 1 0 4 0";
    public const string Undo = "M9 14 4 9l5-5M4 9h11a5 5 0 0 1 0 10h-3";
    public const string Redo = "M15 14l5-5-5-5M20 9H9a5 5 0 0 0 0 10h3";
    public const string Ref = "M5 4h14a2 2 0 0 1 2 2v12a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2zM14 4v16";
    public const string File = "M4 6h6l2 2h8v11H4z";
    public const string Chat = "M4 5h16v11H9l-5 4zM8 9.5h8M8 12.5h5";
    public const string Sun = "M16.2 12a4.2 4.2 0 1 0-8.4 0 4.2 4.2 0 1 0 8.4 0M12 2.5v2.2M12 19.3v2.2M2.5 12h2.2M19.3 12h2.2M5.3 5.3l1.6 1.6M17.1 17.1l1.6 1.6M5.3 18.7l1.6-1.6M17.1 6.9l1.6-1.6";
    public const string Moon = "M20 14.5A8 8 0 0 1 9.5 4a8 8 0 1 0 10.5 10.5z";
    public const string PopOut = "M4 9V4h5M20 9V4h-5M4 15v5h5M20 15v5h-5";
    public const string PutBack = "M9 4v5H4M15 4v5h5M9 20v-5H4M15 20v-5h5";
    public const string Cube = "M12 2.5 3.5 7v10L12 21.5 20.5 17V7zM3.5 7 12 11.5 20.5 7M12 11.5v10";
    public const string Help = "M9.5 9a2.5 2.5 0 1 1 3.5 2.3c-.8.4-1 1-1 1.7M12 17h.01M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20z";
    public const string Grid4 = "M4 4h6.5v6.5H4zM13.5 4H20v6.5h-6.5zM4 13.5h6.5V20H4zM13.5 13.5H20V20h-6.5z";
    /// <summary>
    /// Same path as PopOut, so both draw the same shape.
    /// </summary>
    public const string ZoomExt = "M4 9V4h5M20 9V4h-5M4 15v5h5M20 15v5h-5";
    public const string NavPan = "M12 3v18M3 12h18M12 3l-3 3M12 3l3 3M12 21l-3-3M12 21l3-3M3 12l3-3M3 12l3 3M21 12l-3-3M21 12l-3 3";
    public const string NavExt = "M5 4h14a1 1 0 0 1 1 1v14a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1V5a1 1 0 0 1 1-1zM8 8h8v8H8z";
    public const string NavWin = "M4 9V4h5M20 9V4h-5M4 15v5h5M20 15v5h-5M14.5 12a2.5 2.5 0 1 0-5 0 2.5 2.5 0 1 0 5 0";
    public const string NavIn = "M17 11a6 6 0 1 0-12 0 6 6 0 1 0 12 0M20 20l-4.5-4.5M8.5 11h5M11 8.5v5";
    public const string NavOut = "M17 11a6 6 0 1 0-12 0 6 6 0 1 0 12 0M20 20l-4.5-4.5M8.5 11h5";
    public const string NavPrev = "M9 7L4 12l5 5M4 12h10a6 6 0 0 1 0 12";
}

/// <summary>
/// Sequential layout keeps the fields in declared order; the float[] field is a managed reference,
/// so copies of the struct share one array.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct N3Lines
{
    public int Start, N;
    public float[] Col;
}

/// <summary>
/// These are value types, so assignment copies the fields; Dash is an array, though, so copies
/// share one dash pattern.
/// </summary>
public struct NCStyle { public System.Drawing.Color Color; public double Lw; public double[] Dash; public double Cap; }
public struct NCLayer { public string Id, Name; public System.Drawing.Color Color; public bool On; }

public struct NCSeg { public int T; public double Ax, Ay, Bx, By, Cx, Cy, R, A0, A1; public bool Rev; }
public struct NCSnap { public double X, Y; public int Kind, Layer; }
public struct NCSnapHit { public bool Ok; public double X, Y, Score; public int Kind; public bool From; public double Fx, Fy; }
public struct NCText { public double X, Y, H, Rot, Wf, Ob; public int Flags; public string S, Just, Font; }
public struct NCItem {
    public byte Kind; public bool Closed;
    public int Layer, Style, Off, N;
    public int Ent;
    public double X0, Y0, X1, Y1;
}

internal interface INCRules1745
{
    /// <summary>
    /// Pointer gets the operation as a string together with the coordinates; Overlay paints through
    /// GDI+ with the canvas passed in.
    /// </summary>
    void Pointer(string op, double x, double y);
    void Wheel(double x, double y, double dy, double dx);
    void Char(char c);
    void Overlay(Graphics g, NativeCadCanvas v);
}
