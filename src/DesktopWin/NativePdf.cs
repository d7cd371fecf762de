/*
 * Turns page boxes and rotations into affine matrices, laid out as [a,b,c,d,e,f] with x' = a·x +
 * c·y + e and y' = b·x + d·y + f. It uses them to render PDFium pages into GDI+ bitmaps and to map
 * found-text boxes into view points. NativePdfDoc reads every page's box and rotation once when it
 * opens. Render then feeds these into RenderMatrix, and Find feeds them into Viewport. Every
 * PDFium call on the document takes PdfEngine.PdfiumLock, and the closed flag set under it makes
 * later Render and Find calls return nothing. NativePdfMeasure works separately on point arrays,
 * turning them into millimetres and locale-free strings.
 */
using DesktopWin;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;

namespace DesktopWin;

/// <summary>Pure coordinate math for the native viewer.</summary>
public static class NativePdfMath
{
    /// <summary>Effective rotation of a page (the sheet's if it has one, else its page's).</summary>
    public static int Rot(int sheetRot, int pageRot) => (((sheetRot >= 0 ? sheetRot : pageRot) % 360) + 360) % 360;

    /// <summary>Viewport matrix for a rect at a rotation: flips y, turns by quarter turns about the
    /// rect's own centre and maps that centre to the output centre. Returns a,b,c,d,e,f of an
    /// affine matrix.</summary>
    public static double[] Viewport(double x0, double y0, double x1, double y1, int rot)
    {
        // A rotation that isn't exactly 0, 90, 180 or 270 after normalising, such as 45, keeps the
        // rotation-0 matrix below.
        int r = ((rot % 360) + 360) % 360;
        // Rotation 0 is a plain y flip. All four cases have determinant −1, so Invert never
        // divides by zero for these matrices.
        double a = 1, b = 0, c = 0, d = -1;
        if (r == 90) { a = 0; b = 1; c = 1; d = 0; }
        else if (r == 180) { a = -1; b = 0; c = 0; d = 1; }
        else if (r == 270) { a = 0; b = -1; c = -1; d = 0; }
        // The half sizes are the output's half width and height, and the box centre maps onto
        // (vhalfW, vhalfH), the centre of an output sized as Size reports.
        double vcx = (x0 + x1) / 2, vcy = (y0 + y1) / 2, vhalfW = Math.Abs(vcx - x0), vhalfH = Math.Abs(vcy - y0);
        // Only 90 and 270 have a == 0; there the output is turned, so half width and half height
        // trade places.
        if (a == 0) { vhalfW = Math.Abs(vcy - y0); vhalfH = Math.Abs(vcx - x0); }
        // The translation puts the centre on the half sizes. Example: box 0,0,612,792 at rotation
        // 0 gives e = 306 − 306 = 0 and f = 396 + 396 = 792, so (0,0) maps to (0,792) and (0,792)
        // maps to (0,0).
        return new double[] { a, b, c, d, vhalfW - a * vcx - c * vcy, vhalfH - b * vcx - d * vcy };
    }

    /// <summary>A rect's width×height at a given rotation (swapped for the 90/270 cases).</summary>
    public static double[] Size(double x0, double y0, double x1, double y1, int rot)
    {
        int r = ((rot % 360) + 360) % 360;
        // Only exact quarter turns swap: a 612 by 792 box at 90 gives 792 by 612, while at 45 it
        // stays 612 by 792.
        bool swap = r == 90 || r == 270;
        return swap ? new[] { Math.Abs(y1 - y0), Math.Abs(x1 - x0) } : new[] { Math.Abs(x1 - x0), Math.Abs(y1 - y0) };
    }

    public static double[] Apply(double[] m, double x, double y) => new[] { m[0] * x + m[2] * y + m[4], m[1] * x + m[3] * y + m[5] };

    /// <summary>Invert an affine matrix.</summary>
    public static double[] Invert(double[] m)
    {
        double det = m[0] * m[3] - m[1] * m[2];
        double a = m[3] / det, b = -m[1] / det, c = -m[2] / det, d = m[0] / det;
        // The new translation is minus the inverted linear part applied to the old e,f, so
        // Apply(Invert(m), Apply(m, p)) gives back p.
        return new[] { a, b, c, d, -(a * m[4] + c * m[5]), -(b * m[4] + d * m[5]) };
    }

    /// <summary>Compose two affines: "first then second".</summary>
    public static double[] Then(double[] first, double[] second)
    {
        // The product is second × first, so applying the result equals applying first and then
        // second; swapping the arguments reverses the steps.
        var a = second; var b = first;
        return new[]
        {
            a[0] * b[0] + a[2] * b[1], a[1] * b[0] + a[3] * b[1],
            a[0] * b[2] + a[2] * b[3], a[1] * b[2] + a[3] * b[3],
            a[0] * b[4] + a[2] * b[5] + a[4], a[1] * b[4] + a[3] * b[5] + a[5],
        };
    }

    /// <summary>The matrix that renders one page image so it lands exactly under the sheet view, at
    /// the sheet rotation and zoom 'z', with the viewport scrolled to (ox,oy): a unit scale for the
    /// page's fractional size, then the inverse of the page's own viewport, then the sheet rotation,
    /// then zoom and the shift by the scroll.</summary>
    public static double[] RenderMatrix(double x0, double y0, double x1, double y1, int pageRot, int sheetRot, double z, double ox, double oy)
    {
        // Both viewports turn about the same box centre. Going back through baseV and forward
        // through sheetV re-turns the image from the page's own rotation to the sheet's.
        var baseV = Viewport(x0, y0, x1, y1, pageRot); var sheetV = Viewport(x0, y0, x1, y1, sheetRot);
        // The rotated size is cut to whole points, and ax and ay stretch it back to the exact
        // size: width 612.5 gives pw 612 and ax ≈ 1.00082. Sizes under one point keep a scale of 1
        // rather than dividing by zero.
        var sz = Size(x0, y0, x1, y1, pageRot); double pw = Math.Truncate(sz[0]), ph = Math.Truncate(sz[1]);
        double ax = pw >= 1 ? sz[0] / pw : 1, ay = ph >= 1 ? sz[1] / ph : 1;
        var unitScale = new[] { ax, 0.0, 0.0, ay, 0.0, 0.0 };
        // The scroll is subtracted after zooming, so ox and oy are in zoomed output pixels: the
        // point whose zoomed x equals ox lands at bitmap x 0.
        var zoom = new[] { z, 0.0, 0.0, z, -ox, -oy };
        return Then(Then(Then(unitScale, Invert(baseV)), sheetV), zoom);
    }

    /// <summary>A rect as two opposite corners, the smaller coordinates first.</summary>
    public static double[][] RectPts(double ax, double ay, double bx, double by) =>
        new[] { new[] { Math.Min(ax, bx), Math.Min(ay, by) }, new[] { Math.Max(ax, bx), Math.Max(ay, by) } };

    /// <summary>A text note's draw point in view px: maps the view point back to canonical points,
    /// shifts it 3 points for the glyphs' baseline and maps it forward again.</summary>
    public static double[] TextPt(double[] vs, double vx, double vy)
    {
        // Going back to canonical points first makes the 3-point shift follow the rotation. With a
        // plain Viewport matrix, rotation 0 moves the point 3 units up the view and rotation 90
        // moves it 3 units along view x.
        var s = Apply(Invert(vs), vx, vy);
        return Apply(vs, s[0], s[1] + 3);
    }
}

/// <summary>A PDF opened for native drawing on a background thread. Each page's view box and
/// rotation are read once on open; pages render at the page-rotation + sheet-rotation + zoom +
/// scroll of <see cref="NativePdfMath.RenderMatrix"/>.</summary>
internal sealed class NativePdfDoc : IDisposable
{
    /// <summary>
    /// doc is the PDFium document and mem the unmanaged copy of the bytes it loads from. Both stay
    /// alive until Dispose, or they are released together on a failed open.
    /// </summary>
    private IntPtr doc, mem;
    /// <summary>
    /// closed is only read or set under PdfEngine.PdfiumLock, and once it is set Render and Find
    /// stop before touching the handles.
    /// </summary>
    private bool closed;
    // Leaves annotations out of rendering.
    public bool NoAnnots;

    /// <summary>Open on a background thread.</summary>
    public static Task<NativePdfDoc> OpenAsync(byte[] bytes) => Task.Run(() => new NativePdfDoc(bytes));
    /// <summary>
    /// One entry per PDFium page index: view-box corners in points and the page's own rotation in
    /// degrees (0, 90, 180 or 270). Only the constructor fills it.
    /// </summary>
    public readonly List<(double X0, double Y0, double X1, double Y1, int PageRot)> Pages = new();

    public NativePdfDoc(byte[] bytes)
    {
        // The engine is initialised before the lock is taken; every native call below then runs
        // under the lock.
        PdfEngine.PdfiumInit();
        lock (PdfEngine.PdfiumLock)
        {
            // At least one byte is allocated, so an empty array still yields a buffer to hand to
            // the loader.
            mem = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
            Marshal.Copy(bytes, 0, mem, bytes.Length);
            doc = Pdfium.FPDF_LoadMemDocument(mem, bytes.Length, null);
            // The buffer is freed here because a constructor that throws returns no object for
            // anyone to Dispose.
            if (doc == IntPtr.Zero) { Marshal.FreeHGlobal(mem); mem = IntPtr.Zero; throw new Exception("This PDF couldn't be opened here."); }
            var n = Pdfium.FPDF_GetPageCount(doc);
            for (var i = 0; i < n; i++)
            {
                var p = Pdfium.FPDF_LoadPage(doc, i);
                // A page that won't load still gets an entry, a 612 by 792 box at rotation 0, so
                // list indexes keep matching PDFium page indexes.
                if (p == IntPtr.Zero) { Pages.Add((0, 0, 612, 792, 0)); continue; }
                var v = PdfEngine.View(p);
                // Rotation comes in quarter turns. The double modulo keeps it in 0 to 3 even when
                // negative, and ×90 gives degrees: 3 becomes 270.
                var pr = ((Pdfium.FPDFPage_GetRotation(p) % 4) + 4) % 4 * 90;
                Pages.Add((v.x, v.y, v.x + v.w, v.y + v.h, pr));
                Pdfium.FPDF_ClosePage(p);
            }
            // A document with no pages is closed and its buffer freed before throwing, the same as
            // a failed load.
            if (Pages.Count == 0) { Pdfium.FPDF_CloseDocument(doc); Marshal.FreeHGlobal(mem); doc = mem = IntPtr.Zero; throw new Exception("This PDF has no pages."); }
        }
    }

    /// <summary>Render one page into a bitmap: PDF content into the whole bitmap at the
    /// page-rotation + sheet-rotation + zoom + scroll of RenderMatrix.</summary>
    public Bitmap Render(int p, int sheetRot, double z, double ox, double oy, int W, int H)
    {
        // An out-of-range p throws from the list indexer before any bitmap or native call is made.
        var pg = Pages[p];
        var m = NativePdfMath.RenderMatrix(pg.X0, pg.Y0, pg.X1, pg.Y1, pg.PageRot, sheetRot, z, ox, oy);
        var bmp = new Bitmap(W, H, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, W, H), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        // ok is set only once the render call returns. Every other exit leaves it false, so the
        // finally disposes the bitmap and the caller gets null or the exception.
        bool ok = false;
        try
        {
            lock (PdfEngine.PdfiumLock)
            {
                // After Dispose() there is no image to give back; the bitmap is disposed below.
                if (closed) return null!;
                var page = Pdfium.FPDF_LoadPage(doc, p);
                if (page == IntPtr.Zero) return null!;
                // The PDFium bitmap wraps the locked GDI+ pixel buffer and its stride, so
                // rendering writes straight into bmp.
                var fbmp = NativePdfium.FPDFBitmap_CreateEx(W, H, NativePdfium.BGRA, data.Scan0, data.Stride);
                try
                {
                    // The bitmap is filled opaque white first, so the page is drawn on white
                    // rather than on the bitmap's initial pixels.
                    Pdfium.FPDFBitmap_FillRect(fbmp, 0, 0, W, H, 0xFFFFFFFF);
                    var mtx = new Pdfium.FS_MATRIX { a = (float)m[0], b = (float)m[1], c = (float)m[2], d = (float)m[3], e = (float)m[4], f = (float)m[5] };
                    // The clip is the whole bitmap, so the matrix alone decides which part of the
                    // page shows.
                    var clip = new Pdfium.FS_RECTF { left = 0, top = 0, right = W, bottom = H };
                    // Annotations (unless NoAnnots) and LCD text.
                    Pdfium.FPDF_RenderPageBitmapWithMatrix(fbmp, page, ref mtx, ref clip, (NoAnnots ? 0 : NativePdfium.ANNOT) | NativePdfium.LCD_TEXT);
                    ok = true;
                }
                finally { Pdfium.FPDFBitmap_Destroy(fbmp); Pdfium.FPDF_ClosePage(page); }
            }
        }
        finally { bmp.UnlockBits(data); if (!ok) bmp.Dispose(); }
        // This is reached only when ok is true, and the caller then owns the bitmap.
        return bmp;
    }

    /// <summary>Find a string on a page. Returns each occurrence's bounding box in viewport points
    /// at rotation 'rot', padded by one point. Up to 500 matches.</summary>
    public List<double[]> Find(int p, string q, int rot)
    {
        var outList = new List<double[]>();
        // A null query counts as empty, and surrounding whitespace is trimmed, so "  wall "
        // searches for "wall".
        var needle = (q ?? "").Trim();
        // invalid/out-of-range page: match nothing rather than addressing a phantom page.
        if (needle.Length == 0 || p < 0 || p >= Pages.Count) return outList;
        var pg = Pages[p];
        // The page is mapped at 'rot' only, with no zoom or scroll, so results are in viewport
        // points.
        var vs = NativePdfMath.Viewport(pg.X0, pg.Y0, pg.X1, pg.Y1, rot);
        lock (PdfEngine.PdfiumLock)
        {
            // Page accessors after Dispose() would reach into a closed document.
            if (closed) return outList;
            var page = Pdfium.FPDF_LoadPage(doc, p);
            if (page == IntPtr.Zero) return outList;
            var tp = Pdfium.FPDFText_LoadPage(page);
            try
            {
                if (tp == IntPtr.Zero) return outList;
                // At most 400000 characters are read; text past that limit is never searched.
                var n = Math.Min(Pdfium.FPDFText_CountChars(tp), 400000);
                var sb = new System.Text.StringBuilder(n);
                for (int i = 0; i < n; i++)
                {
                    var ch = Pdfium.FPDFText_GetUnicode(tp, i);
                    // Exactly one char is appended per PDFium index, so an index into 'full' is
                    // also the index used for char boxes below. Zero, CR, LF and code points above
                    // 0xFFFF become spaces, so a space in the query also matches a line break.
                    sb.Append(ch != 0 && ch <= 0xFFFF && ch != '\r' && ch != '\n' ? (char)ch : ' ');
                }
                var full = sb.ToString();
                int from = 0, idx;
                while (outList.Count < 500 && (idx = full.IndexOf(needle, from, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    // Starting at the extremes means a match with no char boxes leaves maxX below
                    // minX and is dropped at the check below.
                    double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                    for (int k = idx; k < idx + needle.Length; k++)
                    {
                        if (Pdfium.FPDFText_GetCharBox(tp, k, out var l, out var r, out var b, out var t) == 0) continue;
                        // All four corners are mapped because, after a quarter turn, the
                        // left-bottom corner is no longer the minimum.
                        foreach (var c in new[] { (l, b), (r, t), (l, t), (r, b) })
                        {
                            var v = NativePdfMath.Apply(vs, c.Item1, c.Item2);
                            minX = Math.Min(minX, v[0]); minY = Math.Min(minY, v[1]);
                            maxX = Math.Max(maxX, v[0]); maxY = Math.Max(maxY, v[1]);
                        }
                    }
                    if (maxX > minX)
                        outList.Add(new[] { minX - 1, minY - 1, maxX + 1, maxY + 1 });
                    // Searching resumes after the whole match, so matches never overlap: "aa" in
                    // "aaaa" is found at 0 and 2 only.
                    from = idx + needle.Length;
                }
                return outList;
            }
            finally { if (tp != IntPtr.Zero) Pdfium.FPDFText_ClosePage(tp); Pdfium.FPDF_ClosePage(page); }
        }
    }

    /// <summary>
    /// The page's drawn lines as flat x1,y1,x2,y2 quads in the view units vs maps to; curves go
    /// point to point. What the canvas snaps to.
    /// </summary>
    public double[] Segments(int p, double[] vs)
    {
        var f = new List<double>();
        lock (PdfEngine.PdfiumLock)
        {
            if (closed) return null;
            var page = Pdfium.FPDF_LoadPage(doc, p);
            if (page == IntPtr.Zero) return null;
            void Walk(Func<int, nint> get, int n, double[] M, int depth)
            {
                for (int i = 0; i < n && f.Count < 800000; i++)
                {
                    nint o = get(i);
                    if (o == 0) continue;
                    int t = Pdfium.FPDFPageObj_GetType(o);
                    if (t != 2 && (t != 5 || depth >= 12)) continue;   // 2 = path, 5 = form
                    Pdfium.FPDFPageObj_GetMatrix(o, out var fm);
                    var C = NativePdfMath.Then(new double[] { fm.a, fm.b, fm.c, fm.d, fm.e, fm.f }, M);
                    if (t == 5) { nint form = o; Walk(k => Pdfium.FPDFFormObj_GetObject(form, (uint)k), Pdfium.FPDFFormObj_CountObjects(o), C, depth + 1); continue; }
                    Pdfium.FPDFPath_GetDrawMode(o, out int fill, out int stroke);
                    if (fill == 0 && stroke == 0) continue;
                    double[] first = null, last = null;
                    for (int j = 0, ns = Pdfium.FPDFPath_CountSegments(o); j < ns; j++)
                    {
                        nint seg = Pdfium.FPDFPath_GetPathSegment(o, j);
                        Pdfium.FPDFPathSegment_GetPoint(seg, out var x, out var y);
                        var v = NativePdfMath.Apply(C, x, y);
                        if (Pdfium.FPDFPathSegment_GetType(seg) == 2 || last == null) first = v;   // 2 = move
                        else f.AddRange(new[] { last[0], last[1], v[0], v[1] });
                        last = v;
                        if (Pdfium.FPDFPathSegment_GetClose(seg) != 0 && first != null) { f.AddRange(new[] { v[0], v[1], first[0], first[1] }); last = first; }
                    }
                }
            }
            try { Walk(k => Pdfium.FPDFPage_GetObject(page, k), Pdfium.FPDFPage_CountObjects(page), vs, 0); }
            finally { Pdfium.FPDF_ClosePage(page); }
        }
        return f.ToArray();
    }

    public void Dispose()
    {
        // A second call sees closed and returns at once. Holding the lock makes this wait for any
        // Render or Find in progress, and the buffer is freed only after the document is closed.
        lock (PdfEngine.PdfiumLock) { if (closed) return; closed = true; if (doc != IntPtr.Zero) Pdfium.FPDF_CloseDocument(doc); if (mem != IntPtr.Zero) Marshal.FreeHGlobal(mem); doc = mem = IntPtr.Zero; }
    }
}

/// <summary>Measurement maths for markups. Points are canonical (72 pt per inch); a calibration is
/// millimetres per point. Numbers are formatted locale-free, with ',' thousands grouping via
/// <see cref="Group"/>.</summary>
public static class NativePdfMeasure
{
    /// <summary>Hypotenuse: both legs scaled by the larger one, squares summed with compensation,
    /// then square root and rescale.</summary>
    public static double Hyp(double x, double y)
    {
        // Dividing by the larger leg keeps both squares within 0 to 1, so very large or tiny
        // inputs neither overflow nor underflow. When both legs are zero, 0 is returned before any
        // division.
        double ax = Math.Abs(x), ay = Math.Abs(y), max = Math.Max(ax, ay);
        if (max == 0) return 0.0;
        // roundoff carries the error of the previous addition and is taken off the next term,
        // compensating the sum.
        double roundoff = 0, sum = 0; double t = ax / max; double di = t * t - roundoff, sum2 = sum + di; roundoff = sum2 - sum - di; sum = sum2;
        t = ay / max; di = t * t - roundoff; sum2 = sum + di; roundoff = sum2 - sum - di; sum = sum2;
        // Example: Hyp(3,4) sums 0.75² + 1² = 1.5625, whose root 1.25 times 4 gives 5.
        double r = Math.Sqrt(sum); return r * max;
    }

    /// <summary>Polyline length in points.</summary>
    public static double LenPts(double[][] p)
    { double s = 0; for (int i = 1; i < p.Length; i++) s += Hyp(p[i][0] - p[i-1][0], p[i][1] - p[i-1][1]); return s; }

    /// <summary>Shoelace area in points.</summary>
    public static double AreaPts(double[][] p)
    { double a=0; for(int i=0;i<p.Length;i++){var q=p[(i+1)%p.Length]; a+=p[i][0]*q[1]-q[0]*p[i][1];} return Math.Abs(a/2); }

    /// <summary>Polyline length in mm at a calibration.</summary>
    public static double LenMm(double[][] p, double cal) => LenPts(p) * cal;
    /// <summary>
    /// Area scales with the square of mm per point: at cal 2, one square point is 4 mm².
    /// </summary>
    public static double AreaMm2(double[][] p, double cal) => AreaPts(p) * cal * cal;
    /// <summary>mm per point derived from a two-point length against a labelled mm.</summary>
    public static double CalFromLength(double mm, double[][] two) { double pts = LenPts(two); return (mm>0 && pts>0) ? mm/pts : 0; }
    /// <summary>Ratio calibration: each canonical point is 1/72 in, so a 1:N scale makes one
    /// point N×25.4/72 mm.</summary>
    public static double CalFromRatio(double n) => n * 25.4 / 72;
    /// <summary>
    /// 0.3528 is close to 25.4/72, so this undoes CalFromRatio and rounds half up.
    /// CalFromRatio(100) ≈ 35.2778, which divided by 0.3528 is about 99.99 and rounds to 100.
    /// </summary>
    public static double Ratio(double cal) => Math.Floor(cal / 0.3528 + 0.5);
    /// <summary>'1:100' etc.</summary>
    public static string ScaleText(double cal, string calBy)
    {
        // The negated test also sends NaN to "Scale not set".
        if (!(cal > 0)) return "Scale not set";
        // A stored label such as "1:50" is shown as entered rather than rebuilt from cal.
        if (calBy != null && calBy.StartsWith("1:")) return calBy;
        return "1:" + Ratio(cal).ToString();
    }
    /// <summary>
    /// Gives the angle at vertex p[1] between the rays to p[0] and p[2]. Points after the third are
    /// ignored, and fewer than three give 0.
    /// </summary>
    public static double AngleDeg(double[][] p)
    {
        if (p.Length < 3) return 0;
        double a = Math.Atan2(p[0][1] - p[1][1], p[0][0] - p[1][0]), b = Math.Atan2(p[2][1] - p[1][1], p[2][0] - p[1][0]);
        // The difference of two atan2 results can reach 360, so it is folded to the smaller side:
        // rays at 170° and −170° differ by 340, reported as 20.
        double d = Math.Abs(a - b) * 180 / Math.PI; if (d > 180) d = 360 - d; return d;
    }
    /// <summary>Drop points closer than 0.01 to the one before.</summary>
    public static double[][] Dedup(double[][] p)
    {
        // Each point is compared with the one before it in the input, not with the last one kept,
        // and the first point is always kept.
        var o = new List<double[]>(); for (int i = 0; i < p.Length; i++) if (i == 0 || Hyp(p[i][0] - p[i-1][0], p[i][1] - p[i-1][1]) > 0.01) o.Add(p[i]); return o.ToArray();
    }
    /// <summary>toFixed(d) with round-half-up, thousands grouped — locale-free.</summary>
    public static string Fixed(double x, int d) => Group(RoundDec(x.ToString("R", System.Globalization.CultureInfo.InvariantCulture), d));
    /// <summary>
    /// Rounds the digits of the round-trip string, not the binary value. So 1.005 at d = 2 gives
    /// "1.01": digits "1005", point 1, kept "100", and the next digit "5" rounds it to "101".
    /// </summary>
    public static string RoundDec(string s, int d)
    {
        // Round the decimal representation half-up, which no IEEE rounding mode does.
        bool neg = s.StartsWith("-"); if (neg) s = s.Substring(1);
        // An exponent such as the one in "1E-05" is stripped here and folded into the point
        // position.
        int exp = 0; int ei = s.IndexOf('e'); if (ei < 0) ei = s.IndexOf('E'); if (ei >= 0) { exp = int.Parse(s.Substring(ei + 1), System.Globalization.CultureInfo.InvariantCulture); s = s.Substring(0, ei); }
        // point counts the digits before the decimal point after the exponent shift: "1E-05" gives
        // digits "1" and point −4.
        int dot = s.IndexOf('.'); var digits = dot < 0 ? s : s.Substring(0, dot) + s.Substring(dot + 1); int point = (dot < 0 ? s.Length : dot) + exp;
        // Left-pad so the point is never negative, right-pad so the digit after the kept ones exists.
        while (point < 0) { digits = "0" + digits; point++; } while (digits.Length < point + d + 1) digits += "0";
        // kept holds the integer digits plus d decimals; rest is the first dropped digit and alone
        // decides the rounding.
        var kept = digits.Substring(0, point + d); var rest = digits[point + d];
        // The carry runs right to left, and a carry out of the top digit prepends "1" and moves
        // the point. Example: 9.996 at d = 2 keeps "999", becomes "1000" with point 2, and gives
        // "10.00".
        if ("0123456789".IndexOf(rest) >= 5) { var up = ""; bool carry = true; for (int i = kept.Length - 1; i >= 0; i--) { int v = "0123456789".IndexOf(kept[i]) + (carry ? 1 : 0); carry = v == 10; if (carry) v = 0; up = "0123456789"[v].ToString() + up; } if (carry) { up = "1" + up; point++; } kept = up; }
        // Leading zeros from padding are trimmed down to at least "0", and d = 0 produces no
        // decimal point.
        var ip = kept.Substring(0, point).TrimStart('0'); if (ip.Length == 0) ip = "0"; var fp = kept.Substring(point);
        return (neg ? "-" : "") + ip + (d > 0 ? "." + fp : "");
    }
    /// <summary>
    /// A comma goes before each integer digit that has a multiple of three digits after it, so
    /// "1234567.89" becomes "1,234,567.89"; the sign and fraction are kept as they are.
    /// </summary>
    public static string Group(string s) { string sgn = ""; if (s.StartsWith("-")) { sgn = "-"; s = s.Substring(1); } int dot = s.IndexOf('.'); string ip = dot < 0 ? s : s.Substring(0, dot), fp = dot < 0 ? "" : s.Substring(dot); string gg = ""; for (int i = 0; i < ip.Length; i++) { if (i > 0 && (ip.Length - i) % 3 == 0) gg += ","; gg += ip[i]; } return sgn + gg + fp; }
    /// <summary>
    /// The unit is chosen before rounding, so 1234.5 shows as "1.235 m" but 999.6 shows as "1,000
    /// mm".
    /// </summary>
    public static string FmtLen(double mm) => mm >= 1000 ? Fixed(mm / 1000, 3) + " m" : Fixed(mm, 0) + " mm";
    /// <summary>
    /// Dividing by 1e6 turns mm² into m², and the sign is dropped: 2,500,000 mm² shows as "2.50
    /// m²".
    /// </summary>
    public static string FmtArea(double mm2) => Fixed(Math.Abs(mm2) / 1e6, 2) + " m²";
    /// <summary>
    /// One decimal, so 89.96 shows as "90.0°".
    /// </summary>
    public static string FmtAng(double d) => Fixed(d, 1) + "°";

    /// <summary>Arrowhead: two base points flanking the tip toward the tail.</summary>
    public static double[] Head(double tx, double ty, double fx, double fy, double w)
    { var a = Math.Atan2(ty - fy, tx - fx); double h = 7 + w * 2.6, s = .42; return new[] { tx - h * Math.Cos(a - s), ty - h * Math.Sin(a - s), tx - h * Math.Cos(a + s), ty - h * Math.Sin(a + s) }; }
    /// <summary>Callout text box: width from longest line, height from wrapped lines, placed on the
    /// side of the point away from the tip.</summary>
    public static double[] CallBox(double tx, double ty, double px, double py, double maxChars, double lines, double fs)
    { double w = Math.Max(60, Math.Min(240, maxChars * fs * .58 + 10)), h = lines * fs * 1.15 + 10; double bx = px >= tx ? px : px - w, by = py - h / 2; return new[] { bx, by, bx + w, by + h }; }
    /// <summary>The midpoint of the box side facing the point — decides which edge a leader joins.</summary>
    public static double[] Join(double tx, double ty, double x0, double y0, double x1, double y1)
    { var dx = tx - (x0 + x1) / 2; var dy = ty - (y0 + y1) / 2; return Math.Abs(dx) / (x1 - x0 + 1) > Math.Abs(dy) / (y1 - y0 + 1) ? new[] { dx < 0 ? x0 : x1, (y0 + y1) / 2 } : new[] { (x0 + x1) / 2, dy < 0 ? y0 : y1 }; }
    /// <summary>Lines a text takes at a width, by an average character width.</summary>
    public static double WrapLines(string text, double width, double fs)
    { double n = 0; var cpl = Math.Max(1, Math.Floor((width - 8) / (fs * .52))); foreach (var seg in text.Split('\n')) n += Math.Max(1, Math.Ceiling(seg.Length / cpl)); return n; }
    /// <summary>The widest line's character count.</summary>
    public static double MaxLine(string text) { double m = 0; foreach (var seg in text.Split('\n')) if (seg.Length > m) m = seg.Length; return m; }
    /// <summary>Revision cloud: half-circle scallops along each side of the bounding rect, returned
    /// as a flattened polyline.</summary>
    public static double[][] CloudPts(double x0, double y0, double x1, double y1)
    {
        // Taking minima lets the two corners come in either order.
        double lo = Math.Min(x0, x1), top = Math.Min(y0, y1), w = Math.Abs(x1 - x0), h = Math.Abs(y1 - y0);
        // The scallop length is a sixth of the shorter side, never below 6; the floor of 4 never
        // wins. A 120 by 60 rect gives 10.
        double l = Math.Max(Math.Max(4, Math.Min(w, h) / 6), 6);
        // The first corner is repeated so that verts[v] to verts[v+1] walks all four sides.
        double[][] verts = { new double[]{lo, top}, new double[]{lo + w, top}, new double[]{lo + w, top + h}, new double[]{lo, top + h}, new double[]{lo, top} };
        // The start corner is added once; each arc below adds only its later points, and the last
        // of those is the next arc's start.
        var pts = new List<double[]>(); pts.Add(new double[]{lo, top});
        for (int v = 0; v < 4; v++)
        {
            var a = verts[v]; var b = verts[v + 1]; double sl = Hyp(b[0] - a[0], b[1] - a[1]);
            // Each side gets at least one scallop, with r half of each chord. For 120 by 60: the
            // top gets 120/20 = 6 scallops and the left 60/20 = 3, both r = 10. A zero-length side
            // gives one scallop of radius 0, so 8 points land on the corner.
            double n = Math.Max(1, Math.Floor(sl / (l * 2) + .5)); double r = sl / n / 2, st = 8;
            for (int j2 = 0; j2 < n; j2++)
            {
                double bxA = a[0] + (b[0] - a[0]) * j2 / n, byA = a[1] + (b[1] - a[1]) * j2 / n;
                double bxB = a[0] + (b[0] - a[0]) * (j2+1) / n, byB = a[1] + (b[1] - a[1]) * (j2+1) / n;
                double cx = (bxA + bxB) / 2, cy = (byA + byB) / 2;
                // a1 points from the chord centre to the chord start, so sweeping it by π ends
                // exactly at the chord end.
                double a1 = Math.Atan2(byA - cy, bxA - cx);
                // With the corners in this order, increasing the angle puts every arc outside the
                // rect; along the first side, for example, the points have y below the minimum y.
                for (int i = 1; i <= st; i++) { double ang = a1 + Math.PI * i / st; pts.Add(new[]{cx + r * Math.Cos(ang), cy + r * Math.Sin(ang)}); }
            }
        }
        // The result holds 1 + 8 × (total scallops) points.
        return pts.ToArray();
    }
    /// <summary>Distance from a point to a segment.</summary>
    public static double SegDist(double x, double y, double ax, double ay, double bx, double by)
    { double dx = bx - ax, dy = by - ay, l2 = dx*dx + dy*dy; if (l2 == 0) l2 = 1; double t = Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / l2)); return Hyp(ax + t * dx - x, ay + t * dy - y); }
}
