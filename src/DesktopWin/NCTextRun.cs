/*
 * Keeps a run's line outlines beside their widths; disposing releases each outline before emptying
 * the outline list, so later use sees no outlines.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DesktopWin;

internal sealed class NCTextRun : IDisposable
{
    public readonly List<GraphicsPath> Lines = new List<GraphicsPath>();
    public readonly List<float> Widths = new List<float>();

    public void Dispose()
    {
        // Each GraphicsPath holds a native GDI+ resource, so clearing the list without disposing
        // would leave them unreleased.
        foreach (var path in Lines) path.Dispose();
        Lines.Clear();
    }
}
