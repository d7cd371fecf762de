/*
 * The base of every generation-2 screen: a double-buffered control that a subclass paints in Draw
 * at the pixel scale Px with the theme T (dark or light), registering each clickable area with Hit
 * as it draws it. A click runs the topmost area under the pointer, the pointer shows its cursor and
 * tip, and the wheel scrolls the page by ScrollY within ContentH.
 */
using System.Text.Json.Nodes;

namespace DesktopWin;

public abstract class NKScreen : Control
{
    float px = 1f;
    bool dark = true;
    readonly ToolTip tips = new() { InitialDelay = 400, ShowAlways = true };
    string? tipNow;

    protected NKScreen()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
    }

    /// <summary>Device pixels per design pixel.</summary>
    public float Px { get => px; set { if (px != value) { px = value; Invalidate(); } } }
    /// <summary>Dark or light theme; T follows it.</summary>
    public bool Dark { get => dark; set { if (dark != value) { dark = value; Invalidate(); } } }
    public DTThemeSet T => DTTheme.Cur(Dark);

    /// <summary>The clickable areas of the latest paint, in drawing order: later ones lie on top.</summary>
    public readonly List<(RectangleF r, Action act, Cursor cur, string tip)> Hits = new();
    /// <summary>The full height of what Draw laid out; scrolling stops there.</summary>
    protected float ContentH;
    /// <summary>How far the page is scrolled, in device pixels.</summary>
    protected float ScrollY;

    protected virtual Color PageBg => T.Color("--bg");
    protected abstract void Draw(Graphics g);
    /// <summary>Called after the page scrolls.</summary>
    protected virtual void Scrolled() { }

    /// <summary>Registers r as clickable for this paint: act on a click, tip on hover, cursor over it (a hand by default).</summary>
    protected void Hit(RectangleF r, Action? act, string? tip = null, Cursor? cursor = null) =>
        Hits.Add((r, act!, cursor ?? (act != null ? Cursors.Hand : Cursors.Default), tip!));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Hits.Clear();
        using (var b = new SolidBrush(PageBg)) g.FillRectangle(b, ClientRectangle);
        NK.Smooth(g);
        Draw(g);
        // The page may have shrunk under the scroll position.
        var max = Math.Max(0, ContentH - Height);
        if (ScrollY > max && ContentH > 0) { ScrollY = max; Invalidate(); }
    }

    /// <summary>The topmost area under p, if any.</summary>
    protected (RectangleF r, Action act, Cursor cur, string tip)? HitAt(Point p)
    {
        for (int i = Hits.Count - 1; i >= 0; i--) if (Hits[i].r.Contains(p)) return Hits[i];
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var h = HitAt(e.Location);
        var c = h?.cur ?? Cursors.Default;
        if (Cursor != c) Cursor = c;
        var tip = h?.tip;
        if (tip != tipNow) { tipNow = tip; if (string.IsNullOrEmpty(tip)) tips.Hide(this); else tips.SetToolTip(this, tip); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        tipNow = null; tips.Hide(this);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        if (HitAt(e.Location) is { act: not null } h) { h.act(); Invalidate(); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (CanFocus && !ContainsFocus) Focus();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        var max = Math.Max(0, ContentH - Height);
        var y = Math.Max(0, Math.Min(max, ScrollY - e.Delta * 0.6f));
        if (y == ScrollY) return;
        ScrollY = y;
        Scrolled();
        Invalidate();
    }
}
