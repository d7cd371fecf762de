/*
 * Builds one clickable thumbnail box and page-number label per page in the constructor, then, the
 * first time the panel becomes visible, renders each page on a worker thread and hands each bitmap
 * to its box on the UI thread. The boxes list is indexed by page number and shared by the click
 * handlers, the highlight routine and the render loop.
 */
using System.Globalization;
using System.Windows.Forms;

namespace DesktopWin;

/// <summary>Medialesten: renderar varje sida i liten skala i en bakgrundstråd allt
/// eftersom panelen visas. Klick hoppar till sidan; aktiv
/// sidas kant framhävs via samma PageChanged som huvudrutan.</summary>
internal sealed class NativePdfThumbs : FlowLayoutPanel
{
    private readonly NativePdfDoc doc;
    private readonly NativePdfCanvas view;
    private bool started;
    private readonly List<PictureBox> boxes = [];

    public NativePdfThumbs(NativePdfDoc doc, NativePdfCanvas view)
    {
        this.doc = doc;
        this.view = view;
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        AutoScroll = true;
        Width = 156;
        BackColor = Color.FromArgb(64, 64, 64);
        Padding = new Padding(8);
        for (int p = 0; p < doc.Pages.Count; p++)
        {
            // Copies the loop variable so each click handler keeps its own page index instead of
            // the shared loop counter.
            int page = p;
            var box = new PictureBox
            {
                Width = 120,
                Height = 90,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                Margin = new Padding(4, 4, 4, 0),
                Cursor = Cursors.Hand
            };
            var num = new Label
            {
                Text = (p + 1).ToString(CultureInfo.InvariantCulture),
                ForeColor = Color.Gainsboro,
                Width = 120,
                TextAlign = ContentAlignment.TopCenter,
                Margin = new Padding(4, 0, 4, 6)
            };
            box.Click += (_, _) => view.GoTo(page);
            boxes.Add(box);
            Controls.Add(box);
            Controls.Add(num);
        }
        view.PageChanged += Mark;
        // Applies the highlight for the current page right away rather than waiting for the first
        // PageChanged.
        Mark();
    }

    private void Mark()
    {
        for (int i = 0; i < boxes.Count; i++)
            boxes[i].BorderStyle = i == view.Page ? BorderStyle.Fixed3D : BorderStyle.None;
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Rendering starts only the first time Visible becomes true, so hiding and reshowing the
        // panel does not render again.
        if (!Visible || started) return;
        started = true;
        int n = doc.Pages.Count;
        Task.Run(() =>
        {
            for (int p = 0; p < n; p++)
            {
                if (IsDisposed) return;
                var (bx, by, bw, bh, r0) = doc.Pages[p];
                int rot = view.RotOf(p);
                double[] sz = NativePdfMath.Size(bx, by, bw, bh, rot);
                // Fits the rotated page inside 240 by 240: a 600 by 800 page gives min(0.4, 0.3) =
                // 0.3, so a 180 by 240 bitmap; Max(1, ...) keeps a zero size from dividing by
                // zero.
                double sc = Math.Min(240 / Math.Max(1, sz[0]), 240 / Math.Max(1, sz[1]));
                int W = Math.Max(1, (int)(sz[0] * sc)), H = Math.Max(1, (int)(sz[1] * sc));
                Bitmap? bmp;
                try { bmp = doc.Render(p, rot, sc, 0, 0, W, H); }
                catch { bmp = null; }
                // A page that throws or returns no bitmap is skipped and keeps its blank white
                // box.
                if (bmp is null) continue;
                int page = p;
                try
                {
                    // If posting to the UI thread throws, the bitmap is freed and rendering stops.
                    BeginInvoke(() =>
                    {
                        if (IsDisposed) { bmp.Dispose(); return; }
                        PictureBox b = boxes[page];
                        // Keeps the bitmap's aspect at the 120 box width, at least 40: the 180 by
                        // 240 example gives 160.
                        b.Height = Math.Max(40, (int)(120.0 * H / W));
                        b.Image?.Dispose();
                        b.Image = bmp;
                    });
                }
                catch { bmp.Dispose(); return; }
            }
        });
    }

    protected override void Dispose(bool disposing)
    {
        // Frees the bitmaps held by the boxes before the controls themselves are disposed.
        if (disposing)
            foreach (PictureBox b in boxes)
            {
                b.Image?.Dispose();
                b.Image = null;
            }
        base.Dispose(disposing);
    }
}
