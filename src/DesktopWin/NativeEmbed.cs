/*
 * The pieces the embed host (MainForm.NativeEmbedHost) docks native windows with: the in-page
 * holder box (a bare one fills the page's slot; a framed one has a thin title strip with a pop-out
 * button), the pop-out window with its put-back button and the module's tool buttons, and the
 * arithmetic that maps the page's viewport rectangles onto the browser control.
 */
using System.Text.Json.Nodes;

namespace DesktopWin;

/// <summary>Page viewport rectangles (CSS pixels of a vw × vh viewport) to window pixels.</summary>
internal static class NativeEmbedMath
{
    /// <summary>The slot in the main window's client coordinates; vw or vh of 0 means one to one.</summary>
    public static Rectangle Place(Rectangle web, double x, double y, double w, double h, double vw, double vh)
    {
        double sx = vw > 0 ? web.Width / vw : 1, sy = vh > 0 ? web.Height / vh : 1;
        var r = Rectangle.FromLTRB(
            web.X + (int)Math.Round(x * sx), web.Y + (int)Math.Round(y * sy),
            web.X + (int)Math.Round((x + w) * sx), web.Y + (int)Math.Round((y + h) * sy));
        return Rectangle.Intersect(r, web);
    }

    /// <summary>A hole (same viewport) relative to the slot at, clipped to it; empty when they don't meet.</summary>
    public static Rectangle Hole(Rectangle web, Rectangle at, double x, double y, double w, double h, double vw, double vh)
    {
        var r = Place(web, x, y, w, h, vw, vh);
        r.Intersect(at);
        if (r.IsEmpty) return Rectangle.Empty;
        r.Offset(-at.X, -at.Y);
        return r;
    }

    /// <summary>A slot under 48 × 32 device-independent pixels is not worth showing.</summary>
    public static bool TooSmall(Rectangle r, float scale) => r.Width < 48 * scale || r.Height < 32 * scale;
}

/// <summary>The in-page holder of a docked native window.</summary>
internal sealed class NativeEmbedBox : Panel
{
    public readonly bool Bare;
    public readonly Panel Body = new() { Dock = DockStyle.Fill };
    readonly Panel strip = new() { Dock = DockStyle.Top, Height = 24 };
    readonly Label title = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    readonly Button pop = new() { Dock = DockStyle.Right, Width = 28, Text = "↗", FlatStyle = FlatStyle.Flat, TabStop = false };
    /// <summary>Pops the window out (set by the host).</summary>
    public Action? PopOut;
    /// <summary>Space kept right of the pop-out button.</summary>
    public int PopRight = 10;
    /// <summary>The colour of the page under the box, for the strip.</summary>
    public Func<Color>? Under;

    public NativeEmbedBox(string text, bool bare)
    {
        Bare = bare;
        title.Text = text;
        pop.FlatAppearance.BorderSize = 0;
        pop.Click += (_, _) => PopOut?.Invoke();
        Controls.Add(Body);
        if (!bare)
        {
            strip.Controls.Add(title);
            strip.Controls.Add(pop);
            Controls.Add(strip);
        }
        Lay();
    }

    /// <summary>Lays out the strip from the page's colour and the pop-out margin.</summary>
    public void Lay()
    {
        var c = Under?.Invoke() ?? Color.FromArgb(24, 26, 28);
        BackColor = c;
        strip.BackColor = c;
        strip.Padding = new Padding(8, 0, PopRight, 0);
        title.ForeColor = pop.ForeColor = c.GetBrightness() < 0.5 ? Color.Gainsboro : Color.FromArgb(40, 40, 40);
    }

    /// <summary>Cuts the holes (box coordinates) out of the box so page content under them shows through.</summary>
    public void SetHoles(List<Rectangle> holes)
    {
        if (holes.Count == 0) { Region = null; return; }
        var rg = new Region(new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height)));
        foreach (var h in holes) rg.Exclude(h);
        Region = rg;
    }
}

/// <summary>A docked native window popped out on its own, with a put-back button and the module's tools.</summary>
internal sealed class NativeEmbedPopWindow : Form
{
    public readonly Panel Body = new() { Dock = DockStyle.Fill };
    readonly FlowLayoutPanel bar = new() { Dock = DockStyle.Top, Height = 32, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(4) };
    /// <summary>Put the window back into the page (set by the host).</summary>
    public Action? PutBack;
    /// <summary>A tool button was pressed: its key.</summary>
    public Action<string>? Tool;
    /// <summary>Set by the host when it closes this window itself.</summary>
    public bool Going;

    public NativeEmbedPopWindow(string text, Size size0)
    {
        Text = text;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(Math.Max(400, size0.Width), Math.Max(300, size0.Height));
        Controls.Add(Body);
        Controls.Add(bar);
        SetTools(null);
    }

    /// <summary>The tool buttons: each item a key string or {k, label}; the put-back button comes first.</summary>
    public void SetTools(JsonArray? tools)
    {
        bar.Controls.Clear();
        var back = new Button { Text = "Put back", AutoSize = true };
        back.Click += (_, _) => PutBack?.Invoke();
        bar.Controls.Add(back);
        foreach (var t in tools ?? new JsonArray())
        {
            var k = t is JsonObject o ? NK.S(o["k"]) : NK.S(t);
            var label = t is JsonObject o2 ? NK.S(o2["label"] ?? o2["t"] ?? o2["k"]) : k;
            if (k.Length == 0) continue;
            var b = new Button { Text = label, AutoSize = true };
            b.Click += (_, _) => Tool?.Invoke(k);
            bar.Controls.Add(b);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing the window by hand puts the module back rather than losing it.
        if (!Going && e.CloseReason == CloseReason.UserClosing && PutBack != null) { e.Cancel = true; PutBack(); return; }
        base.OnFormClosing(e);
    }
}
