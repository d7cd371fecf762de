/*
 * STAND-IN: the software half of N3Gpu. Direct3D 11 (d3d11.dll, d3dcompiler_47.dll) is a Windows
 * renderer that can't run here, so this half draws the same frame in software: a depth-buffered
 * triangle rasteriser with the lit-face, line and radial background rules of the HLSL string in
 * N3Gpu.cs, into a bitmap that is put on the window. Buffers are the scene's own arrays, read at
 * Render; the handles Buffer gives out only count them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DesktopWin;

internal sealed unsafe partial class N3Gpu
{
    nint hwnd;
    long nextBuf;
    readonly HashSet<nint> bufs = new();
    Bitmap frame;
    float[] depthBuf;
    int[] px;

    void Start(nint h)
    {
        if (h == 0) throw new InvalidOperationException("no window");
        hwnd = h; Driver = "software"; Samples = 1;
    }

    nint Buffer(void* p, long bytes, int bind, int usage)
    {
        var id = (nint)(++nextBuf);
        bufs.Add(id);
        return id;
    }

    void Rel(ref nint o)
    {
        if (o != 0) bufs.Remove(o);
        o = 0;
    }

    void DropTargets()
    {
        frame?.Dispose(); frame = null; depthBuf = null; px = null;
    }

    public void Resize(int w, int h)
    {
        W = Math.Max(1, w); H = Math.Max(1, h);
        DropTargets();
    }

    /// <summary>Frame times come back at once here, so nothing is ever left waiting.</summary>
    public IEnumerable<(double Ms, int Layers)> Finished() => Array.Empty<(double, int)>();

    public double Render(N3Scene s, float[] m, V3 eye, N3BG bg, string disp,
        Func<N3Part, float[]> col, Func<N3Part, bool, float[]> edge,
        out int layers, out int pending, N3Extra extra)
    {
        var sw = Stopwatch.StartNew();
        pending = -1; layers = 0;
        if (px == null) { px = new int[W * H]; depthBuf = new float[W * H]; frame = new Bitmap(W, H, PixelFormat.Format32bppRgb); }
        // The background: n3bf's radial gradient, one lookup per 4x4 block.
        for (int y = 0; y < H; y += 4)
            for (int x = 0; x < W; x += 4)
            {
                var c = N3Bg.At(bg, (x + 2.0) / W, (y + 2.0) / H);
                int v = Rgb(c[0], c[1], c[2]);
                for (int yy = y; yy < Math.Min(H, y + 4); yy++)
                    for (int xx = x; xx < Math.Min(W, x + 4); xx++) px[yy * W + xx] = v;
            }
        for (int i = 0; i < depthBuf.Length; i++) depthBuf[i] = 1f;
        Cut(extra?.Clip);
        bool wire = disp == "wire";
        // Opaque parts first, then the see-through ones over them without writing depth.
        for (int pass = 0; pass < 2; pass++)
            foreach (var p in s.Parts)
            {
                if (!p.Drawn) continue;
                var c = col(p);
                if ((c[3] < 0.999f) != (pass == 1)) continue;
                Off(extra?.Off?.Invoke(p)); Mdl(p);
                for (int t = p.IStart; t + 2 < p.IStart + p.Ni && t + 2 < s.Idx.Length; t += 3)
                    Tri(s.Pos, p.VStart + (int)s.Idx[t], p.VStart + (int)s.Idx[t + 1], p.VStart + (int)s.Idx[t + 2], m, eye, c, pass == 0 && !wire);
                // What was drawn, in triangles (the windows show it as the frame's triangle count).
                layers += p.Ni / 3;
                Draws++;
            }
        foreach (var p in s.Parts)
        {
            if (p.Hidden || p.Tool) continue;
            var c = edge(p, p.Ghost);
            if (c[3] <= 0) continue;
            Off(extra?.Off?.Invoke(p)); Mdl(p);
            for (int k = p.EStart; k + 1 < p.EStart + p.Ne; k += 2) Line(s.Edge, k, k + 1, m, c);
        }
        Off(null);
        foreach (var g in s.Lines)
            for (int k = g.Start; k + 1 < g.Start + g.N; k += 2) Line(s.Grid, k, k + 1, m, g.Col);
        if (extra != null)
        {
            foreach (var (pos, _, c) in extra.Tris)
                for (int k = 0; k + 2 < pos.Length / 3; k += 3) Tri(pos, k, k + 1, k + 2, m, eye, c, true);
            foreach (var (pos, _, iscut) in extra.Lines)
                for (int k = 0; k + 1 < pos.Length / 3; k += 2) Line(pos, k, k + 1, m, iscut ? new[] { 0.91f, 0.48f, 0.16f, 1f } : new[] { 0.12f, 0.15f, 0.18f, 0.9f });
        }
        var bd = frame.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        for (int y = 0; y < H; y++) Marshal.Copy(px, y * W, bd.Scan0 + y * bd.Stride, W);
        frame.UnlockBits(bd);
        var ctl = System.Windows.Forms.Control.FromHandle(hwnd);
        if (ctl == null || ctl.IsDisposed) { Lost = true; return sw.Elapsed.TotalMilliseconds; }
        using (var gr = ctl.CreateGraphics()) gr.DrawImageUnscaled(frame, 0, 0);
        Presents++;
        return sw.Elapsed.TotalMilliseconds;
    }

    static int Rgb(double r, double g, double b) =>
        unchecked((int)0xFF000000) | (B(r) << 16) | (B(g) << 8) | B(b);
    static int B(double v) => (int)Math.Round(Math.Max(0, Math.Min(1, v)) * 255);

    /// <summary>A corner through mdl and off (u[32..47], u[28..30]), as n3v places it.</summary>
    V3 World(float[] a, int i)
    {
        double x = a[i * 3], y = a[i * 3 + 1], z = a[i * 3 + 2];
        return new V3(u[32] * x + u[36] * y + u[40] * z + u[44] + u[28],
                      u[33] * x + u[37] * y + u[41] * z + u[45] + u[29],
                      u[34] * x + u[38] * y + u[42] * z + u[46] + u[30]);
    }

    /// <summary>Row vector times vp, then to pixels; false behind the eye.</summary>
    bool Screen(V3 w, float[] m, out double sx, out double sy, out double sz)
    {
        double cx = w.X * m[0] + w.Y * m[4] + w.Z * m[8] + m[12];
        double cy = w.X * m[1] + w.Y * m[5] + w.Z * m[9] + m[13];
        double cz = w.X * m[2] + w.Y * m[6] + w.Z * m[10] + m[14];
        double cw = w.X * m[3] + w.Y * m[7] + w.Z * m[11] + m[15];
        sx = sy = sz = 0;
        if (cw <= 1e-9) return false;
        sx = (cx / cw + 1) / 2 * W; sy = (1 - cy / cw) / 2 * H; sz = cz / cw;
        return true;
    }

    /// <summary>Outside the clip plane (n3f's discard), tested once for the whole piece.</summary>
    bool Clipped(V3 p) => u[24] * u[24] + u[25] * u[25] + u[26] * u[26] > 0.5f && p.X * u[24] + p.Y * u[25] + p.Z * u[26] > u[27];

    void Tri(float[] pos, int ia, int ib, int ic, float[] m, V3 eye, float[] col, bool writeDepth)
    {
        if ((Math.Max(ia, Math.Max(ib, ic)) + 1) * 3 > pos.Length) return;
        V3 a = World(pos, ia), b = World(pos, ib), c = World(pos, ic);
        if (Clipped((a + b + c) / 3)) return;
        if (!Screen(a, m, out var ax, out var ay, out var az) || !Screen(b, m, out var bx, out var by, out var bz) || !Screen(c, m, out var cx, out var cy, out var cz)) return;
        double area = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        if (Math.Abs(area) < 1e-12) return;
        // n3f's light, once for the face.
        V3 n = V3.Cross(b - a, c - a).Norm(), ctr = (a + b + c) / 3, v = (eye - ctr).Norm();
        if (V3.Dot(n, v) < 0) n = n * -1;
        V3 l = (v + new V3(0, 0, 0.35)).Norm();
        double d = Math.Max(V3.Dot(n, l), 0), k = Math.Max(V3.Dot(n, new V3(0.45, 0.3, 0.85).Norm()), 0), t = n.Z * 0.5 + 0.5;
        V3 rf = n * (2 * V3.Dot(n, l)) - l;
        double sp = Math.Pow(Math.Max(V3.Dot(rf, v), 0), 48) * 0.22;
        double[] amb = { 0.62 + 0.24 * t, 0.6 + 0.3 * t, 0.58 + 0.37 * t };
        double al = col[3];
        double r = col[0] * (amb[0] * 0.42 + d * 0.5 + k * 0.18) + sp, g = col[1] * (amb[1] * 0.42 + d * 0.5 + k * 0.18) + sp, bl = col[2] * (amb[2] * 0.42 + d * 0.5 + k * 0.18) + sp;
        int minx = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx)))), maxx = Math.Min(W - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
        int miny = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy)))), maxy = Math.Min(H - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));
        for (int y = miny; y <= maxy; y++)
            for (int x = minx; x <= maxx; x++)
            {
                double pxc = x + .5, pyc = y + .5;
                double w1 = ((bx - pxc) * (cy - pyc) - (by - pyc) * (cx - pxc)) / area;
                double w2 = ((cx - pxc) * (ay - pyc) - (cy - pyc) * (ax - pxc)) / area;
                double w3 = 1 - w1 - w2;
                if (w1 < 0 || w2 < 0 || w3 < 0) continue;
                float z = (float)(w1 * az + w2 * bz + w3 * cz);
                int i = y * W + x;
                if (z < 0 || z > depthBuf[i]) continue;
                if (writeDepth) depthBuf[i] = z;
                Put(i, r, g, bl, al);
            }
    }

    void Line(float[] pos, int ia, int ib, float[] m, float[] col)
    {
        if ((Math.Max(ia, ib) + 1) * 3 > pos.Length) return;
        V3 a = World(pos, ia), b = World(pos, ib);
        if (Clipped((a + b) / 2)) return;
        if (!Screen(a, m, out var ax, out var ay, out var az) || !Screen(b, m, out var bx, out var by, out var bz)) return;
        int steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(bx - ax), Math.Abs(by - ay))));
        if (steps > 20000) return;
        for (int s = 0; s <= steps; s++)
        {
            double f = (double)s / steps;
            int x = (int)(ax + (bx - ax) * f), y = (int)(ay + (by - ay) * f);
            if (x < 0 || y < 0 || x >= W || y >= H) continue;
            int i = y * W + x;
            // Lines lying on a face win over it: a small bias toward the eye.
            if (az + (bz - az) * f > depthBuf[i] + 2e-4) continue;
            Put(i, col[0], col[1], col[2], col[3]);
        }
    }

    void Put(int i, double r, double g, double b, double a)
    {
        if (a < 0.999)
        {
            int o = px[i];
            r = r * a + ((o >> 16) & 255) / 255.0 * (1 - a);
            g = g * a + ((o >> 8) & 255) / 255.0 * (1 - a);
            b = b * a + (o & 255) / 255.0 * (1 - a);
        }
        px[i] = Rgb(r, g, b);
    }
}
