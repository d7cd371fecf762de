/*
 * Hosts a Direct3D-drawn 3D view in a Windows Forms control and turns pointer, wheel and key input
 * into camera moves, selection, hover highlight and, once Stage2 is on, measuring, part carrying
 * and handle gestures. Drawing goes through Frame, which builds matrices from Scene and Cam, hands
 * per-part colour callbacks and any overlay geometry to Gpu.Render, and reports frame times
 * through OnFrame, polling on a timer when results come late. Camera changes are found by
 * comparing a numeric signature at paint time and announced once through OnCam. The device is made
 * only after Want has been called and a handle exists, is retried a bounded number of times, and
 * is dropped with the handle. Stage2 and Stage3 handlers see each mouse event first and return
 * true when they consume it, so camera and selection behaviour runs only when they decline.
 */
using System.Text.Json.Nodes;

namespace DesktopWin;

/// A Direct3D-rendered view plus the pointer handling and the few mode
/// settings the chrome owns.
internal sealed class N3View : Control
{
    /// <summary>
    /// Null until StartGpu succeeds, and set back to null whenever the device fails, is lost or the
    /// handle goes; every use checks for null.
    /// </summary>
    public N3Gpu Gpu { get; private set; }
    public N3Scene Scene;
    public N3Cam Cam = new();
    public bool Edges = true;
    /// <summary>
    /// Compared with "xray" and "wire" in Colour and EdgeCol; any other value takes the normal
    /// shaded colours.
    /// </summary>
    public string Disp = "shade";
    /// <summary>
    /// Kept on the camera itself, so Follow replacing Cam also replaces this setting.
    /// </summary>
    public bool Ortho { get => Cam.Ortho; set { Cam.Ortho = value; Invalidate(); } }
    public N3BG Bg = N3BG.Default();
    public double ZoomSpeed = 0.6;
    /// <summary>
    /// Selected ids in click order; Frame copies it into a set each frame, and OnPick receives this
    /// list after each click-driven change.
    /// </summary>
    public List<string> SelOrder = new();
    public string Hover;
    public Action<List<string>> OnPick;
    /// <summary>
    /// Gets the render time and layer count of each finished frame, straight from Frame or later
    /// from the poll timer.
    /// </summary>
    public Action<double, int> OnFrame;
    public Action<JsonObject> OnCam;
    public string GpuError;

    public JsonObject CamJson() => Cam.Json();
    /// <summary>
    /// Seven numbers that change whenever the camera moves, compared element by element with
    /// toldCam.
    /// </summary>
    private double[] CamSig => new[]
    {
        Cam.Yaw, Cam.Pitch, Cam.Dist, Cam.Tgt.X, Cam.Tgt.Y, Cam.Tgt.Z, Cam.Ortho ? 1d : 0d,
    };
    /// <summary>
    /// Starts empty, so the first paint always reports the camera.
    /// </summary>
    private double[] toldCam = Array.Empty<double>();
    /// Drawing as another view's camera: same frame, nothing said back.
    public void Follow(N3Cam c)
    {
        Cam = c;
        // Recording the signature before painting means OnPaint sees no change and raises no
        // OnCam, so a following view never echoes the camera back.
        toldCam = CamSig;
        Invalidate();
        cube?.Invalidate();
    }
    /// <summary>
    /// Write-only; before StartStage2 creates the cube it does nothing.
    /// </summary>
    public bool CubeShown
    {
        set { if (cube != null) cube.Visible = value; }
    }
    /// <summary>
    /// Set on a left, right or middle press: press point, camera at that moment, pan or rotate,
    /// whether the move threshold was passed, and the button. Null when no press is tracked.
    /// </summary>
    private (Point Start, N3Cam Cam, bool Pan, bool Moved, MouseButtons Button)? down;
    /// <summary>
    /// Set by Want; a device is only created automatically while this is true.
    /// </summary>
    private bool wanted;
    /// <summary>
    /// Recovery attempts from paint and failed frames, capped at three; reset to zero after a frame
    /// that left the device usable.
    /// </summary>
    private int restarts;
    /// <summary>
    /// Started by Frame when results are pending; its tick drains finished frames and stops once
    /// nothing waits or the device is gone.
    /// </summary>
    private readonly System.Windows.Forms.Timer gpuPoll = new() { Interval = 15 };
    private readonly System.Diagnostics.Stopwatch hoverClock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Starts well in the past so the first move passes the 40 ms hover limit.
    /// </summary>
    private long lastHover = -1000;

    public N3View(N3Scene scene)
    {
        Scene = scene;
        // With Opaque, all painting in WM_PAINT and double buffering off, Windows Forms paints
        // nothing of its own over what the device draws.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable
            | ControlStyles.UserPaint | ControlStyles.Opaque, true);
        SetStyle(ControlStyles.OptimizedDoubleBuffer, false);
        DoubleBuffered = false;
        TabStop = true;
        BackColor = Color.White;
        gpuPoll.Tick += (_, _) =>
        {
            if (Gpu == null) { gpuPoll.Stop(); return; }
            foreach (var (ms, layers) in Gpu.Finished()) OnFrame?.Invoke(ms, layers);
            if (!Gpu.Waiting) gpuPoll.Stop();
        };
    }

    /// <summary>
    /// Never below 1; pointer pixels divided by this give the logical pixels the Stage2 helpers
    /// use. At 144 DPI it is 1.5.
    /// </summary>
    public double Dpi => Math.Max(1, this.ScreenDpi() / 96.0);

    /// Set up (or refresh) Direct3D for this window and push the scene.
    public void StartGpu()
    {
        // The old device is cleared before the new one is built, so if the constructor throws Gpu
        // stays null rather than holding a disposed device.
        Gpu?.Dispose();
        Gpu = null;
        Gpu = new N3Gpu(Handle, ClientSize.Width, ClientSize.Height);
        Gpu.Upload(Scene);
        // Cleared only once upload succeeds; TryStart catches a throw and records its message.
        GpuError = null;
        Invalidate();
        // Draws at once rather than waiting for the paint message.
        Frame();
    }

    public void SetScene(N3Scene s)
    {
        Scene = s;
        // An upload failure only records the message; the existing device is kept.
        try { Gpu?.Upload(s); } catch (Exception e) { GpuError = e.Message; }
        Invalidate();
    }

    /// <summary>
    /// Whole mebibytes, 0 with no device; integer division rounds down.
    /// </summary>
    public long GpuMB => (Gpu?.GpuBytes ?? 0) / (1024 * 1024);

    /// Start the GPU view once a handle exists; callers asked for it early
    /// (while the window was still hidden) and it waits for this.
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Without an earlier Want the handle can exist with no device.
        if (Gpu == null && wanted) TryStart();
    }

    /// The link's own views live until the app closes, but pop-outs close,
    /// and their Direct3D device and heap must go with them.
    protected override void OnHandleDestroyed(EventArgs e)
    {
        // With wanted still set, OnHandleCreated builds a fresh device for a recreated handle.
        Gpu?.Dispose();
        Gpu = null;
        base.OnHandleDestroyed(e);
    }

    /// Ask for the GPU view. `Gpu` stays null without a handle; the window may
    /// be shown only after this returns.
    public void Want() => wanted = true;

    private void TryStart()
    {
        // Failures are kept for the fallback text instead of escaping into paint or handle events.
        try { StartGpu(); } catch (Exception e) { GpuError = e.Message; }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Zero-sized areas, such as a minimised window, are skipped entirely, keeping the last
        // buffers.
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        if (Stage2) PlaceStage2();
        // A failed resize drops the device; the next paint's retry rebuilds it while restarts
        // remain.
        try { Gpu?.Resize(ClientSize.Width, ClientSize.Height); }
        catch (Exception x) { GpuError = x.Message; Gpu?.Dispose(); Gpu = null; }
        Invalidate();
        Frame();
    }

    /// Draw as soon as we're back on screen, rather than waiting for the next
    /// turn of the event loop.
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible) Frame();
    }

    /// The GPU view fills every pixel itself; painting the erase background too
    /// is just a white flash between frames, and on a heavy pan it pushes the
    /// total paint time past 16 ms. Keep it only where Direct3D isn't going to
    /// draw behind this control.
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (Gpu == null) base.OnPaintBackground(e);
    }

    /// <summary>
    /// Selected parts use SelCol, others Col, cloned so the part's own array is never changed. A
    /// hovered unselected part has each RGB channel raised by a fixed step, capped at 1. Alpha is
    /// 0.06 in wire mode, 0.3 for ghosts or x-ray, else the part's A.
    /// </summary>
    float[] Colour(N3Part p, HashSet<string> sel)
    {
        bool xray = Disp == "xray", wire = Disp == "wire";
        float[] c = (float[])(sel.Contains(p.Id) ? p.SelCol : p.Col).Clone();
        if (Hover == p.Id && !sel.Contains(p.Id))
            for (int i = 0; i < 3; i++) c[i] = Math.Min(c[i] + 0.08627451f, 1f);
        return new[] { c[0], c[1], c[2], wire ? 0.06f : (p.Ghost || xray ? 0.3f : p.A) };
    }

    /// <summary>
    /// Priority: selection green over every mode, then the wire/x-ray edge, then a faint ghost
    /// edge; otherwise the normal edge, hidden through alpha 0 when Edges is off.
    /// </summary>
    float[] EdgeCol(N3Part p, bool ghost, HashSet<string> sel)
    {
        bool xray = Disp == "xray", wire = Disp == "wire";
        if (sel.Contains(p.Id)) return new[] { 0.08f, 0.42f, 0.14f, 0.95f };
        if (wire || xray) return new[] { 0.15f, 0.2f, 0.24f, 0.85f };
        if (ghost) return new[] { 0.15f, 0.2f, 0.24f, 0.3f };
        return new[] { 0.12f, 0.15f, 0.18f, Edges ? 0.55f : 0f };
    }

    /// The camera's pieces for the overlay, which the window keeps in step.
    protected override void OnPaint(PaintEventArgs e)
    {
        // Reported at paint time, so several camera changes between paints are announced once,
        // with the latest values.
        var sig = CamSig;
        if (!sig.SequenceEqual(toldCam))
        {
            toldCam = sig;
            OnCam?.Invoke(Cam.Json());
        }
        if (Gpu == null)
        {
            // The device wasn't ready when this view was wired in (its handle
            // can be created after we first paint), so ask again now.
            if (wanted && IsHandleCreated && restarts < 3) { restarts++; TryStart(); }
            // The retry can fail, or be skipped after three attempts; the plain message is drawn
            // then, with the recorded error if any.
            if (Gpu == null)
            {
                e.Graphics.Clear(Color.White);
                TextRenderer.DrawText(e.Graphics, "The native 3D view couldn't draw here: " + (GpuError ?? "no Direct3D"),
                    Font, ClientRectangle, Color.DimGray,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                return;
            }
        }
        Frame();
    }

    /// <summary>
    /// Counts every call to Frame, including those that return without drawing.
    /// </summary>
    public int FrameAsks { get; private set; }
    private void Frame()
    {
        FrameAsks++;
        if (Gpu == null || !IsHandleCreated || IsDisposed) return;
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        try
        {
            var (m, eye) = N3Math.Matrices(Scene, Cam, ClientSize.Width, ClientSize.Height);
            // Built once per frame so the per-part colour callbacks test selection with a set
            // lookup.
            var set = new HashSet<string>(SelOrder);
            // Stage2 adds overlay lines and triangles from Extra; otherwise that argument is null.
            var ms = Gpu.Render(Scene, m, eye, Bg, Disp,
                p => Colour(p, set), (p, g) => EdgeCol(p, g, set),
                out int layers, out int pending, Stage2 ? Extra() : null);
            if (Stage2) AfterPaint();
            // A negative pending count means the results are known now; otherwise the poll timer
            // collects them from Finished.
            if (pending < 0) OnFrame?.Invoke(ms, layers);
            else gpuPoll.Start();
            // A reset trouble at 60 fps would ask again every loop, for ever.
            if (Gpu.Lost)
            {
                // The lost device is dropped and a repaint queued so OnPaint's bounded retry can
                // rebuild it; restarts isn't reset, so a device lost again and again stops after
                // three tries.
                Gpu.Dispose();
                Gpu = null;
                BeginInvoke(() => Invalidate());
            }
            else restarts = 0;
        }
        catch (Exception e)
        {
            // BeginInvoke runs the repaint after this paint returns; with three restarts used
            // nothing is queued and the fallback text stays.
            GpuError = e.Message;
            Gpu?.Dispose();
            Gpu = null;
            if (restarts < 3) BeginInvoke(() => Invalidate());
        }
    }

    /// What is under this pixel (id or null), for hover highlight and clicks.
    /// Stage 2 picks in DPI-scaled pixels; otherwise screen pixels are used.
    public string PickAt(Point p)
    {
        // Raw client pixels, with sizes floored at 1.
        if (!Stage2) return N3Math.Pick(Scene, Cam, p.X, p.Y, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
        return HitAt(p)?.P.Id;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Takes focus so keys such as Escape reach this view after a click.
        Focus();
        var mods = ModifierKeys;
        // Pan is middle without Shift, left with Ctrl, or right; every other press of these
        // buttons rotates, so middle with Shift orbits.
        bool pan = (e.Button == MouseButtons.Middle && (mods & Keys.Shift) == 0)
            || (e.Button == MouseButtons.Left && (mods & Keys.Control) != 0)
            || e.Button == MouseButtons.Right;
        if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right || e.Button == MouseButtons.Middle)
            down = (e.Location, Cam, pan, false, e.Button);
        if (Stage2) DownStage2(e, pan);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (down is { } d)
        {
            double dx = e.X - d.Start.X, dy = e.Y - d.Start.Y;
            // Manhattan movement under 3 scaled pixels still counts as a click; once passed, Moved
            // stays true for the press. At Dpi 1.5 a 2-by-2 wobble (sum 4) is under 4.5, so still
            // a click.
            if (!d.Moved && Math.Abs(dx) + Math.Abs(dy) < 3 * Dpi) return;
            down = (d.Start, d.Cam, d.Pan, true, d.Button);
            // A part carry or handle gesture claims the move and leaves the camera alone.
            if (Stage2 && DragStage2(d.Start, e)) return;
            Cam = N3Math.Drag(d.Cam, d.Pan, dx, dy, ClientSize.Height, Dpi);
            Invalidate();
            return;
        }
        // Hover is a moving pick; cap it at one every 40 ms. Stage 2
        // also drives the measure preview and its tip off the same move.
        long now = hoverClock.ElapsedMilliseconds;
        if (now - lastHover < 40) return;
        lastHover = now;
        // Stage2 does its own hover pick, tip and snap preview instead of the plain pick.
        if (Stage2) { HoverStage2(e.Location); return; }
        var h = PickAt(e.Location);
        // Repaints only when the hovered id changes.
        if (h != Hover) { Hover = h; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (Stage2) LeaveStage2();
        if (Hover != null) { Hover = null; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A release must match the pressing button; another button's release leaves the press
        // tracked.
        if (down is not { } d || d.Button != e.Button) return;
        down = null;
        // Stage2 may consume the release (carry end, handle or measure click) before selection
        // runs.
        if (Stage2 && UpStage2(d.Moved, e)) return;
        // Only a left click that didn't move changes the selection.
        if (d.Moved || e.Button != MouseButtons.Left) return;
        string id = PickAt(e.Location);
        var mods = ModifierKeys;
        // Ctrl or Shift toggles the part in or out, editing the list in place; on empty space
        // nothing changes and OnPick isn't raised.
        if ((mods & (Keys.Control | Keys.Shift)) != 0)
        {
            if (id == null) return;
            int i = SelOrder.IndexOf(id);
            if (i >= 0) SelOrder.RemoveAt(i);
            else SelOrder.Add(id);
        }
        else if (id != null)
        {
            // A plain click selects the part plus every other part in its non-empty Grp, clicked
            // part first; Alt selects it alone. A part with two group siblings yields three ids.
            var pt = Scene.Parts.FirstOrDefault(p => p.Id == id);
            string group = pt?.Grp ?? "";
            List<string> addGroup = (group.Length == 0 || (mods & Keys.Alt) != 0)
                ? new() : Scene.Parts.Where(p => p.Grp == group && p.Id != id).Select(p => p.Id).ToList();
            // A new list, so a list handed to an earlier OnPick is not changed by this path.
            SelOrder = new List<string> { id };
            SelOrder.AddRange(addGroup);
        }
        else SelOrder = new List<string>();
        // An unmodified click on empty space leaves an empty selection.
        Invalidate();
        OnPick?.Invoke(SelOrder);
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Capture can go without a mouse-up (a system window over the view);
        // an orphaned drag would then follow every later move.
        if (!Capture)
        {
            // First, while the drag handler is still wired: a carried part must
            // be let go where it is, not at wherever it last was nudged.
            if (Stage2) CaptureLost();
            // Without a press, later moves go back to hover handling.
            down = null;
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        double w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height);
        // A mouse's own wheel steps one notch of what it says; the trackpad's
        // gesture is its own event, and drives the view.
        if ((ModifierKeys & Keys.Control) == 0 && e.Delta % 120 != 0)
        { Slide(0, e.Delta); return; }
        // One notch of 120 at speed 0.6 gives delta −60 and factor exp(−0.6 × 0.075) ≈ 0.956; the
        // other way ≈ 1.046. The exponent is clamped to ±1 first, so one event never goes past
        // exp(±0.075).
        double delta = -(e.Delta / 120.0) * 100.0 * ZoomSpeed;
        Cam.Zoom(Math.Exp(Math.Max(-1, Math.Min(1, delta / 100.0)) * 0.075), e.X, e.Y, w, h);
        Invalidate();
    }

    /// <summary>
    /// Moves the target in the camera's screen plane. ppu, Dist × Half × 2 over the client height,
    /// is model units per pixel, so a slide moves the scene a fixed on-screen amount at any zoom.
    /// </summary>
    private void Slide(double hx, double vy)
    {
        double k = 0.8333333333333334 * Dpi;
        var (_, right, up) = Cam.Frame;
        double ppu = Cam.Dist * Cam.Half * 2 / Math.Max(1, ClientSize.Height);
        // Positive vy moves along up, positive hx along right; wheel events pass their raw delta
        // as vy.
        Cam.Tgt += right * (hx * k * ppu) + up * (vy * k * ppu);
        Invalidate();
    }

    // Sideways scrolling, which Windows Forms does not raise as an event.
    protected override void WndProc(ref Message m)
    {
        const int wmMousehwheel = 0x020E;
        if (m.Msg == wmMousehwheel)
        {
            // The horizontal delta is the signed high word of WParam.
            short devx = unchecked((short)(((long)m.WParam >> 16) & 0xFFFF));
            Slide(devx, 0);
            // Handled here and not passed on to the base.
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
    }

    /// Escape is claimed as an input key so that it reaches this view's key
    /// handling.
    protected override bool IsInputKey(Keys k) => k == Keys.Escape || base.IsInputKey(k);

    public void Fit()
    {
        N3Math.Fit(Scene, ref Cam);
        Invalidate();
    }
    public void View(string k)
    {
        // Repaints only when View returns true.
        if (N3Math.View(Scene, ref Cam, k)) Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        // Only an explicit dispose releases the poll timer and device here.
        if (disposing) { gpuPoll.Dispose(); Gpu?.Dispose(); Gpu = null; }
        base.Dispose(disposing);
    }

    private bool measuring;

    // ---- Stage 2 ----
    /// Off until StartStage2 turns it on.
    public bool Stage2 { get; private set; }
    /// <summary>
    /// At most two picks; a third starts over.
    /// </summary>
    public readonly List<N3Meas> Meas = new();
    public string MeasureName = "Measure";
    public bool Measuring
    {
        get => measuring;
        // Switching either way clears picks and snap, repaints and notifies OnMeasure; setting the
        // same value does nothing.
        set { if (measuring == value) return; measuring = value; Meas.Clear(); snap = null; Invalidate(); OnMeasure?.Invoke(); }
    }
    public Action OnMeasure;
    public Action<string, double, double, bool, bool> OnPartDrag; // start/move/end, pointer px, shift, alt
    /// <summary>
    /// AfterPaint shows it only when no measure result is shown.
    /// </summary>
    public (V3 At, string Text)? DragLabel;
    public N3Clip Clip = new();
    /// Where a part has been carried to, in model units; rendering and picking
    /// use it, the model itself is not touched.
    public readonly Dictionary<string, V3> Offsets = new();
    /// <summary>
    /// Handle-tool state; its Ask gets pointer events as JSON, with the flag true for moves.
    /// </summary>
    public readonly N3Stage3 S3 = new();
    private N3Snap snap;
    private N3CubeCtl cube;
    /// <summary>
    /// Start and end yaw and pitch of the current swing.
    /// </summary>
    private (double Y0, double P0, double Y1, double P1) turn;
    private readonly System.Windows.Forms.Timer animT = new() { Interval = 15 };
    private readonly System.Diagnostics.Stopwatch anim = new();

    /// <summary>
    /// Logical pixels, never below 1/Dpi; hit tests, projection and measuring all take these.
    /// </summary>
    private double Pw => Math.Max(1, ClientSize.Width) / Dpi;
    private double Ph => Math.Max(1, ClientSize.Height) / Dpi;

    public void StartStage2()
    {
        // Later calls return at once, so the cube, tags and tick handler are never added twice.
        if (Stage2) return;
        Stage2 = true;
        // On the Direct3D surface, where the shade is.
        cube = new N3CubeCtl(this);
        // Its own controls, so the web layer is not involved.
        tag = new N3Tag();
        tip = new N3Tag { Small = true, Fill = Color.FromArgb(24, 37, 46) };
        Controls.Add(cube); Controls.Add(tag); Controls.Add(tip);
        // Labels stay hidden until AfterPaint or hover gives them text.
        tag.Visible = tip.Visible = false;
        animT.Tick += (_, _) => Animate();
        PlaceStage2();
    }

    private void PlaceStage2()
    {
        if (cube == null) return;
        double k = Dpi;
        // 128 by 124 logical pixels, 138 in from the right, 6 down; at Dpi 1.5 that is 192 by 186
        // at x = width − 207, y = 9.
        cube.Size = new((int)Math.Ceiling(128 * k), (int)Math.Ceiling(124 * k));
        cube.Location = new(ClientSize.Width - (int)Math.Round(138 * k), (int)Math.Round(6 * k));
        cube.Invalidate();
    }
    /// Swing to a view, then run `then` once the turn is done.
    public void TurnTo(double yaw, double pitch, Action then = null)
    {
        // Starts from the current angles, so a new swing can begin mid-swing; an earlier pending
        // callback is replaced and never runs.
        turn = (Cam.Yaw, Cam.Pitch, yaw, pitch);
        turned = then;
        anim.Restart();
        animT.Start();
    }
    private Action turned;
    private N3Tag tag, tip;
    private void Animate()
    {
        // t reaches 1 after 280 ms and can pass it on the last tick; Step turns it into angles.
        double t = anim.Elapsed.TotalMilliseconds / 280.0;
        var (yw, p) = N3Cube.Step(turn.Y0, turn.P0, turn.Y1, turn.P1, t);
        Cam.Yaw = yw; Cam.Pitch = p;
        Invalidate();
        if (t >= 1)
        {
            animT.Stop();
            // Cleared before it runs, so a callback that starts another turn keeps its own.
            var a = turned; turned = null;
            a?.Invoke();
        }
    }
    /// Swing home, then fit on what the view is left pointing at.
    public void HomeView()
    {
        // No callback; a separate one-shot 300 ms timer fits instead, after the 280 ms swing.
        TurnTo(N3Math.Views["iso"].Item1, N3Math.Views["iso"].Item2, null);
        var once = new System.Windows.Forms.Timer { Interval = 300 };
        // Stops and disposes itself on its first tick.
        once.Tick += (_, _) => { once.Stop(); once.Dispose(); Fit(); };
        once.Start();
    }

    /// <summary>
    /// Logical pixels; Stage2 passes the clip, otherwise null.
    /// </summary>
    public N3Hit HitAt(Point p) => N3M.Hit(Scene, Cam, p.X / Dpi, p.Y / Dpi, Pw, Ph, Stage2 ? Clip : null);

    private string dragId; private bool dragging; private Point dragAt;
    private void DownStage2(MouseEventArgs e, bool pan)
    {
        // Each press starts with no part in hand.
        dragId = null; dragging = false;
        // A left, non-pan press goes to the handle tools first; if they claim it, no carry is set
        // up.
        if (e.Button == MouseButtons.Left && !pan && Stage3Down(e)) return;
        if (e.Button != MouseButtons.Left || pan || measuring) return;
        var h = HitAt(e.Location);
        // Fixed parts aren't carried, so a drag from one moves the camera.
        if (h != null && !h.P.Fixed) dragId = h.P.Id;
    }
    private bool DragStage2(Point from, MouseEventArgs e)
    {
        // Handle gestures win over carrying a part.
        if (Stage3Drag(e)) return true;
        if (dragId == null || (e.Button & MouseButtons.Left) == 0) return false;
        var mods = ModifierKeys;
        bool shift = (mods & Keys.Shift) != 0, alt = (mods & Keys.Alt) != 0;
        // "start" is sent on the first move past the threshold, with the press point, so the
        // receiver knows where the carry began.
        if (!dragging)
        {
            dragging = true; dragAt = from;
            OnPartDrag?.Invoke("start", from.X / Dpi, from.Y / Dpi, shift, alt);
        }
        dragAt = e.Location;
        tip.Visible = false;
        OnPartDrag?.Invoke("move", e.X / Dpi, e.Y / Dpi, shift, alt);
        return true;
    }
    private bool UpStage2(bool moved, MouseEventArgs e)
    {
        // Order: handle tools, then an active carry, then a measure click.
        if (Stage3Up(moved, e)) return true;
        if (dragging)
        {
            dragging = false; dragId = null;
            var m = ModifierKeys;
            OnPartDrag?.Invoke("end", e.X / Dpi, e.Y / Dpi, (m & Keys.Shift) != 0, (m & Keys.Alt) != 0);
            return true;
        }
        dragId = null;
        // Only a still left click while measuring adds a pick; other releases go on to selection.
        if (!measuring || moved || e.Button != MouseButtons.Left) return false;
        var h = HitAt(e.Location);
        // Measuring clicks are consumed even on empty space, so they never change the selection.
        if (h == null) return true;
        var got = N3M.Pick(Scene, h, Cam, e.X / Dpi, e.Y / Dpi, Pw, Ph);
        if (got == null) return true;
        // Two picks make one measurement; the next click clears them and begins a new pair.
        if (Meas.Count >= 2) Meas.Clear();
        Meas.Add(got);
        Invalidate();
        OnMeasure?.Invoke();
        // The handle tools also get the click, always reported with Shift and Alt off.
        S3.Ask?.Invoke(new JsonObject { ["op"] = "click", ["x"] = e.X / Dpi, ["y"] = e.Y / Dpi, ["shift"] = false, ["alt"] = false }, false);
        return true;
    }
    private void CaptureLost()
    {
        // A handle gesture still in hand is ended where the pointer is now.
        string st = S3.Ptr; S3.Ptr = "";
        if (st == "mv" || st == "ring")
        {
            var p = PointToClient(MousePosition);
            var me = new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0);
            S3.Ask?.Invoke(st == "mv" ? Ptr3("mvptr", "up", me) : Ptr3("ring", "end", me), false);
        }
        if (!dragging) return;
        dragging = false; dragId = null;
        // Ends the carry at the last position a move reached, with no modifiers.
        OnPartDrag?.Invoke("end", dragAt.X / Dpi, dragAt.Y / Dpi, false, false);
    }
    private void HoverStage2(Point at)
    {
        var h = HitAt(at);
        string id = h?.P.Id;
        // Hover is always updated; the repaint waits for a changed id or a snap change.
        bool changed = id != Hover;
        Hover = id;
        var s = (measuring && h != null) ? N3M.Hover(Scene, h, Cam, at.X / Dpi, at.Y / Dpi, Pw, Ph) : null;
        // A snap left after measuring ends is cleared on the next hover, with a repaint.
        if (measuring || snap != null) { snap = s; changed = true; }
        string name = h == null ? "" : N3M.HoverName(h.P, h.N, measuring ? MeasureName : null);
        // An empty name hides the tip; otherwise it sits 16 by 18 scaled pixels right of and below
        // the pointer, coloured by what BgUnder samples.
        if (name.Length == 0) tip.Visible = false;
        else tip.Put(name, new Point(at.X + (int)(16 * Dpi), at.Y + (int)(18 * Dpi)), false, BgUnder);
        if (changed) Invalidate();
    }
    private void LeaveStage2()
    {
        if (tip != null) tip.Visible = false;
        if (snap != null) { snap = null; Invalidate(); }
    }

    /// Where the backdrop reads under a point, as solid RGB, so a tip can blend
    /// into whatever is behind it (bright sky and dark metal differ a lot).
    private Color BgUnder(Point p)
    {
        // The point is passed as fractions of the client size, 0 to 1 across and down.
        var c = N3Bg.At(Bg, (double)p.X / Math.Max(1, ClientSize.Width), (double)p.Y / Math.Max(1, ClientSize.Height));
        // Channels truncate: 0.999 becomes 254.
        return Color.FromArgb((int)(c[0] * 255), (int)(c[1] * 255), (int)(c[2] * 255));
    }

    private static float[] F(params double[] a) => a.Select(x => (float)x).ToArray();

    private N3Extra Extra()
    {
        // Clip planes go only when the clip is on; Off gives a carried part its offset as three
        // floats, null for unmoved parts.
        var ex = new N3Extra { Clip = Clip.On ? Clip.V : null, Off = p => Offsets.TryGetValue(p.Id, out var o) ? F(o.X, o.Y, o.Z) : null };
        if (measuring)
        {
            foreach (var m in Meas)
            {
                // Picked faces are filled translucent; picked points or edges get a small cross.
                if (m.K == "face")
                {
                    ButW(m.Tris, F(0.92, 0.42, 0.12, 0.42));
                }
                else LineW(N3M.Cross(m.P, 5), F(0.9, 0.3, 0.1, 1), true);
            }
            var res = N3M.Res(Meas);
            if (res?.Line != null) LineW(res.Line, F(0.9, 0.3, 0.1, 1), true);
            if (snap != null)
            {
                // The snap under the pointer: a paler face fill, or a slightly larger cross, green
                // for an edge middle.
                if (snap.K == "face") ButW(snap.Face, F(0.9, 0.45, 0.15, 0.28));
                else LineW(N3M.Cross(snap.P, 6), snap.K == "edge middle" ? F(0.15, 0.6, 0.25, 1) : F(0.9, 0.3, 0.1, 1), true);
            }
        }
        // Handle lines are added whether measuring or not.
        foreach (var (pts, col) in Stage3Lines())
            LineW(pts, col, true);
        void LineW(IEnumerable<V3> pts, float[] col, bool top)
            => ex.Lines.Add((pts.SelectMany(q => F(q.X, q.Y, q.Z)).ToArray(), col, top));
        void ButW(List<V3[]> tris, float[] col)
        {
            if (tris == null || tris.Count == 0) return;
            var pos = new List<float>(); var nrm = new List<float>();
            foreach (var t in tris)
            {
                // One flat normal per triangle from the cross product of two edges, repeated for
                // each corner; winding sets its direction.
                var n = V3.Cross(t[1] - t[0], t[2] - t[0]).Norm();
                foreach (var q in t) { pos.AddRange(F(q.X, q.Y, q.Z)); nrm.AddRange(F(n.X, n.Y, n.Z)); }
            }
            ex.Tris.Add((pos.ToArray(), nrm.ToArray(), col));
        }
        return ex;
    }

    private void AfterPaint()
    {
        // The cube repaints with each frame so it follows the camera.
        cube?.Invalidate();
        // What to say: a part being carried, else the distance being measured;
        // never both, and no word when there is nothing to say.
        (V3 at, string text, Color col)? lab = null;
        // A measure result, when present, takes the tag before any carry label.
        if (measuring)
        {
            var r = N3M.Res(Meas);
            if (r?.At != null) lab = (r.At.Value, r.Main, Color.FromArgb(200, 70, 20));
        }
        if (lab == null && DragLabel is { } d) lab = (d.At, d.Text, Color.FromArgb(20, 24, 22));
        if (lab == null) { tag.Visible = false; return; }
        var at = N3M.Proj(Cam, lab.Value.at, Pw, Ph);
        // A null projection hides the tag.
        if (at == null) { tag.Visible = false; return; }
        tag.Fill = lab.Value.col;
        // Back to device pixels for placement.
        tag.Put(lab.Value.text, new Point((int)(at.Value.x * Dpi), (int)(at.Value.y * Dpi)), true, BgUnder);
    }

    /// The ring of the handle being turned, if the pointer is on one — for both
    /// the cursor and the click itself.
    public int? RingAt(double x, double y)
    {
        if (S3.Tool != "rotate" || S3.RingC == null) return null;
        int? hit = null;
        // Tolerance is 10 logical pixels and the nearest segment wins: 4 pixels from ring 0 and 7
        // from ring 2 picks ring 0.
        double best = 10;
        for (int r = 0; r < 3; r++)
        {
            var pts = S3.Ring(r).Select(q => N3M.Proj(Cam, q, Pw, Ph)).ToList();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double d = N3Stage3.SegD(x, y, pts[i], pts[i + 1]);
                if (d < best) { best = d; hit = r; }
            }
        }
        return hit;
    }
    public bool TriadHandleAt(double x, double y)
    {
        var T = S3.TriadAt(Cam, Ph);
        if (T == null) return false;
        var oc = N3M.Proj(Cam, T.O, Pw, Ph);
        if (oc == null) return false;
        // The centre takes presses within 9 logical pixels; arrows and arcs within 8.
        if (Math.Sqrt(Math.Pow(oc.Value.x - x, 2) + Math.Pow(oc.Value.y - y, 2)) < 9) return true;
        foreach (var (_, a, b) in T.Arrows)
            if (N3Stage3.SegD(x, y, N3M.Proj(Cam, a, Pw, Ph), N3M.Proj(Cam, b, Pw, Ph)) < 8) return true;
        foreach (var (_, arc) in T.Arcs)
        {
            var pts = arc.Select(q => N3M.Proj(Cam, q, Pw, Ph)).ToList();
            for (int i = 1; i < pts.Count; i++)
                if (N3Stage3.SegD(x, y, pts[i - 1], pts[i]) < 8) return true;
        }
        // Plane squares use an even-odd crossing test on a ray from the pointer; quads with a
        // corner that doesn't project are skipped.
        foreach (var (_, quad) in T.Planes)
        {
            var pts = quad.Select(v => N3M.Proj(Cam, v, Pw, Ph)).ToList();
            if (pts.Any(v => v == null)) continue;
            bool inside = false;
            for (int i = 0, j = 3; i < 4; j = i++)
            {
                var a = pts[i]!.Value; var b = pts[j]!.Value;
                // A horizontal side fails the first test (both ends on one side), so the division
                // never sees zero.
                if (a.y > y != b.y > y && x < (b.x - a.x) * (y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            if (inside) return true;
        }
        return false;
    }

    private JsonObject Ptr3(string op, string ph, MouseEventArgs e)
    {
        var m = ModifierKeys;
        var o = new JsonObject { ["op"] = op, ["x"] = e.X / Dpi, ["y"] = e.Y / Dpi, ["shift"] = (m & Keys.Shift) != 0, ["alt"] = (m & Keys.Alt) != 0 };
        if (ph != null) o["ph"] = ph;
        return o;
    }
    private bool Stage3Down(MouseEventArgs e)
    {
        // Cleared on each press, so only a claimed press starts a handle gesture.
        S3.Ptr = "";
        // Without a handler nothing is claimed.
        if (S3.Ask == null) return false;
        double x = e.X / Dpi, y = e.Y / Dpi;
        if (S3.MvO != null)
        {
            // The compass always gets its own press; anywhere else is a pan of
            // the view, which the pointer module declines too.
            var h = HitAt(e.Location);
            // A press on a part marked Tool also falls through.
            if (TriadHandleAt(x, y) || (h != null && !h.P.Tool))
            { S3.Ptr = "mv"; S3.Ask(Ptr3("mvptr", "down", e), false); return true; }
            return false;
        }
        if (RingAt(x, y) is { } ring)
        { S3.Ptr = "ring"; S3.Ask(Ptr3("ring", "start", e), false); return true; }
        // A press elsewhere is held as a possible click: dragging still moves the camera, but the
        // release sends a click only if nothing moved, and never changes the selection.
        if ((S3.Tool == "place" || S3.Tool == "centre" || S3.Tool == "rotate") && !measuring)
        { S3.Ptr = "click"; return true; }
        return false;
    }
    private bool Stage3Drag(MouseEventArgs e)
    {
        switch (S3.Ptr)
        {
            case "mv": S3.Ask?.Invoke(Ptr3("mvptr", "move", e), true); return true;
            case "ring": S3.Ask?.Invoke(Ptr3("ring", "move", e), true); return true;
        }
        return false;
    }
    private bool Stage3Up(bool moved, MouseEventArgs e)
    {
        // Cleared before dispatch, so each press gives at most one release event.
        string st = S3.Ptr; S3.Ptr = "";
        switch (st)
        {
            case "mv": S3.Ask?.Invoke(Ptr3("mvptr", "up", e), false); return true;
            case "ring": S3.Ask?.Invoke(Ptr3("ring", "end", e), false); return true;
            case "click":
                if (!moved)
                {
                    var o = Ptr3("click", null, e);
                    // Clicks also report Ctrl.
                    o["ctrl"] = (ModifierKeys & Keys.Control) != 0;
                    S3.Ask?.Invoke(o, false);
                }
                return true;
        }
        return false;
    }

    /// Everything the compass and the edit handles put in the air. The ring
    /// being turned is drawn a second time, a touch larger around its middle,
    /// so it reads thicker than the others.
    private IEnumerable<(V3[] segs, float[] col)> Stage3Lines()
    {
        var blue = new float[] { .18f, .47f, .77f, 1 };
        if (S3.Tool == "rotate" && S3.RingC is { } c)
            for (int r = 0; r < 3; r++)
            {
                var col = (float[])N3Stage3.RingCol[r].Clone();
                // The handle being turned shows its whole circle, the rest are
                // set back a touch so the one in hand reads as the one in hand.
                if (S3.RingHot >= 0 && S3.RingHot != r) col[3] = 0.45f;
                // A hot ring leaves the others at alpha 0.45.
                var pts = S3.Ring(r);
                yield return (Segs(pts), col);
                if (S3.RingHot == r)
                    yield return (Segs(pts.Select(q => c + (q - c) * 1.012).ToList()), col);
            }
        if (S3.TriadAt(Cam, Ph) is { } T)
        {
            foreach (var (i, a, b) in T.Arrows)
                yield return (new[] { a, b }, N3Stage3.TriCol[i]);
            foreach (var (i, quad) in T.Planes)
                yield return (Segs(quad.Append(quad[0]).ToList()), N3Stage3.TriCol[i]);
            foreach (var (i, arc) in T.Arcs)
                yield return (Segs(arc), N3Stage3.TriCol[i]);
            var o = T.O;
            // A small cross at the compass origin, sized from T.L.
            yield return (N3M.Cross(o, T.L * 0.05), new float[] { .15f, .2f, .24f, 1 });
        }
        if (S3.Tool == "place")
        {
            if (S3.Pa != null)
            {
                var pa = S3.Pa.Value;
                yield return (N3M.Cross(pa, 8), blue);
                if (S3.Pb != null)
                {
                    // The paste point is Pb plus Off; it gets a cross and a line back to Pa.
                    var paste = S3.Pb.Value + S3.Off;
                    yield return (N3M.Cross(paste, 8).Concat(new[] { pa, paste }).ToArray(), blue);
                }
            }
        }
    }
    /// <summary>
    /// Turns a polyline into segment pairs: a, b, c become a-b, b-c as four points; fewer than two
    /// points give an empty array.
    /// </summary>
    internal static V3[] Segs(IList<V3> p)
    {
        var o = new List<V3>();
        for (int i = 1; i < p.Count; i++) { o.Add(p[i - 1]); o.Add(p[i]); }
        return o.ToArray();
    }
}
