/*
 * Runs a fixed sequence of native-side UI checks and returns one ("ok"/"FAIL"/"skip", text) entry
 * per check. First it shows a 3D view and reads its frame counters straight after minimising,
 * restoring, widening, hiding and re-showing it. Then it logs the order in which a cover panel is
 * refreshed, the web panel is hidden and shown, and the cover is removed. Last, it holds the
 * PDFium lock on another thread while a PDF open starts, and times that open against the lock.
 */
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace DesktopWin;

/// <summary>
/// Native-side UI checks: the 3D view's frames through minimise, restore, resize and re-show,
/// the stand-in screen over the web panel, and a PDF open that stays off the window's thread.
/// Each result is ("ok" / "FAIL" / "skip", what was checked).
/// </summary>
public static class NoBlack1745
{
    /// <summary>
    /// Each section builds and disposes its own form, so a failure in one leaves no window behind
    /// for the next.
    /// </summary>
    public static System.Collections.Generic.List<(string, string)> Check()
    {
        var L = new System.Collections.Generic.List<(string, string)>();
        // Ck records only "ok" or "FAIL"; a "skip" is added straight to the list.
        void Ck(bool ok, string what) => L.Add((ok ? "ok" : "FAIL", what));
        var form = new System.Windows.Forms.Form
        {
            Width = 800, Height = 600,
            StartPosition = System.Windows.Forms.FormStartPosition.Manual,
            Location = new System.Drawing.Point(40, 40),
            ShowInTaskbar = false,
            Text = "Driven3D",
        };
        try
        {
            // A scene whose meta holds an empty parts array gives the view nothing to draw, so
            // only its frame behaviour is measured.
            var view = new N3View(new N3Scene(new JsonObject { ["meta"] = new JsonObject { ["parts"] = new JsonArray() } }))
                { Dock = System.Windows.Forms.DockStyle.Fill };
            view.Want();
            form.Controls.Add(view);
            form.Show();
            // A null Gpu switches the checks from presented frames (Presents) to requested frames
            // (FrameAsks).
            N3Gpu g = view.Gpu;
            if (g == null)
            {
                L.Add(("skip", "a frame on the screen as soon as the 3D view is shown, minimised and restored on the card (no Direct3D 11 on this machine: " + view.GpuError + ")"));
                // Without the card the view can only ask for frames: none at no size, one on each return.
                int asksBefore = view.FrameAsks;
                form.WindowState = System.Windows.Forms.FormWindowState.Minimized;
                // Minimising may or may not shrink the client area to zero, so this is recorded
                // and the restore check below requires a new frame only when it did.
                bool viewZero = view.ClientSize.Width <= 0 || view.ClientSize.Height <= 0;
                int minimisedAsks = view.FrameAsks;
                Ck(minimisedAsks == asksBefore, $"minimised: no frame asked for at no size ({minimisedAsks - asksBefore})");
                form.WindowState = System.Windows.Forms.FormWindowState.Normal;
                int restoredAsks = view.FrameAsks;
                Ck(!viewZero || restoredAsks > minimisedAsks, $"restored: a frame asked for there and then ({restoredAsks - minimisedAsks})");
                // Adding 120 pixels of width changes the client size, which must produce a frame
                // with no message loop run in between.
                form.Width += 120;
                int widerAsks = view.FrameAsks;
                Ck(widerAsks > restoredAsks, $"made wider: a frame asked for there and then ({widerAsks - restoredAsks})");
                view.Visible = false;
                int beforeShow = view.FrameAsks;
                view.Visible = true;
                Ck(view.FrameAsks > beforeShow, "hidden and shown again: a frame asked for there and then");
            }
            else
            {
                // No DoEvents runs between Show and this read, so any counted frame was presented
                // during Show itself.
                int firstFrame = g.Presents;
                Ck(firstFrame >= 1, $"a frame on the screen as soon as the 3D view is shown, before any paint ({firstFrame} frame)");
                // Minimised and back: the next frame lands on the restore, at the size the view
                // had — the buffers and the image were never given up for the minimised spell.
                (int, int) sized = g.Size;
                form.WindowState = System.Windows.Forms.FormWindowState.Minimized;
                bool viewZero = view.ClientSize.Width <= 0 || view.ClientSize.Height <= 0;
                (int, int)? after = view.Gpu?.Size;
                // Passes only if the same device object is still there and its size equals the
                // size before minimising.
                bool keptAll = ReferenceEquals(view.Gpu, g) && after is { } same && same.Item1 == sized.Item1 && same.Item2 == sized.Item2;
                Ck(keptAll, $"minimised: the 3D view keeps its buffers and its last frame ({sized.Item1}x{sized.Item2}, then {after?.Item1}x{after?.Item2}{(viewZero ? ", the view at no size" : "")})");
                int minimisedPresents = g.Presents;
                form.WindowState = System.Windows.Forms.FormWindowState.Normal;
                int restoredPresents = g.Presents;
                // Size is compared as a tuple, so both width and height must equal the view's
                // client size.
                Ck(ReferenceEquals(view.Gpu, g) && (!viewZero || restoredPresents > minimisedPresents) && g.Size == (view.ClientSize.Width, view.ClientSize.Height), $"restored: drawn there and then, at its size ({g.Size.Item1}x{g.Size.Item2}, {restoredPresents - minimisedPresents} frame before any paint)");
                // Wider while the 3D is up still draws on the spot, at the new size.
                form.Width += 120;
                int widerPresents = g.Presents;
                Ck(widerPresents > restoredPresents && g.Size == (view.ClientSize.Width, view.ClientSize.Height), $"made wider: drawn there and then at the new size ({g.Size.Item1}x{g.Size.Item2})");
                view.Visible = false;
                int beforeShow = g.Presents;
                view.Visible = true;
                int afterShow = g.Presents;
                Ck(afterShow > beforeShow, "hidden and shown again: drawn there and then");
            }
            form.Close();
        }
        finally { form.Dispose(); }
        // The cover check: a stand-in screen over the web panel, drawn before the web is hidden,
        // and taken away only after the web is shown again.
        {
            var coverForm = new System.Windows.Forms.Form
            {
                Width = 800, Height = 600,
                StartPosition = System.Windows.Forms.FormStartPosition.Manual,
                Location = new System.Drawing.Point(60, 60),
                ShowInTaskbar = false,
            };
            try
            {
                var log = new System.Collections.Generic.List<string>();
                var web = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = System.Drawing.Color.White };
                coverForm.Controls.Add(web);
                coverForm.Show();
                // The cover copies the web panel's bounds so it hides exactly that area, and its
                // Asked hook logs each Refresh call.
                var stand = new StandIn
                {
                    Bounds = web.Bounds, BackColor = System.Drawing.Color.WhiteSmoke,
                    Asked = () => log.Add("screen drawn"),
                };
                web.VisibleChanged += (_, _) => log.Add(web.Visible ? "web shown" : "web hidden");
                // Only the removal of this one cover is logged; other controls leaving the form
                // are ignored.
                coverForm.ControlRemoved += (_, e) => { if (ReferenceEquals(e.Control, stand)) log.Add("screen taken away"); };
                coverForm.Controls.Add(stand);
                // Bringing the cover to the front puts it above the web panel in z-order, so it is
                // what shows while the web is hidden.
                stand.BringToFront();
                NatWinD3_1745.Cover(stand, web);
                string seen = string.Join(", ", log);
                // If "web hidden" was never logged, IndexOf returns -1 and the comparison fails,
                // as it does when the screen was drawn after hiding.
                Ck(log.IndexOf("screen drawn") >= 0 && log.IndexOf("screen drawn") < log.IndexOf("web hidden"),
                    "opening: the screen drawn there and then (Refresh), before the web under it is hidden (" + seen + ")");
                // Clearing the log makes the closing phase start from an empty record.
                log.Clear();
                web.Visible = true;
                bool gone = false;
                // The snapshot below is taken straight after scheduling, so it must hold only "web
                // shown"; the removal has to come later.
                NatWinD3_1745.After(120, () => { coverForm.Controls.Remove(stand); gone = true; });
                seen = string.Join(", ", log);
                var waited = System.Diagnostics.Stopwatch.StartNew();
                // Messages are pumped in 5 ms steps until the removal runs or 3 s pass.
                while (!gone && waited.ElapsedMilliseconds < 3000)
                    { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(5); }
                // The 100 ms floor shows the removal waited for the 120 ms delay instead of
                // running at once.
                Ck(seen == "web shown" && gone && waited.ElapsedMilliseconds >= 100 && log.Last() == "screen taken away",
                    $"closing: the web shown first, the screen taken away {waited.ElapsedMilliseconds} ms later ({string.Join(", ", log)})");
                stand.Dispose();
                coverForm.Close();
            }
            finally { coverForm.Dispose(); }
        }
        // PDFium is held by a thread of its own while the open is started: the open must return
        // at once, stay pending while the lock is held, and finish once it is free.
        System.Threading.ManualResetEventSlim held = new(), free = new();
        try
        {
            // The background thread holds PdfiumLock until free is set or 5 s pass, then releases
            // it.
            new System.Threading.Thread(() =>
            {
                lock (PdfEngine.PdfiumLock) { held.Set(); free.Wait(5000); }
            })
            { IsBackground = true }.Start();
            // Waiting for held makes sure the open below starts while the lock is already taken.
            held.Wait(5000);
            var waited = System.Diagnostics.Stopwatch.StartNew();
            var open = NativePdfDoc.OpenAsync(MadeUpPdf());
            long returnedAfter = waited.ElapsedMilliseconds;
            // parked is read at once and blocked after 300 ms; both must show the task unfinished
            // while the lock is held.
            bool parked = !open.IsCompleted;
            System.Threading.Thread.Sleep(300);
            bool blocked = !open.IsCompleted;
            free.Set();
            // Waiting on a continuation means a faulted open does not throw here; it just counts
            // as finished within 15 s.
            bool opened = open.ContinueWith(_ => { }).Wait(15000);
            string doc = !open.IsCompletedSuccessfully ? "not opened: " + (open.Exception?.InnerException?.Message ?? "still waiting") : $"{open.Result.Pages.Count} page";
            // The non-short-circuit & evaluates every flag before the single result is recorded.
            Ck(returnedAfter < 100 & parked & blocked & opened, $"Driven PDF opens off the window's thread: back in {returnedAfter} ms while PDFium was busy elsewhere, opened once it was free ({doc})");
            if (open.IsCompletedSuccessfully) open.Result.Dispose();
        }
        finally { free.Dispose(); held.Dispose(); }
        return L;
    }

    /// <summary>One real page: a catalog pointing at a pages node pointing back, a page object.</summary>
    private static byte[] MadeUpPdf()
    {
        // Objects are numbered from their position plus one, so "2 0 R" and "3 0 R" refer to the
        // second and third entries.
        string[] objects =
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>",
        };
        var b = new StringBuilder("%PDF-1.4\n");
        var offs = new System.Collections.Generic.List<int>();
        // Each offset is the builder length before the object is appended, so object 1 starts at
        // 9, just after the 9-character header line.
        for (int i = 0; i < objects.Length; i++) { offs.Add(b.Length); b.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n"); }
        int xref = b.Length;
        // The table counts objects plus one because entry 0 is the free head of the list.
        b.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Offsets are padded to 10 digits, so every entry is 20 characters including the trailing
        // space and newline.
        foreach (int o in offs) b.Append($"{o:D10} 00000 n \n");
        // startxref gives the offset of the "xref" keyword recorded before the table was written.
        b.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        // ASCII maps one character to one byte, so the character offsets above are also byte
        // offsets.
        return Encoding.ASCII.GetBytes(b.ToString());
    }

    /// <summary>A panel that says when it is asked to refresh.</summary>
    private sealed class StandIn : System.Windows.Forms.Panel
    {
        public System.Action Asked;
        /// <summary>
        /// Asked runs before the base refresh, so the log entry comes before the repaint itself.
        /// </summary>
        public override void Refresh()
        {
            Asked?.Invoke();
            base.Refresh();
        }
    }

}
