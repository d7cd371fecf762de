/*
 * Turns a PDF byte buffer into a cache folder named by its content hash, and serves from that
 * folder page geometry, JPEG tiles, thumbnails, binary vector-path logs and pdf.js-style text
 * items. Open validates and hashes the bytes, writes file.pdf and meta.json, then starts
 * background warm-up of tiles and thumbnails. Tile/Sheet, Ops, Text and Thumb each return a cached
 * file when there is one, otherwise ask the worker pool to produce it in another process, and
 * otherwise compute it here. Every pdfium call goes through one static lock, and loaded documents
 * come from the small cache in Doc. Sweep deletes folders whose meta.json has not been touched for
 * 30 days, and Open touches that file whenever it reuses a folder.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DesktopWin;

/// <summary>
/// Native PDF rendering through the dynamically loaded pdfium.dll. Each document is cached on
/// disk under its SHA-1, with its page sizes, 512px JPEG tiles at three zoom levels, vector
/// operator logs, text and thumbnails. The heavy work goes to worker processes when a pool is
/// available and runs in-process otherwise.
/// </summary>
public sealed class PdfEngine
{
    /// <summary>One lock per process: pdfium is not thread-safe, so every call into it is
    /// serialised through this object.</summary>
    static readonly object pdfium = new();
    /// <summary>
    /// Set once, after FPDF_InitLibrary succeeds. It is read and written only while the pdfium lock
    /// is held, so initialisation runs at most once per process.
    /// </summary>
    static bool inited;

    /// <summary>
    /// Lets other code in the assembly serialise its own pdfium calls with the calls made here.
    /// </summary>
    internal static object PdfiumLock => pdfium;

    internal static void PdfiumInit()
    {
        lock (pdfium) { if (!inited) { Pdfium.FPDF_InitLibrary(); inited = true; } }
    }

    /// <summary>
    /// Tile edge in pixels. Tile file names count columns and rows in units of this size.
    /// </summary>
    public const int TILE = 512;
    /// <summary>
    /// Render scales, indexed by zoom level z from 0 to 2. At scale 1 one page unit is one pixel,
    /// so a 612-unit-wide page is 612, 1224 or 2448 pixels wide.
    /// </summary>
    public static readonly double[] LEVELS = { 1, 2, 4 };

    readonly string dir;
    readonly bool worker;
    readonly PdfPool pool;
    /// <summary>
    /// Maps id to the loaded document handle and the unmanaged buffer it was loaded from. The
    /// buffer is freed only after its document is closed. It is touched only under the pdfium lock.
    /// </summary>
    readonly Dictionary<string, (nint doc, nint mem)> open = new();
    /// <summary>
    /// In-flight sheet renders keyed "id/p/z". It is guarded by jl, which also guards the Drawn
    /// totals.
    /// </summary>
    readonly Dictionary<string, Task> jobs = new();
    readonly object jl = new();

    public PdfEngine(string cache, bool worker = false)
    {
        dir = Path.Combine(cache, "pdf12-v2");
        Directory.CreateDirectory(dir);
        // The old cache tree.
        try { var old = Path.Combine(cache, "pdf12"); if (Directory.Exists(old)) Directory.Delete(old, true); } catch { }
        this.worker = worker;
        // A worker instance, running inside a helper process, has no pool and never sweeps, so it
        // never delegates again. Only the main instance prunes the cache.
        if (!worker) { pool = new PdfPool(cache); Task.Run(Sweep); }
    }
    /// <summary>Stop the worker processes when the app closes.</summary>
    public void Stop() => pool?.Stop();

    /// <summary>
    /// True when pdfium initialises. Any exception from initialisation, such as the native library
    /// failing to load, yields false.
    /// </summary>
    public bool Available
    {
        get { try { lock (pdfium) { if (!inited) { Pdfium.FPDF_InitLibrary(); inited = true; } } return true; } catch { return false; } }
    }

    string At(string id, string f) => Path.Combine(dir, id, f);
    /// <summary>
    /// Accepts exactly 40 hex digits, the form Open gives ids, so an id can only name a folder
    /// directly under dir. A null id gives false.
    /// </summary>
    public static bool OkId(string id) => id?.Length == 40 && id.All(Uri.IsHexDigit);

    /// <summary>Loaded once and kept open; at most three documents stay loaded.</summary>
    nint Doc(string id)
    {
        // The caller must hold the pdfium lock, as Open, Draw, Ops and Text do.
        if (open.TryGetValue(id, out var d)) return d.doc;
        if (!inited) { Pdfium.FPDF_InitLibrary(); inited = true; }
        var bytes = File.ReadAllBytes(At(id, "file.pdf"));
        // The bytes are copied into unmanaged memory that lives as long as the loaded document.
        var mem = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, mem, bytes.Length);
        var doc = Pdfium.FPDF_LoadMemDocument(mem, bytes.Length, null);
        // On a load failure the buffer is freed before throwing, so nothing is left allocated.
        if (doc == 0) { Marshal.FreeHGlobal(mem); throw new Exception("The PDF could not be read on this PC."); }
        // Eviction happens only after the new document has loaded. It closes the first entry in
        // enumeration order, then the new entry is added, so at most three stay open.
        if (open.Count >= 3)
        {
            var k = open.First();
            Pdfium.FPDF_CloseDocument(k.Value.doc);
            Marshal.FreeHGlobal(k.Value.mem);
            open.Remove(k.Key);
        }
        open[id] = (doc, mem);
        return doc;
    }

    public Dictionary<string, object> Open(byte[] buf)
    {
        // Needs at least 8 bytes and "%PDF-" somewhere in the first 1024. A file with 200 bytes of
        // junk before the header still passes.
        if (buf.Length < 8 || Encoding.ASCII.GetString(buf, 0, Math.Min(1024, buf.Length)).IndexOf("%PDF-", StringComparison.Ordinal) < 0)
            throw new ArgumentException("That is not a PDF.");
        // The id is the lowercase hex SHA-1 of the content, so identical bytes share one cache
        // folder and the id passes OkId.
        var id = Convert.ToHexString(SHA1.HashData(buf)).ToLowerInvariant();
        var meta = Meta(id);
        // Cache hit: touching meta.json restarts Sweep's 30-day clock. The map returned here is
        // re-read by Meta, so it lacks "bytes" and "at".
        if (meta != null) { File.SetLastWriteTimeUtc(At(id, "meta.json"), DateTime.UtcNow); return meta; }
        Directory.CreateDirectory(Path.Combine(dir, id));
        File.WriteAllBytes(At(id, "file.pdf"), buf);
        var pages = new List<Dictionary<string, object>>();
        lock (pdfium)
        {
            if (!inited) { Pdfium.FPDF_InitLibrary(); inited = true; }
            var doc = Doc(id);
            // A page that fails to load is skipped, so "n" is the number of pages that loaded.
            for (int i = Pdfium.FPDF_GetPageCount(doc), p = 0; p < i; p++)
            {
                var pg = Pdfium.FPDF_LoadPage(doc, p);
                if (pg == 0) continue;
                var (x0, y0, w, h) = View(pg);
                // pdfium reports rotation in quarter turns. The double modulo maps negative values
                // into 0..3 before the multiply by 90, so 3 becomes 270 and -1 also becomes 270.
                int rot = (Pdfium.FPDFPage_GetRotation(pg) % 4 + 4) % 4 * 90;
                // Width and height are rounded to two decimals. The origin is stored unrounded.
                pages.Add(new() { ["w"] = Math.Round(w * 100) / 100, ["h"] = Math.Round(h * 100) / 100, ["x0"] = x0, ["y0"] = y0, ["rot"] = rot });
                Pdfium.FPDF_ClosePage(pg);
            }
        }
        meta = new() { ["id"] = id, ["n"] = pages.Count, ["pages"] = pages, ["bytes"] = buf.Length, ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        // meta.json is written before WarmUp starts, because the background sheets and thumbnails
        // read it through Meta.
        File.WriteAllText(At(id, "meta.json"), JsonSerializer.Serialize(meta));
        WarmUp(id, pages.Count);
        return meta;
    }

    /// <summary>The visible page box: the MediaBox intersected with the CropBox, in page units
    /// (points at scale 1).</summary>
    internal static (double x, double y, double w, double h) View(nint pg)
    {
        Pdfium.FPDFPage_GetMediaBox(pg, out var l, out var b, out var r, out var t);
        // Corners are normalised because a box may list its edges in either order.
        double x0 = Math.Min(l, r), y0 = Math.Min(b, t), x1 = Math.Max(l, r), y1 = Math.Max(b, t);
        // A non-zero return means the page has a CropBox. It is clipped to the MediaBox, and if
        // the two do not overlap the MediaBox is kept. Example: media 0,0,612,792 and crop
        // 50,50,700,700 give origin 50,50 with w 562 and h 650.
        if (Pdfium.FPDFPage_GetCropBox(pg, out var cl, out var cb, out var cr, out var ct) != 0)
            {
            double cx0 = Math.Max(x0, Math.Min(cl, cr)), cy0 = Math.Max(y0, Math.Min(cb, ct));
            double cx1 = Math.Min(x1, Math.Max(cl, cr)), cy1 = Math.Min(y1, Math.Max(cb, ct));
            if (cx1 > cx0 && cy1 > cy0) { x0 = cx0; y0 = cy0; x1 = cx1; y1 = cy1; }
        }
        return (x0, y0, x1 - x0, y1 - y0);
    }

    public Dictionary<string, object> Meta(string id)
    {
        // Returns null for a bad id, a missing file or any parse error, which callers treat as
        // "not cached".
        if (!OkId(id) || !File.Exists(At(id, "meta.json"))) return null;
        try
        {
            using var d = JsonDocument.Parse(File.ReadAllText(At(id, "meta.json")));
            var r = d.RootElement;
            var pages = new List<Dictionary<string, object>>();
            foreach (var p in r.GetProperty("pages").EnumerateArray())
                pages.Add(new() { ["w"] = p.GetProperty("w").GetDouble(), ["h"] = p.GetProperty("h").GetDouble(),
                    ["x0"] = p.GetProperty("x0").GetDouble(), ["y0"] = p.GetProperty("y0").GetDouble(), ["rot"] = p.GetProperty("rot").GetInt32() });
            return new() { ["id"] = id, ["n"] = r.GetProperty("n").GetInt32(), ["pages"] = pages };
        }
        catch { return null; }
    }

    /// <summary>PDF.js's viewport transform -- page units to pixels at scale s, lifted onto the
    /// displayed (rotated) orientation. Pixel space is y-down from the top-left.</summary>
    static double[] Viewport(Dictionary<string, object> P, double s, out double W, out double H)
    {
        // Works on the stored visible box. The matrix is [a b c d e f], mapping a page point (x,y)
        // to (a·x + c·y + e, b·x + d·y + f).
        double x0 = (double)P["x0"], y0 = (double)P["y0"], x1 = x0 + (double)P["w"], y1 = y0 + (double)P["h"];
        double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
        int rr = ((int)P["rot"] % 360 + 360) % 360;
        double a, b, c, d;
        // With rotation 0 the y axis is flipped (d = -1), so the top edge of the page lands on
        // pixel row 0. Rotations 90 and 270 swap width and height.
        if (rr == 90) { a = 0; b = 1; c = 1; d = 0; }
        else if (rr == 180) { a = -1; b = 0; c = 0; d = 1; }
        else if (rr == 270) { a = 0; b = -1; c = -1; d = 0; }
        else { a = 1; b = 0; c = 0; d = -1; }
        double dx, dy;
        if (a == 0) { dx = Math.Abs(cy - y0) * s; dy = Math.Abs(cx - x0) * s; W = (y1 - y0) * s; H = (x1 - x0) * s; }
        else { dx = Math.Abs(cx - x0) * s; dy = Math.Abs(cy - y0) * s; W = (x1 - x0) * s; H = (y1 - y0) * s; }
        // Example: box 0,0,612,792, rotation 0, scale 1 gives cx 306 and cy 396, so e = 306 - 306
        // = 0 and f = 396 + 396 = 792. Page point (0,792) maps to pixel (0,0), with W = 612 and H
        // = 792. Callers in this class use only W and H.
        return new[] { a * s, b * s, c * s, d * s, dx - a * s * cx - c * s * cy, dy - b * s * cx - d * s * cy };
    }

    /// <summary>One band of the page at scale s, starting bandTop pixels down, W by bh pixels.</summary>
    Bitmap Draw(string id, int p, Dictionary<string, object> P, double s, int bandTop, int W, int bh)
    {
        // One pdfium call at a time per process.
        lock (pdfium)
        {
        // Page numbers here are 1-based and pdfium's are 0-based.
        nint pg = Pdfium.FPDF_LoadPage(Doc(id), p - 1);
        if (pg == 0) throw new Exception("No such page");
        nint bmp = Pdfium.FPDFBitmap_Create(W, bh, 0);
        try
            {
            // The bitmap has no alpha channel, so it is filled with white before rendering.
            Pdfium.FPDFBitmap_FillRect(bmp, 0, 0, W, bh, 0xFFFFFFFF);
            // Scales by s and shifts up by bandTop, so the band's first pixel row lands on bitmap
            // row 0. The clip keeps rendering inside the W×bh bitmap.
            var m = new Pdfium.FS_MATRIX { a = (float)s, b = 0, c = 0, d = (float)s, e = 0, f = -bandTop };
            var clip = new Pdfium.FS_RECTF { left = 0, top = 0, right = W, bottom = bh };
            Pdfium.FPDF_RenderPageBitmapWithMatrix(bmp, pg, ref m, ref clip, 1);
            int stride = Pdfium.FPDFBitmap_GetStride(bmp);
            nint buf = Pdfium.FPDFBitmap_GetBuffer(bmp);
            var b = new Bitmap(W, bh, PixelFormat.Format32bppRgb);
            var data = b.LockBits(new Rectangle(0, 0, W, bh), ImageLockMode.WriteOnly, b.PixelFormat);
            // Rows are copied one at a time because pdfium's stride and the GDI+ stride can
            // differ. Only the shorter of the two strides is copied per row.
            var line = new byte[Math.Min(stride, data.Stride)];
            for (int y = 0; y < bh; y++)
            {
                Marshal.Copy(buf + y * stride, line, 0, line.Length);
                Marshal.Copy(line, 0, data.Scan0 + y * data.Stride, line.Length);
            }
            b.UnlockBits(data);
            return b;
        }
        finally { Pdfium.FPDFBitmap_Destroy(bmp); Pdfium.FPDF_ClosePage(pg); }
        }
    }

    /// <summary>
    /// Looked up once: the first installed encoder whose MIME type is JPEG.
    /// </summary>
    static readonly ImageCodecInfo Jpg = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
    /// <summary>
    /// q is the JPEG quality setting, from 0 to 100.
    /// </summary>
    static byte[] Jpeg(Bitmap b, long q)
    {
        using var ms = new MemoryStream();
        using var e = new EncoderParameters(1) { Param = { [0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, q) } };
        b.Save(ms, Jpg, e);
        return ms.ToArray();
    }

    /// <summary>
    /// Example: page 3, zoom 1, column 2, row 0 gives "t-3-1-2-0.jpg".
    /// </summary>
    static string TName(int p, int z, int x, int y) => $"t-{p}-{z}-{x}-{y}.jpg";

    /// <summary>
    /// On a miss it renders the whole sheet for that page and zoom, then reads the tile again. It
    /// returns null when the tile still does not exist, for example when x or y is past the page
    /// edge.
    /// </summary>
    public byte[] Tile(string id, int p, int z, int x, int y)
    {
        var f = At(id, TName(p, z, x, y));
        if (File.Exists(f)) return File.ReadAllBytes(f);
        Sheet(id, p, z);
        return File.Exists(f) ? File.ReadAllBytes(f) : null;
    }

    public void Sheet(string id, int p, int z)
    {
        if (!OkId(id)) return;
        // The done marker is written only after all of a sheet's tiles, so its presence means the
        // sheet is complete.
        if (File.Exists(At(id, $"done-{p}-{z}"))) return;
        Task t;
        lock (jl)
        {
            var key = $"{id}/{p}/{z}";
            if (!jobs.TryGetValue(key, out t))
            {
                // Only the first request for a sheet starts it; the rest wait on the same task.
                t = Task.Run(() => { if (worker || pool == null || !pool.Run($"sheet {id} {p} {z}")) DrawSheet(id, p, z); });
                // The task runs DrawSheet in this process when this instance is a worker, when
                // there is no pool, or when the pool reports failure.
                jobs[key] = t;
                // The entry removes itself when the task ends, whether it succeeded or failed, so
                // a later request can start the sheet again. The continuation takes jl, which is
                // held here, so it cannot run before the entry is stored.
                t.ContinueWith(_ => { lock (jl) jobs.Remove(key); });
            }
        }
        // Never let a failure or timeout escape to the caller; it reads whatever tiles are on disk.
        try { t.Wait(); } catch { }
    }

    /// <summary>Render every tile of one page at one zoom level: the page is drawn in bands of
    /// whole tile rows, each 512px tile is written as a JPEG, and a done marker records the
    /// time it took.</summary>
    public void DrawSheet(string id, int p, int z)
    {
        var meta = Meta(id); if (meta == null) return;
        var P = ((List<Dictionary<string, object>>)meta["pages"]);
        if (p < 1 || p > P.Count || z < 0 || z > 2) return; // a client asking for nonsense must not bloat memory
        var sw = Stopwatch.StartNew();
        var pg = P[p - 1];
        double s = LEVELS[z];
        Viewport(pg, s, out var ww, out var wh);
        // Pixel size is rounded up, so a partial pixel at the edge still gets drawn.
        int W = (int)Math.Ceiling(ww), H = (int)Math.Ceiling(wh);
        // Ceiling division: W = 2448 gives 5 columns, four of 512 pixels and a last one of 400.
        int cols = (W + TILE - 1) / TILE, rows = (H + TILE - 1) / TILE;
        // Caps a band at about 40 million pixels. With W = 2448 each tile row is 1,253,376 pixels,
        // so a band holds 31 tile rows. At least one row is always drawn, even on very wide pages.
        int bandRows = Math.Max(1, Math.Min(rows, 40_000_000 / Math.Max(1, W * TILE)));
        int n = 0;
        // Zoom 0 uses quality 80. The closer zoom levels use 84.
        long q = z == 0 ? 80 : 84;
        for (int r0 = 0; r0 < rows; r0 += bandRows)
        {
            int gr = Math.Min(bandRows, rows - r0);
            // The last band is shorter when H is not a multiple of the band height.
            int top = r0 * TILE, bh = Math.Min(gr * TILE, H - top);
            if (bh <= 0) break;
            using var img = Draw(id, p, pg, s, top, W, bh);
            for (int gy = 0; gy < gr; gy++) for (int c = 0; c < cols; c++)
            {
                // Tiles on the right and bottom edges are cut to the pixels that remain.
                int w = Math.Min(TILE, W - c * TILE), h = Math.Min(TILE, bh - gy * TILE);
                if (w <= 0 || h <= 0) continue;
                // The clone converts to 24-bit RGB for the JPEG encoder and copies the tile out of
                // the band.
                using var tile = img.Clone(new Rectangle(c * TILE, gy * TILE, w, h), PixelFormat.Format24bppRgb);
                File.WriteAllBytes(At(id, TName(p, z, c, r0 + gy)), Jpeg(tile, q));
                n++;
            }
        }
        File.WriteAllText(At(id, $"done-{p}-{z}"), sw.ElapsedMilliseconds.ToString());
        // Updated under jl because several sheets can finish at the same time.
        lock (jl) { Drawn.cnt++; Drawn.tiles += n; Drawn.ms += sw.Elapsed.TotalMilliseconds; }
    }
    /// <summary>
    /// Running totals for this instance: sheets drawn, tiles written, and milliseconds spent.
    /// </summary>
    public (int cnt, int tiles, double ms) Drawn;

    /// <summary>A compact binary list of one page's vector paths -- segments, fill, stroke and
    /// ctm-scaled line width, positions flattened to page units -- cached on disk.</summary>
    public byte[] Ops(string id, int p)
    {
        string bin = At(id, $"ops-{p}.bin");
        if (File.Exists(bin)) return File.ReadAllBytes(bin);
        // Goes to the worker process when there is one.
        if (!worker && pool != null && OkId(id) && pool.Run($"ops {id} {p}") && File.Exists(bin)) return File.ReadAllBytes(bin);
        var meta = Meta(id);
        if (meta == null || p < 1 || p > (int)meta["n"]) return null;
        // S holds one opcode byte per segment plus close markers. C holds x,y pairs in page units.
        // P holds five ints per path. W holds one float per path.
        var S = new List<byte>(1 << 18); var C = new List<double>(1 << 19);
        var P = new List<int>(1 << 16); var W = new List<float>(1 << 14);
        int imgs = 0;
        // One pdfium call at a time per process.
        lock (pdfium)
        {
        nint pg = Pdfium.FPDF_LoadPage(Doc(id), p - 1);
        if (pg == 0) return null;
        // M maps the current object space to page space. Form XObjects recurse with their own
        // matrix, down to a nesting depth of 12.
        void Walk(Func<int, nint> get, int n, double[] M, int depth)
        {
            // `get` resolves child i at use time instead of handing over a materialised list.
            for (int i = 0; i < n; i++)
            {
                nint o = get(i);
                if (o == 0) continue;
                int t = Pdfium.FPDFPageObj_GetType(o);
                // Images are only counted, into the header. Their pixels are not recorded.
                if (t == 3) imgs++; // 3 = image
                else if (t == 5 && depth < 12) // form
                {
                    Pdfium.FPDFPageObj_GetMatrix(o, out var fm);
                    var sub = new double[] { fm.a, fm.b, fm.c, fm.d, fm.e, fm.f };
                    nint form = o;
                    // Mul(sub, M) applies the form's matrix first and then the enclosing
                    // transform.
                    Walk(k => Pdfium.FPDFFormObj_GetObject(form, (uint)k), Pdfium.FPDFFormObj_CountObjects(o), Mul(sub, M), depth + 1);
                }
                else if (t == 2) // path
                {
                    Pdfium.FPDFPath_GetDrawMode(o, out int fill, out int stroke);
                    if (fill == 0 && stroke == 0) continue; // clipping only
                    Pdfium.FPDFPageObj_GetMatrix(o, out var fm);
                    // The object's own matrix composed with every enclosing form matrix.
                    var CTM = Mul(new double[] { fm.a, fm.b, fm.c, fm.d, fm.e, fm.f }, M);
                    int nSeg = Pdfium.FPDFPath_CountSegments(o);
                    int so = S.Count;
                    for (int j = 0; j < nSeg; j++)
                    {
                        nint seg = Pdfium.FPDFPath_GetPathSegment(o, j);
                        Pdfium.FPDFPathSegment_GetPoint(seg, out var x, out var y);
                        int ty = Pdfium.FPDFPathSegment_GetType(seg); // 0 line,1 bezier,2 move
                        C.Add(CTM[0] * x + CTM[2] * y + CTM[4]); C.Add(CTM[1] * x + CTM[3] * y + CTM[5]);
                        // Output codes are 0 for a bezier point, 1 for a move and 2 for a line.
                        // Each segment adds exactly one x,y pair. The close code 4 carries no
                        // point.
                        S.Add((byte)(ty == 1 ? 0 : ty == 2 ? 1 : 2));
                        if (Pdfium.FPDFPathSegment_GetClose(seg) != 0) S.Add(4); // closePath
                    }
                    Pdfium.FPDFPageObj_GetStrokeWidth(o, out var lw);
                    // Colours are packed as 0xRRGGBB with alpha dropped. The value is 0 when
                    // pdfium reports no colour.
                    int s = Pdfium.FPDFPageObj_GetStrokeColor(o, out var r, out var g, out var b, out _) != 0 ? (int)((r & 255) << 16 | (g & 255) << 8 | (b & 255)) : 0;
                    int f = Pdfium.FPDFPageObj_GetFillColor(o, out r, out g, out b, out _) != 0 ? (int)((r & 255) << 16 | (g & 255) << 8 | (b & 255)) : 0;
                    // Flag bits: 1 stroked, 2 filled, 8 when pdfium's fill mode is alternate
                    // (even-odd), 4 when the path has dashes.
                    int fl = (stroke != 0 ? 1 : 0) | (fill != 0 ? 2 : 0) | (fill == 1 ? 8 : 0) | (Pdfium.FPDFPageObj_GetDashCount(o) > 0 ? 4 : 0);
                    // Path record: start index in S, opcode count, stroke colour, fill colour,
                    // flags.
                    P.Add(so); P.Add(S.Count - so); P.Add(s); P.Add(f); P.Add(fl);
                    // The width is scaled by the square root of the CTM's area factor. A uniform
                    // scale of 2 has determinant 4, so a width of 1 becomes 2.
                    W.Add((float)(lw * Math.Sqrt(Math.Abs(CTM[0] * CTM[3] - CTM[1] * CTM[2]))));
                }
            }
        }
        try { Walk(k => Pdfium.FPDFPage_GetObject(pg, k), Pdfium.FPDFPage_CountObjects(pg), new[] { 1d, 0, 0, 1d, 0, 0 }, 0); }
        finally { Pdfium.FPDF_ClosePage(pg); }
        }
        int count = W.Count;
        // Layout: a 24-byte header, 24 bytes per path (five int32 and one float), the opcodes,
        // then padding so the doubles start on an 8-byte boundary. Example: 3 paths and 10 opcodes
        // end at 106, so the pad is 6 and the doubles start at 112.
        int pad = (8 - (24 + count * 24 + S.Count) % 8) % 8;
        var buf = new byte[24 + count * 24 + S.Count + pad + C.Count * 8];
        void I32(int at, int v) => BinaryPrimitives.TryWriteInt32LittleEndian(buf.AsSpan(at), v);
        I32(0, 0x314F5044); // "DPO1"
        // Header fields after the magic: path count, opcode count, coordinate count (two per
        // point), image count, format version.
        I32(4, count); I32(8, S.Count); I32(12, C.Count); I32(16, imgs); I32(20, 1); // version 1 adds per-path line width
        for (int i = 0; i < count; i++) { int o = 24 + i * 24; for (int k = 0; k < 5; k++) I32(o + k * 4, P[i * 5 + k]); BinaryPrimitives.TryWriteSingleLittleEndian(buf.AsSpan(o + 20), W[i]); }
        int so2 = 24 + count * 24; for (int i = 0; i < S.Count; i++) buf[so2 + i] = S[i];
        int po = so2 + S.Count + pad; for (int i = 0; i < C.Count; i++) BinaryPrimitives.TryWriteDoubleLittleEndian(buf.AsSpan(po + i * 8), C[i]);
        // The file is written to a .part name and then moved into place, so a reader never sees a
        // half-written file. A write failure is ignored and the buffer is still returned.
        try { File.WriteAllBytes(bin + ".part", buf); File.Move(bin + ".part", bin, true); } catch { }
        return buf;
    }
    /// <summary>
    /// Product of two 2×3 affine matrices in [a b c d e f] order: a point is transformed by a
    /// first, then by b.
    /// </summary>
    static double[] Mul(double[] a, double[] b) => new[] { a[0] * b[0] + a[1] * b[2], a[0] * b[1] + a[1] * b[3], a[2] * b[0] + a[3] * b[2],
        a[2] * b[1] + a[3] * b[3], a[4] * b[0] + a[5] * b[2] + b[4], a[4] * b[1] + a[5] * b[3] + b[5] };

    // Closes the current run as one text item; eol marks the end of a line.
    void Flush(bool eol, ref Ag a)
    {
        // A run is emitted only when it has text after trimming and a glyph started it.
        string s = a.run.ToString().Trim();
        if (s.Length > 0 && a.has)
        {
            // Unit vector of the run's direction. dir 90 gives ux 0 and uy 1.
            double rr = a.dir * Math.PI / 180, ux = Math.Round(Math.Cos(rr)), uy = Math.Round(Math.Sin(rr));
            // The item follows pdf.js's text-item shape: the transform is the font size rotated to
            // the direction and placed at the first glyph's origin, and the width is the extent
            // along the direction, never negative.
            a.items.Add(new() { ["str"] = s, ["dir"] = "ltr",
                ["transform"] = new[] { a.fs0 * ux, a.fs0 * uy, -a.fs0 * uy, a.fs0 * ux, a.x0, a.y0 },
                ["width"] = Math.Max(0, a.along), ["height"] = a.fs0, ["fontName"] = "native", ["hasEOL"] = eol });
        }
        // Resets the run but keeps the collected items.
        a.run.Clear(); a.has = false;
    }

    /// <summary>The page as selectable text, straight from pdfium: positions, writing direction,
    /// font size and baseline, in the shape pdf.js's text layer uses.</summary>
    public byte[] Text(string id, int p)
    {
        string fl = At(id, $"text2-{p}.json");
        if (File.Exists(fl)) return File.ReadAllBytes(fl);
        // Like Ops above: goes to the worker process when there is one.
        if (!worker && pool != null && OkId(id) && pool.Run($"text {id} {p}") && File.Exists(fl)) return File.ReadAllBytes(fl);
        var meta = Meta(id);
        if (meta == null || p < 1 || p > (int)meta["n"]) return null;
        // Per character: code point, box left, right, bottom and top, origin x and y, font size
        // and angle.
        var raw = new List<(uint, double, double, double, double, double, double, (double fs, double ang))>();
        // One pdfium call at a time per process.
        lock (pdfium)
        {
        nint pg = Pdfium.FPDF_LoadPage(Doc(id), p - 1);
        if (pg == 0) return null;
        nint tp = Pdfium.FPDFText_LoadPage(pg);
        if (tp == 0) { Pdfium.FPDF_ClosePage(pg); return null; }
        try
        {
            // At most 400k characters per page.
            int nchar = Math.Min(Pdfium.FPDFText_CountChars(tp), 400_000);
            for (int i = 0; i < nchar; i++)
            {
                uint u = Pdfium.FPDFText_GetUnicode(tp, i), lo;
                // A character past 0xFFFF comes as its two UTF-16 halves, one index each, with one box.
                if (u is >= 0xD800 and <= 0xDBFF && i + 1 < nchar && (lo = Pdfium.FPDFText_GetUnicode(tp, i + 1)) is >= 0xDC00 and <= 0xDFFF)
                { u = 0x10000 + ((u - 0xD800) << 10) + (lo - 0xDC00); i++; }
                Pdfium.FPDFText_GetCharBox(tp, i, out var l, out var rr, out var b, out var t);
                Pdfium.FPDFText_GetCharOrigin(tp, i, out var ox, out var oy);
                // Only raw data is gathered while the lock is held. Grouping into runs happens
                // after the lock is released.
                raw.Add((u, l, rr, b, t, ox, oy, (Pdfium.FPDFText_GetFontSize(tp, i), Pdfium.FPDFText_GetCharAngle(tp, i))));
            }
        }
        finally { Pdfium.FPDFText_ClosePage(tp); Pdfium.FPDF_ClosePage(pg); }
        }
        // The aggregator is a struct passed by ref to Flush, so Flush's resets reach this loop.
        var a = new Ag { run = new StringBuilder(), has = false, dir = 0, items = new(), fs0 = 0, x0 = 0, y0 = 0, along = 0 };
        // Origin and advance of the previous glyph, used to measure the gap to the next one.
        double lastX = 0, lastY = 0, lastAdv = 0;
        foreach (var (u, l, rr, b, t, ox, oy, (fs, ang)) in raw)
        {
            if (u == 10 || u == 13)
            {
                Flush(true, ref a);
            }
            else if (u == 32 || u == 9 || u == 0)
            {
                if (a.run.Length > 0 && a.run[^1] != ' ') a.run.Append(' '); // coalesce runs of spaces, tabs and NULs
            }
            else
            {
                // The font size falls back to the glyph box height, at least 1. The angle in
                // radians is negated and turned into degrees in 0..360, so -π/2 becomes 90.
                double fs0 = fs > 0 ? fs : Math.Max(1, t - b), rot = (-ang * 180 / Math.PI % 360 + 360) % 360;
                // Snaps to the nearest quarter turn, so 350 degrees becomes 0 and 85 becomes 90.
                int dir = (int)Math.Round(rot / 90) % 4 * 90;
                double rr2 = dir * Math.PI / 180, ux = Math.Round(Math.Cos(rr2)), uy = Math.Round(Math.Sin(rr2));
                // The glyph's advance along the reading direction.
                double adv = dir == 0 || dir == 180 ? rr - l : t - b;
                // The code point is clamped to the Unicode maximum before conversion.
                string ch = char.ConvertFromUtf32((int)Math.Min(u, 0x10FFFF));
                if (a.has && a.dir == dir)
                {
                    double ddx = ox - lastX, ddy = oy - lastY;
                    // along is the step in the reading direction and perp is the drift across it.
                    double along = ddx * ux + ddy * uy, perp = -ddx * uy + ddy * ux;
                    double gap = along - lastAdv;
                    // A glyph joins the run when it stays within 0.35 font sizes of the baseline,
                    // the gap is between -0.6 and 1.5 font sizes, and the size differs by under
                    // 30%. Example: with size 10 and previous advance 5, an origin step of 14
                    // gives gap 9, which joins the run and adds a space because 9 > 8.
                    if (Math.Abs(perp) < 0.35 * a.fs0 && gap > -0.6 * a.fs0 && gap < 1.5 * a.fs0 && Math.Abs(fs0 - a.fs0) < 0.3 * a.fs0)
                    {
                        // A wide gap inside a run is a word break.
                        if (gap > 0.8 * a.fs0 && a.run.Length > 0 && a.run[^1] != ' ') a.run.Append(' ');
                        a.run.Append(ch);
                        lastX = ox; lastY = oy; lastAdv = adv;
                        // The run's extent runs from its first origin to the far edge of this
                        // glyph.
                        a.along = (ox - a.x0) * ux + (oy - a.y0) * uy + adv;
                        continue;
                    }
                }
                // Any other glyph closes the current run and starts a new one at its own origin.
                Flush(false, ref a);
                a.run.Append(ch);
                a.has = true; a.dir = dir; a.fs0 = fs0; a.x0 = ox; a.y0 = oy; lastX = ox; lastY = oy; lastAdv = adv; a.along = adv;
            }
        }
        // The last run always ends its line.
        Flush(true, ref a);
        var doc = new Dictionary<string, object> { ["items"] = a.items, ["styles"] = new Dictionary<string, object>() };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(doc);
        // Written directly, not through a .part file as in Ops.
        File.WriteAllBytes(fl, bytes);
        return bytes;
    }

    /// <summary>A JPEG thumbnail of one page, about 520px on its longer side.</summary>
    public byte[] Thumb(string id, int p)
    {
        string fl = At(id, $"thumbhd-{p}.jpg");
        if (File.Exists(fl)) return File.ReadAllBytes(fl);
        // Like Ops above: goes to the worker process when there is one.
        if (!worker && pool != null && OkId(id) && pool.Run($"thumb {id} {p}") && File.Exists(fl)) return File.ReadAllBytes(fl);
        var meta = Meta(id); if (meta == null) return null;
        var P = ((List<Dictionary<string, object>>)meta["pages"]);
        if (p < 1 || p > P.Count) return null;
        var pg = P[p - 1];
        Viewport(pg, 1, out var w1, out var h1);
        // A first pass at scale 1 gives the natural size. A 612×792 page gets s ≈ 0.657, giving a
        // 402×520 thumbnail.
        double s = 520.0 / Math.Max(w1, h1);
        Viewport(pg, s, out var w, out var h);
        int W = (int)Math.Ceiling(w), H = (int)Math.Ceiling(h);
        // One band from the top covers the whole page.
        using var h64 = Draw(id, p, pg, s, 0, W, H);
        // Converted to 24-bit RGB for the JPEG encoder.
        using var img = h64.Clone(new Rectangle(0, 0, h64.Width, h64.Height), PixelFormat.Format24bppRgb);
        var jpeg = Jpeg(img, 78);
        File.WriteAllBytes(fl, jpeg);
        return jpeg;
    }

    // Warm-up of the first sheets and thumbnails runs in the background on a small pool,
    // one worker's worth of pages at a time, rather than every page at once.
    void WarmUp(string id, int n) => Task.Run(() =>
    {
        // Parallelism equals the pool size, or 1 when there is no pool.
        var opt = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, pool?.Size ?? 1) };
        // Only the first 400 pages are warmed: zoom-0 sheets first, then thumbnails. Each page's
        // failure is swallowed so the rest still run.
        Parallel.For(1, Math.Min(n, 400) + 1, opt, p => { try { Sheet(id, p, 0); } catch { } });
        Parallel.For(1, Math.Min(n, 400) + 1, opt, p => { try { Thumb(id, p); } catch { } });
    });

    void Sweep()
    {
        try
        {
            foreach (var d in Directory.GetDirectories(dir))
            {
                var m = Path.Combine(d, "meta.json");
                // Folders with no meta.json are removed as well as stale ones. Any error ends the
                // sweep quietly.
                if (!File.Exists(m) || DateTime.UtcNow - File.GetLastWriteTimeUtc(m) > TimeSpan.FromDays(30)) Directory.Delete(d, true);
            }
        }
        catch { }
    }

    /// <summary>
    /// Text-run state, carried through the loop in Text and reset by Flush: the run's text, whether
    /// a glyph started it, its direction in degrees, the output items, its font size, its first
    /// origin, and its extent along the direction.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    struct Ag
    {
        public StringBuilder run;
        public bool has;
        public int dir;
        public List<Dictionary<string, object>> items;
        public double fs0, x0, y0, along;
    }
}
