/*
 * The canvas's core piece: the document page it shows, the view transform (zoom z and the
 * screen offset px, py of the page's top-left corner), the markups and their selection, the
 * drawing and drag state the other pieces share, and painting. Points are kept in view units:
 * PDF points of the page as turned by its rotation, so Scr maps a point to the screen as
 * (px + x·z, py + y·z) and ViewAt maps back. The page picture is rendered by PDFium: a low
 * picture of the whole page is drawn at once while zooming or panning, and a sharp one of just
 * the window is rendered when the view has settled. Load takes the host's request: the sheet's
 * markups (kept in Orig as they came, so Done can send only what changed), the scale, the
 * counters and the UI choices.
 */
using System.Drawing.Drawing2D;
using System.Text.Json.Nodes;

namespace DesktopWin;

internal sealed partial class NativePdfCanvas : Control
{
    private readonly NativePdfDoc doc;

    // ---- the page ----
    /// <summary>The page shown, and the sheet's own page, the one markups go on.</summary>
    public int Page { get; private set; }
    private int sheetPage, sheetRot;
    public int PageCount => doc.Pages.Count;
    public bool OnSheetPage => Page == sheetPage;
    /// <summary>The page turned as the sheet asks for it, other pages as they are.</summary>
    public int RotOf(int p) => NativePdfMath.Rot(p == sheetPage ? sheetRot : -1, doc.Pages[p].PageRot);
    private double SheetRotDeg => RotOf(sheetPage);
    /// <summary>PDF user space to view units for the page shown, and the page's size in them.</summary>
    private double[] V = { 1, 0, 0, -1, 0, 0 };
    private double Wv = 1, Hv = 1;

    // ---- the view ----
    private double z = 1, px, py;
    public float FitPad = 16;
    public Color Desk = System.Drawing.Color.FromArgb(82, 82, 82);
    public double ZoomPct => z * 100;
    /// <summary>Until the view is zoomed or moved, a resize fits the page again.</summary>
    private bool autoFit = true;

    // ---- the markups ----
    public List<NativePdfMark> Marks = new();
    public readonly List<NativePdfMark> Sels = new();
    /// <summary>The picked markup still on the page, the last one picked.</summary>
    public NativePdfMark Sel => Sels.LastOrDefault(Marks.Contains);
    public readonly Dictionary<string, NativePdfMark> Orig = new();
    /// <summary>The host's own marks: drawn, never picked or sent back.</summary>
    public readonly List<NativePdfMark> ViewOnly = new();
    public double Cal, Cal0;
    public string CalBy, CalBy0;
    public JsonArray Pages1712 = new();
    /// <summary>The counters and takeoff items by id: label, category and colour.</summary>
    public readonly Dictionary<string, (string label, string cat, string color)> Items = new();

    // ---- what new markups take ----
    public string Tool { get; private set; } = "hand";
    public string Color = "#E53935";
    public double LineW = 2;
    public string FillC;
    public string StampText = "APPROVED";
    public string Author = "";
    public string CountItem;
    public string ArcAm;
    public bool SnapOn = true, SnapOn0 = true, Xhair, Xhair0;

    // ---- found text ----
    public List<double[]> Hits = new();
    public int Hit = -1;

    // ---- the host ----
    public event Action Changed, Picked, PageChanged, FirstPicture;
    public event Action<string> Say;
    /// <summary>The host's own measurement text for a markup at a scale; "" lets the canvas say it.</summary>
    public Func<NativePdfMark, double, string> RulesText;
    /// <summary>The host's cloud outline for points (closed, boxed), or null for none.</summary>
    public Func<List<double[]>, bool, bool, GraphicsPath> CloudPath;

    // ---- drawing and drag state, shared by the pieces ----
    private List<double[]> dpts, lasso;
    private double[] cur, snapHit, lastClick, calloutAt, mouseSheet, moveFrom, gripFixed, gripBox;
    private readonly List<double[]> redoPts = new();
    private NativePdfMark openCount, resumeMark, liveMark, moving;
    private bool resumeRev, movedYet, copyDrag, calloutOnBox, panning, spaceDown, lastShift;
    private int arcAt = -1, grip = -1;
    private List<double[]> moveOrig = new();
    private List<(NativePdfMark, List<double[]>)> groupMove;
    private (NativePdfMark Mark, string Kind, int I, int J, string Side, List<double[]> Start, double[] From, bool, bool)? edge;
    private Point? boxFrom, boxTo, mouseAt;
    private List<NativePdfMark> boxWas = new();
    private Point panFrom, lastDownAt, lastMove;
    private double panX, panY;
    private DateTime lastDown = DateTime.MinValue;
    private readonly List<(List<NativePdfMark> marks, double cal, string by)> hist = new(), fut = new();
    private List<NativePdfMark> clip = new();
    private double fade = 1;
    private (NativePdfMark, bool, string, TextBox)? editing;
    private double editFs = 12;
    private int editWeight = 700;
    /// <summary>The graphics and markup being painted, for the glyph helpers that take neither.</summary>
    private Graphics cg;
    private NativePdfMark drawMark;

    // ---- snapping: the page's own lines, bucketed (NativePdfEdit.SnapTable) ----
    private double[] snapF, snapMeta;
    private int[] snapStart, snapEnt, snapSeen;
    private int snapGen;
    public int SnapPieces => snapF == null ? 0 : snapF.Length / 4;

    // ---- the picture ----
    private Bitmap low, sharp, overlay;
    private double lowZ;
    private (double z, double px, double py, int w, int h) sharpAt;
    private readonly System.Windows.Forms.Timer settle = new() { Interval = 120 };
    private bool firstDone;

    // ---- the panels (pieces .6 and .7) ----
    public JsonNode Req4;
    public bool Locked4;
    public readonly List<NativePdfLayer4> Layers4 = new();
    private readonly List<(string n, Bitmap png, double w, double h)> lpics4 = new();
    private bool layersChanged4;
    public readonly JsonArray ChestAdd4 = new();
    public JsonObject ChestTool4;
    public string ChestId4;
    public string Out4;
    private readonly Dictionary<NativePdfMark, int> z4 = new();
    private int zStamp4;
    private bool zMoved4;
    private Bitmap cmp4;
    private double cmpW4, cmpH4;
    public readonly List<double[]> CmpBoxes4 = new();
    public int CmpAt4 = -1;
    public bool CmpOn4;
    public string CmpLabel4 = "";
    private double[] lsDash4;
    private bool lsFirst4;

    public NativePdfCanvas(NativePdfDoc doc, int page, int rot)
    {
        this.doc = doc;
        sheetPage = Page = Math.Max(0, Math.Min(doc.Pages.Count - 1, page));
        sheetRot = rot;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        BackColor = Desk;
        settle.Tick += (_, _) => { settle.Stop(); RenderSharp(); };
        PageGeometry();
    }

    /// <summary>Takes the host's request: markups, scale, counters, UI choices and the panels' data.</summary>
    public void Load(JsonNode req)
    {
        if (req == null) return;
        if (req["marks"] is JsonArray ms)
            foreach (var n in ms)
            {
                var m = NativePdfMark.From(n);
                if (m == null) continue;
                Marks.Add(m);
                if (m.Id != null) Orig[m.Id] = m.Clone();
            }
        if (req["cal"] is JsonValue cv && cv.TryGetValue(out double cal) && cal > 0) Cal = Cal0 = cal;
        if (req["calBy"] != null) CalBy = CalBy0 = req["calBy"].ToString();
        if (req["items"] is JsonArray its)
            foreach (var n in its)
            {
                string id = S4(n?["id"]);
                if (string.IsNullOrEmpty(id)) continue;
                Items[id] = (S4(n["label"]) ?? S4(n["name"]) ?? id, S4(n["cat"]) ?? "", S4(n["color"]));
            }
        if (req["ui1712"] is JsonObject ui)
        {
            if (ui["snap"] is JsonValue sv && sv.TryGetValue(out bool sn)) SnapOn = SnapOn0 = sn;
            if (ui["xhair"] is JsonValue xv && xv.TryGetValue(out bool xh)) Xhair = Xhair0 = xh;
        }
        Layers4.Clear(); lpics4.Clear();
        Load4(req);
        Invalidate();
    }

    /// <summary>Another sheet of the same set: its page and turn, with none of this one's markups.</summary>
    public void Sheet1745(int page, int rot)
    {
        FinishEdit(false); CancelDraw();
        Marks.Clear(); Orig.Clear(); Sels.Clear(); hist.Clear(); fut.Clear(); Pages1712.Clear();
        Cal = Cal0 = 0; CalBy = CalBy0 = null; Hits = new(); Hit = -1;
        sheetRot = rot;
        sheetPage = -1;
        GoTo(Math.Max(0, Math.Min(PageCount - 1, page)), true);
    }

    // ---- page and view ----

    private void PageGeometry()
    {
        var pg = doc.Pages[Page];
        int r = RotOf(Page);
        V = NativePdfMath.Viewport(pg.X0, pg.Y0, pg.X1, pg.Y1, r);
        var sz = NativePdfMath.Size(pg.X0, pg.Y0, pg.X1, pg.Y1, r);
        Wv = Math.Max(1, sz[0]); Hv = Math.Max(1, sz[1]);
        low?.Dispose(); low = null; sharp?.Dispose(); sharp = null;
        snapF = null; snapMeta = null; snapStart = snapEnt = snapSeen = null;
        if (OnSheetPage) Snaps();
    }

    public void GoTo(int p) => GoTo(p, false);
    private void GoTo(int p, bool sheet)
    {
        if (p < 0 || p >= PageCount || (p == Page && !sheet)) return;
        FinishEdit(true); CancelDraw();
        Page = p;
        if (sheet) sheetPage = p;
        if (!OnSheetPage) Sels.Clear();
        Hits = new(); Hit = -1;
        PageGeometry();
        Fit();
        PageChanged?.Invoke();
    }

    public void Fit()
    {
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        double pad = FitPad;
        z = Math.Max(0.01, Math.Min((ClientSize.Width - 2 * pad) / Wv, (ClientSize.Height - 2 * pad) / Hv));
        px = (ClientSize.Width - Wv * z) / 2;
        py = (ClientSize.Height - Hv * z) / 2;
        Moved();
        autoFit = true;
    }

    public void ZoomBy(double k) => ZoomAt(k, new Point(ClientSize.Width / 2, ClientSize.Height / 2));

    private void ZoomAt(double k, Point at)
    {
        double nz = Math.Max(0.02, Math.Min(64, z * k));
        px = at.X - (at.X - px) * nz / z;
        py = at.Y - (at.Y - py) * nz / z;
        z = nz;
        Moved();
    }

    private void ScrollBy(int dx, int dy) { px -= dx; py -= dy; Moved(); }

    /// <summary>The view changed: redraw now from what is at hand, render sharp once it settles.</summary>
    private void Moved()
    {
        autoFit = false;
        PlaceEditor();
        Invalidate();
        settle.Stop(); settle.Start();
    }

    /// <summary>Centres a box of the page (view units) in the window, zooming out if it doesn't fit.</summary>
    public void Show(double[] b) => ShowBox(b, 40);
    public void ShowBox(double[] b, double pad)
    {
        if (b == null || b.Length < 4 || ClientSize.Width <= 0) return;
        double bw = Math.Max(1, b[2] - b[0]), bh = Math.Max(1, b[3] - b[1]);
        double fitZ = Math.Min((ClientSize.Width - 2 * pad) / bw, (ClientSize.Height - 2 * pad) / bh);
        if (fitZ > 0 && fitZ < z) z = Math.Max(0.02, fitZ);
        px = ClientSize.Width / 2.0 - (b[0] + b[2]) / 2 * z;
        py = ClientSize.Height / 2.0 - (b[1] + b[3]) / 2 * z;
        Moved();
    }

    private PointF Scr(double[] p) => new((float)(px + p[0] * z), (float)(py + p[1] * z));

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (autoFit) Fit(); else Moved();
    }

    // ---- the picture ----

    /// <summary>The whole page at about 1600 px on its long side, drawn while the view moves.</summary>
    private void RenderLow()
    {
        lowZ = Math.Min(4, 1600 / Math.Max(Wv, Hv));
        try { low = doc.Render(Page, RotOf(Page), lowZ, 0, 0, Math.Max(1, (int)(Wv * lowZ)), Math.Max(1, (int)(Hv * lowZ))); }
        catch { low = null; }
    }

    /// <summary>Just the window at the zoom it is at.</summary>
    private void RenderSharp()
    {
        int w = ClientSize.Width, h = ClientSize.Height;
        if (w <= 0 || h <= 0 || IsDisposed) return;
        var at = (z, px, py, w, h);
        if (sharp != null && sharpAt == at) return;
        Bitmap b;
        try { b = doc.Render(Page, RotOf(Page), z, -px, -py, w, h); }
        catch { b = null; }
        if (b == null) return;
        sharp?.Dispose(); sharp = b; sharpAt = at;
        Invalidate();
        if (!firstDone) { firstDone = true; FirstPicture?.Invoke(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Desk);
        var page = new RectangleF((float)px, (float)py, (float)(Wv * z), (float)(Hv * z));
        using (var white = new SolidBrush(System.Drawing.Color.White)) g.FillRectangle(white, page);
        if (sharp != null && sharpAt == (z, px, py, ClientSize.Width, ClientSize.Height))
        {
            // PDFium fills the whole bitmap white: only the page's own part of it is shown.
            var keep = g.Save();
            g.SetClip(page);
            g.DrawImageUnscaled(sharp, 0, 0);
            g.Restore(keep);
        }
        else
        {
            if (low == null) RenderLow();
            if (low != null)
            {
                g.InterpolationMode = InterpolationMode.Bilinear;
                g.DrawImage(low, page);
            }
            if (!settle.Enabled) { settle.Start(); }
        }
        var st = g.Save();
        g.TranslateTransform((float)px, (float)py);
        g.ScaleTransform((float)z, (float)z);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        cg = g;
        try
        {
            DrawPics4(g);
            DrawCmp4(g);
            foreach (var m in ViewOnly) { drawMark = m; DrawView(g, m); fade = 1; }
            if (OnSheetPage)
            {
                foreach (var m in Marks)
                {
                    if (Gone4(m)) continue;
                    drawMark = m;
                    DrawView(g, m);
                    After4(g, m);
                    fade = 1;
                }
                foreach (var m in Sels.Where(Marks.Contains)) DrawSel(g, m, Sels.Count == 1);
                DrawLive(g);
                if (lasso is { Count: > 1 })
                    using (var lp = new Pen(Blue, 1.5f * Px) { DashPattern = new float[] { 4, 3 } })
                        g.DrawLines(lp, Pts(lasso));
            }
            for (int i = 0; i < Hits.Count; i++)
            {
                var b = Hits[i];
                using var hb = new SolidBrush(i == Hit ? System.Drawing.Color.FromArgb(110, 255, 140, 0) : System.Drawing.Color.FromArgb(80, 255, 214, 0));
                g.FillRectangle(hb, (float)b[0], (float)b[1], (float)(b[2] - b[0]), (float)(b[3] - b[1]));
            }
        }
        finally { cg = null; drawMark = null; fade = 1; g.Restore(st); }
        if (OnSheetPage) DrawPointer(g);
    }

    // ---- glyph helpers for the kinds that draw words and heads ----

    /// <summary>Words with their baseline at y, ending at x when anchorEnd; size in view units.</summary>
    private void Draw(string t, double x, double y, double size, Color c, int weight, bool anchorEnd = false)
    {
        if (cg == null || string.IsNullOrEmpty(t)) return;
        if (anchorEnd)
        {
            using var f = NativePdfFonts.Font(weight, size);
            x -= cg.MeasureString(t, f, PointF.Empty, StringFormat.GenericTypographic).Width;
        }
        Words(cg, t, x, y, size, c, weight, true);
    }

    /// <summary>A filled head at a pointing away from b, in the colour and width of the markup being drawn.</summary>
    private void ArrowHead(double[] a, double[] b)
    {
        if (cg == null) return;
        var m = drawMark;
        double w = m != null && m.W > 0 ? m.W : 2;
        var h = NativePdfMeasure.Head(a[0], a[1], b[0], b[1], w);
        using var br = new SolidBrush(Col(m?.Color));
        cg.FillPolygon(br, new[] { new PointF((float)h[0], (float)h[1]), Pt(a), new PointF((float)h[2], (float)h[3]) });
    }

    /// <summary>The host's words for a markup's measurement when it has them, else the canvas's own.</summary>
    private string RT(NativePdfMark m, Func<string> own)
    {
        string s = null;
        try { s = RulesText?.Invoke(m, Cal); } catch { }
        return string.IsNullOrEmpty(s) ? own() : s;
    }

    // ---- snapping ----

    /// <summary>The sheet page's lines as flat x1,y1,x2,y2 quads in view units, bucketed for SnapNear.</summary>
    private void Snaps()
    {
        double[] f;
        try { f = doc.Segments(Page, V); } catch { f = null; }
        if (f == null || f.Length < 4) return;
        snapMeta = NativePdfEdit.SnapMeta(f, 24);
        var t = NativePdfEdit.SnapTable(f, snapMeta);
        snapStart = t[0]; snapEnt = t[1];
        snapSeen = new int[Math.Max(1, (int)snapMeta[5])];
        snapGen = 0;
        snapF = f;
    }

    // ---- small commands the menus call ----

    private static string NewNid() => "n" + Guid.NewGuid().ToString("N")[..12];
    private void DoCopy() => Copy(false);
    private void DoPaste(bool inPlace = false) => Paste(inPlace);
    private void EditText(NativePdfMark m) { Sels.Clear(); Sels.Add(m); StartEdit(m, false); }
    private void Continue(bool fromStart, bool wall) => Resume(Sel, fromStart);
    private void DeleteCorner(NativePdfMark m, int i)
    {
        Push();
        m.Pts = NativePdfEdit.DropCorner(m.P, i).ToList();
        Invalidate(); Changed?.Invoke();
    }

    /// <summary>True while a markup is in the making or being dragged: edits wait for it.</summary>
    public bool Busy1745 => Drawing || moving != null || groupMove != null || edge != null || boxFrom != null;
}
