/*
 * Paints an overlay whose backdrop samples the background gradient at the overlay's centre, then
 * runs the caller's draw callback, which registers click targets through Hit. Targets are rebuilt
 * on every paint, and clicks and mouse moves search them newest first.
 */
namespace DesktopWin;
/// <summary>An overlay drawn in front of the webview. Hits
/// are tested in reverse order of registration.</summary>
internal sealed class D3Over : Control
{
    readonly D3ScreenWin s;
    readonly Action<D3Over, Graphics> draw;
    /// <summary>
    /// Emptied at the start of each paint, so only targets registered during the latest draw call
    /// exist.
    /// </summary>
    readonly List<(RectangleF r, Action? go, string? t)> hits = new();
    readonly ToolTip tip = new() { InitialDelay = 500 };
    string tipNow = "";
    public D3Over(D3ScreenWin s, Action<D3Over, Graphics> draw)
    { this.s = s; this.draw = draw; SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
        | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true); }
    public void Hit(RectangleF r, Action go, string? t = null) => hits.Add((r, go, t));
    protected override void Dispose(bool disposing)
    { if (disposing) {tip.Dispose();} base.Dispose(disposing); }
    protected override void OnPaint(PaintEventArgs e)
    {
        hits.Clear(); var g = e.Graphics; NK.Smooth(g);
        var bg = System.Drawing.Color.Gray;
        if (Parent is { } p)
        {
            // Centre as a fraction of the parent's client area, e.g. Left 100, Width 200 in a
            // 1000-wide parent gives 0.2; Math.Max avoids dividing by a zero size.
            var c = N3Bg.At(s.N3.Bg, (Left + Width / 2.0) / Math.Max(1, p.ClientSize.Width),
                                     (Top + Height / 2.0) / Math.Max(1, p.ClientSize.Height));
            bg = System.Drawing.Color.FromArgb(Math.Clamp((int)(c[0] * 255f), 0, 255), Math.Clamp((int)(c[1] * 255f), 0, 255),
                                               Math.Clamp((int)(c[2] * 255f), 0, 255));
        }
        g.Clear(bg);
        draw(this, g);
    }
    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e); if (e.Button != MouseButtons.Left) {return;}
        for (int i = hits.Count - 1; i >= 0; i--)
            if (hits[i].r.Contains(e.Location)) {hits[i].go?.Invoke(); return;}
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e); string? t = null; bool go = false;
        for (int i = hits.Count - 1; i >= 0; i--) {if (hits[i].r.Contains(e.Location)) {t = hits[i].t; go = hits[i].go != null; break;}}
        Cursor = go ? Cursors.Hand : Cursors.Default;
        // Set only when the text changes, so moving within one target leaves the tooltip alone.
        if ((t ?? "") != tipNow) {tipNow = t ?? ""; tip.SetToolTip(this, tipNow);}
    }
}
