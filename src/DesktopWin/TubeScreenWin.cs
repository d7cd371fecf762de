/*
 * Renders the tube nesting screen entirely from a JSON state object returned by the rules, and
 * sends each user action back as a named call. Every action goes through Run, which asks the rules
 * for new state, swaps it in through Take, optionally reports the saved changes, and repaints.
 * Draw lays out the parts list, the centre drawing or 3D model, the editor and the usage bars on
 * every paint, registering hit areas as it goes. Real TextBoxes for editor fields are kept across
 * paints in a dictionary and hidden when a paint does not reach them. Camera and scroll state live
 * in fields that the mouse handlers change and the next paint reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using static DesktopWin.NK;

namespace DesktopWin;

/// <summary>The tube nester screen: the parts list, the drawing or 3D model, the part editor and the
/// usage bars, all drawn from the state the rules hand back.</summary>
public sealed class TubeScreenWin : NKScreen
{
	/// <summary>
	/// Used to upper-case headings with the same culture's casing rules whatever the machine's
	/// culture is.
	/// </summary>
	private static readonly CultureInfo AU = CultureInfo.GetCultureInfo("en-AU");
	public readonly TubeRulesWin Rules;
	/// <summary>
	/// The current state; every paint reads from it, and Run replaces it wholesale.
	/// </summary>
	public JsonObject V;
	public bool Light;
	public bool Popped;
	public readonly string Title;
	/// <summary>
	/// Receives the rules' change record and the selected index after any saving action.
	/// </summary>
	public Action<JsonObject, int> OnChange;
	public Action OnDone, OnPop;
	public Action<string> OnAct;
	public Action<bool> OnTheme;
	public double LastMs;

	private Tube3DWin model;
	private Bitmap pic;
	/// <summary>
	/// Cache key for pic; a new image is rendered only when this string changes.
	/// </summary>
	private string picKey = "";
	private (double yaw, double pitch, double dist) cam = (-0.6, 0.5, 0.8);
	/// <summary>
	/// Id of the part the camera was last reset for, so the camera survives repaints and only
	/// resets when the selection moves to another part.
	/// </summary>
	private string camFor = "";
	/// <summary>
	/// Set on every paint: r3 is where the 3D image was drawn (empty when none), and the two side
	/// rectangles are tested by the wheel handler.
	/// </summary>
	private RectangleF r3, leftR, rightR;
	/// <summary>
	/// leftH and rightH are the content heights from the last paint, used to bound scrollL and
	/// scrollR.
	/// </summary>
	private float scrollL, scrollR, leftH, rightH;
	private float drag0x, drag0y;
	/// <summary>
	/// Camera angles when a left press started on the model; null when no drag can be in progress.
	/// </summary>
	private (double yaw, double pitch)? drag0;
	/// <summary>
	/// Set once the pointer has moved far enough to count as a drag, so the following click is
	/// swallowed.
	/// </summary>
	private bool dragged;
	/// <summary>
	/// Keyed by part id, "|" and field key, so each part keeps its own boxes and switching parts
	/// never shows another part's text.
	/// </summary>
	private readonly Dictionary<string, TextBox> boxes = new();
	/// <summary>
	/// Keys of boxes placed in view during the current paint; all others are hidden at the end of
	/// Draw.
	/// </summary>
	private readonly HashSet<string> shown = new();

	public TubeScreenWin(TubeRulesWin rules, string title) { Rules = rules; Title = title; }
	private DTThemeSet Th => DTTheme.Cur(!Light);
	protected override Color PageBg => S("page").HasBg ? S("page").BgC : Color.FromArgb(21, 24, 28);
	private DTStyle S(string k) => Th.St("nest." + k);
	private DTStyle U(string k) => Th.St("tube." + k);
	/// <summary>
	/// Selected part index from the state; a missing state gives the value N returns for null.
	/// </summary>
	public int Sel => (int)N(V?["sel"]);
	private JsonArray Parts => A(V?["parts"]);
	private float Lh(DTStyle s) => LineH(s, Px);

	public void Run(string fn, bool save, params object[] args)
	{
		// Timed from before the rules call to after any change report, so LastMs covers the whole
		// round trip.
		var t = Stopwatch.GetTimestamp();
		var txt = Rules.Text(fn, args);
		// Text that does not parse, or is not an object, leaves the previous state in place
		// without an error.
		try { if (JsonNode.Parse(txt) is JsonObject o) Take(o); } catch { }
		// Changes may be null, in which case nothing is reported even for a saving call.
		if (save) { var c = Rules.Changes(); if (c != null) OnChange?.Invoke(c, Sel); }
		LastMs = DTJs.Ms(t);
		Invalidate();
	}

	/// <summary>
	/// Installs a new state and keeps the 3D model and camera consistent with it.
	/// </summary>
	public void Take(JsonObject v)
	{
		V = v;
		var c = v["centre"] as JsonObject;
		// The mesh can also come down on its own while the 3D is showing.
		if (v["mesh"] is JsonObject m)
		{
			// The model is rebuilt only when the mesh key differs, so a state that resends the
			// same mesh keeps the existing model.
			if (model == null || model.Key != Tube3DWin.KeyOf(m)) model = new Tube3DWin(m);
		}
		else if (NK.S(c?["view"]) == "3d") model = null;
		// An out-of-range selection counts as no part, so the camera resets when the selection
		// empties.
		var id = Sel >= 0 && Sel < Parts.Count ? NK.S(Parts[Sel]?["id"]) : "";
		// Example: selecting a different part makes id differ from camFor, so the camera jumps to
		// the new model's Home, or to the default angles when there is no model yet.
		if (id != camFor) { camFor = id; cam = model?.Home ?? (-0.6, 0.5, 0.8); }
	}

	/// <summary>Open on a state, maybe with a part selected.</summary>
	public void Open(string state, string flags, int sel)
	{
		Run("open", false, state, flags);
		// A selection of zero or below is not picked, leaving whatever the open call selected.
		if (sel > 0) Pick(sel);
	}

	/// <summary>
	/// Sends the selected index with the field key and text; this is a saving call, so OnChange
	/// fires.
	/// </summary>
	private void Edit(string k, string v) => Run("edit", true, Sel, k, v);
	/// <summary>
	/// Scrolls the editor back to the top because its content belongs to the new part.
	/// </summary>
	public void Pick(int i) { scrollR = 0; Run("pick", false, i); }
	public void Tab(string k) => Run("tab", false, k);

	/// <summary>The toolbar item. select and measure are handled by the rules;
	/// the rest belong to the market window, hence the event.</summary>
	public void Tool(string t)
	{
		if (t is "select" or "measure") { Run("tool", false, t); return; }
		OnAct?.Invoke("tool:" + t);
	}
	private void Act(string a) => OnAct?.Invoke(a);

	private float Tw(Graphics g, string t, DTStyle s) => W(g, t, s, Px);

	/// <summary>
	/// Draws a text button vertically centred in a band of height h and returns its width so
	/// callers can advance x. A disabled button draws faded text and registers no hit area.
	/// Example: text 60 wide with PadX 12 at scale 1 gives a 84-wide button, at least 30 high.
	/// </summary>
	private float Btn(Graphics g, string t, DTStyle s, float x, float y, float h, Action go, bool on = true, string tip = null)
	{
		var wd = Tw(g, t, s) + s.PadX * 2 * Px;
		var bh = Math.Max(s.H, 30) * Px;
		var r = new RectangleF(x, y + (h - bh) / 2, wd, bh);
		Box(g, r, s, Px);
		T(g, t, s, Px, r.X + s.PadX * Px, r.Y + (r.Height - Lh(s)) / 2, 1e6f, on ? null : Color.FromArgb(115, s.FgC));
		if (on && go != null) Hit(r, go, tip);
		return wd;
	}

	/// <summary>
	/// Same centring as Btn, but the width is the button height plus 6, and the icon gets a fixed
	/// 15-unit size and a faded colour when disabled.
	/// </summary>
	private float IconBtn(Graphics g, Action<Graphics, float, float, float, Color> icon, DTStyle s, float x, float y, float h, Action go, bool on, string tip)
	{
		var bh = Math.Max(s.H, 30) * Px;
		var wd = bh + 6 * Px;
		var r = new RectangleF(x, y + (h - bh) / 2, wd, bh);
		Box(g, r, s, Px);
		icon(g, r.X + wd / 2, r.Y + bh / 2, 15 * Px, on ? s.FgC : Color.FromArgb(90, s.FgC));
		if (on && go != null) Hit(r, go, tip);
		return wd;
	}

	private void Fill(Graphics g, RectangleF r, Color c) { using var b = new SolidBrush(c); g.FillRectangle(b, r); }

	/// <summary>
	/// Paint order matters: the centre and side panes go first, then the top and bottom bars over
	/// them, and the hidden-box sweep must come last, after every Field call has filled shown.
	/// </summary>
	protected override void Draw(Graphics g)
	{
		// Cleared first so only boxes placed by this paint survive the sweep at the end.
		shown.Clear();
		Dark = !Light;
		var top = S("top");
		var topH = Math.Max(top.H, 56) * Px;
		var botH = Math.Max(S("bot").H, 150) * Px;
		var leftW = 330 * Px;
		var rightW = 380 * Px;
		var yTop = topH;
		var yBot = Height - botH;
		leftR = new RectangleF(0, yTop, leftW, yBot - yTop);
		rightR = new RectangleF(Width - rightW, yTop, rightW, yBot - yTop);
		// Example at scale 1 with a 1400-wide window: the centre starts at 331 and is 1400 - 330 -
		// 380 - 2 = 688 wide, leaving a pixel each side for the borders.
		Centre(g, new RectangleF(leftW + 1, yTop, Width - leftW - rightW - 2, yBot - yTop));
		PartsList(g, leftR);
		Editor(g, rightR);
		// The borders between the panes.
		var bc = top.HasBorder ? top.BorderC : Color.FromArgb(40, 255, 255, 255);
		Fill(g, new RectangleF(leftW, yTop, 1, yBot - yTop), bc);
		Fill(g, new RectangleF(Width - rightW - 1, yTop, 1, yBot - yTop), bc);
		TopBar(g, new RectangleF(0, 0, Width, topH));
		Bars(g, new RectangleF(0, yBot, Width, botH));
		// Any box not placed this paint, such as one for a part no longer selected or scrolled out
		// of view, is hidden rather than removed, so its text and value survive.
		foreach (var (k, t) in boxes) if (!shown.Contains(k)) t.Visible = false;
	}

	// --- top bar -----------------------------------------------------------------
	private void TopBar(Graphics g, RectangleF r)
	{
		var top = S("top");
		Fill(g, r, top.HasBg ? top.BgC : PageBg);
		if (top.HasBorder)
			using (var pen = new Pen(top.BorderC, Math.Max(1, top.Bw * Px)))
				g.DrawLine(pen, 0, r.Bottom - 0.5f, r.Right, r.Bottom - 0.5f);
		var x = top.PadX * Px;
		// The logo: a T in its box, then the app's name.
		var ls = S("logo");
		var lr = new RectangleF(x, r.Y + (r.Height - 28 * Px) / 2, 28 * Px, 28 * Px);
		Box(g, lr, ls, Px);
		T(g, "T", ls, Px, lr.X + (28 * Px - Tw(g, "T", ls)) / 2, lr.Y + (28 * Px - Lh(ls)) / 2);
		x = lr.Right + 10 * Px;
		x += T(g, "DrivenTube", S("app"), Px, x, r.Y + (r.Height - Lh(S("app"))) / 2) + 14 * Px;
		// The name the tubes get named after.
		var ns = S("name");
		var val = NK.S(V?["name"]);
		if (val.Length == 0) val = Title;
		// The name box is sized to its text but kept between 90 and the larger of the style width
		// and 160. Example: text 300 wide with style width 0 gives 160; text 40 wide gives 90.
		var nw = Math.Max(90 * Px, Math.Min(Math.Max(ns.W, 160) * Px, Tw(g, val, ns) + ns.PadX * 2 * Px));
		var nr = new RectangleF(x, r.Y + (r.Height - Math.Max(ns.H, 30) * Px) / 2, nw, Math.Max(ns.H, 30) * Px);
		Box(g, nr, ns, Px);
		T(g, val, ns, Px, nr.X + ns.PadX * Px, nr.Y + (nr.Height - Lh(ns)) / 2, nw - ns.PadX * 2 * Px);
		x = nr.Right + 10 * Px;

		var at = S("btn");
		var undo = (int)N(V?["undo"]);
		var redo = (int)N(V?["redo"]);
		// Undo and redo are enabled only while the state reports a positive count for each.
		x += IconBtn(g, (gg, cx, cy, sz, c) => NK.Undo(gg, cx, cy, sz, c), at, x, r.Y, r.Height, () => Run("undo", true), undo > 0, "Undo") + 6 * Px;
		x += IconBtn(g, (gg, cx, cy, sz, c) => NK.Undo(gg, cx, cy, sz, c, true), at, x, r.Y, r.Height, () => Run("redo", true), redo > 0, "Redo") + 10 * Px;
		x += Btn(g, "Import STEP / CSV", at, x, r.Y, r.Height, () => Act("import")) + 6 * Px;
		Btn(g, "Settings", at, x, r.Y, r.Height, () => Act("settings"));

		// The right cluster, laid out from the right edge.
		float rx = r.Right - top.PadX * Px;
		DTStyle done = S("done");
		float Rbtn(string t, DTStyle s, Action go, string tip = null)
		{
			var wd = Tw(g, t, s) + s.PadX * 2 * Px;
			rx -= wd; Btn(g, t, s, rx, r.Y, r.Height, go, true, tip); rx -= 8 * Px; return wd;
		}
		Rbtn("Done", done, () => OnDone?.Invoke());
		if (OnPop != null) Rbtn(Popped ? "Put back" : "Pop out", at, () => OnPop?.Invoke(), Popped ? "Back into the main window" : "Its own window (a second screen)");
		Rbtn("–", done, () => Act("min"), "Tuck DrivenTube away to a tab");
		// The theme flips locally and repaints at once; OnTheme lets the host keep the choice.
		Rbtn(Light ? "☾" : "☀", at, () => { Light = !Light; Dark = !Light; OnTheme?.Invoke(Light); Invalidate(); }, Light ? "Dark mode" : "Light mode");
		Rbtn("Convert to quote", at, () => Act("quote"));
		Rbtn("Download ▾", at, () => Act("download"));
		// A bubble to the far right turns the chat on.
		rx -= System.Math.Max(at.H, 30) * Px + 6 * Px;
		IconBtn(g, NK.Bubble, at, rx, r.Y, r.Height, () => Act("chat"), true, "Chat");
	}

	// --- the list of parts --------------------------------------------------------
	private void PartsList(Graphics g, RectangleF r)
	{
		Fill(g, r, S("left").HasBg ? S("left").BgC : PageBg);
		var save = g.Save();
		// Clipped so scrolled rows do not paint over the top or bottom bars.
		g.SetClip(r);
		var pad = Math.Max(S("left").PadX, 14) * Px;
		var x0 = r.X + pad;
		var cw = r.Width - pad * 2;
		// Content is shifted up by the scroll offset; rows above the pane are still laid out but
		// clipped.
		var y = r.Y + pad - scrollL;
		var parts = Parts;
		var head = S("leftHead");
		T(g, $"Parts · {parts.Count}".ToUpper(AU), head, Px, x0, y);
		T(g, $"{(int)N(V?["pieces"])} pieces".ToUpper(AU), head, Px, x0 + cw, y, 1e6f, null, true);
		y += Lh(head) + 12 * Px;
		foreach (var o in parts)
		{
			if (o is not JsonObject p) continue;
			// The row's index comes from the part's own "i", not its position in the array, so
			// picking and highlighting follow that value.
			var i = (int)N(p["i"]);
			var on = i == Sel;
			var ps = S(on ? "partOn" : "part");
			var hasStatus = NK.S(p["status"]?["c"]).Length > 0;
			// The picture is 62 wide and the status tick 22.
			var tx = x0 + ps.PadX * Px + 62 * Px + 12 * Px;
			// Text width leaves room for the 22-wide tick plus a 12 gap on the right.
			var tw = cw - (tx - x0) - 34 * Px - ps.PadX * Px;
			var sub = Wrap(g, NK.S(p["sub"]), S("partSub"), Px, tw, 2);
			var bodyH = Lh(S("partMark")) + 3 * Px + sub.Count * Lh(S("partSub"));
			// A row is at least 70 high and grows with its text. Example: two sub lines make the
			// body taller, so the row becomes body plus top and bottom padding if that exceeds 70.
			var h = Math.Max(Math.Max(ps.H, 70) * Px, bodyH + ps.PadY * 2 * Px);
			var fr = new RectangleF(x0, y, cw, h);
			Box(g, fr, ps, Px);
			var pic = S("partPic");
			var pr = new RectangleF(fr.X + ps.PadX * Px, fr.Y + (h - 44 * Px) / 2f, 62 * Px, 44 * Px);
			Box(g, pr, pic, Px);
			if (p["pic"] is JsonObject sv)
			{
				float w = (float)N(sv["w"]) * Px, ph = (float)N(sv["h"]) * Px;
				HLSvgWin.Draw(g, sv, new RectangleF(pr.X + (pr.Width - w) / 2, pr.Y + (pr.Height - ph) / 2, w, ph), 0);
			}
			float ty = fr.Y + (h - bodyH) / 2;
			T(g, NK.S(p["mark"]), S("partMark"), Px, tx, ty, tw);
			ty += Lh(S("partMark")) + 3 * Px;
			foreach (var ln in sub) { T(g, ln, S("partSub"), Px, tx, ty, tw); ty += Lh(S("partSub")); }
			// The tick or the warn badge at the right, 22 square.
			var at = S("tick");
			var tr = new RectangleF(fr.Right - ps.PadX * Px - 22 * Px, fr.Y + (h - 22 * Px) / 2f, 22 * Px, 22 * Px);
			// A status code turns the tick into a warning badge, with its "t" text as the row's
			// tooltip.
			using (var b = new SolidBrush(hasStatus ? Th.Color("--warn-soft") : at.HasBg ? at.BgC : Color.FromArgb(40, 0x39, 0xB5, 0x4A))) g.FillEllipse(b, tr);
			T(g, hasStatus ? "!" : "✓", at, Px, tr.X + (tr.Width - Tw(g, hasStatus ? "!" : "✓", at)) / 2, tr.Y + (tr.Height - Lh(at)) / 2,
				1e6f, hasStatus ? Th.Color("--warn") : null);
			// Only the visible part of a row is clickable, so a half-scrolled row cannot be
			// clicked through the bars.
			if (fr.IntersectsWith(r)) { var idx = i; Hit(RectangleF.Intersect(fr, r), () => Pick(idx), NK.S(p["status"]?["t"])); }
			y += h + 10 * Px;
		}
		// The dashed add box.
		var add = S("add");
		var ar = new RectangleF(x0, y, cw, Math.Max(add.H, 40) * Px);
		using (var pth = Round(ar, add.Radius * Px))
		{
			if (add.HasBg) using (var b = new SolidBrush(add.BgC)) g.FillPath(b, pth);
			using var pen = new Pen(add.HasBorder ? add.BorderC : Color.Gray, Math.Max(1, add.Bw * Px)) { DashPattern = [4f, 3f] };
			g.DrawPath(pen, pth);
		}
		T(g, "+ Add a part", add, Px, ar.X + (ar.Width - Tw(g, "+ Add a part", add)) / 2, ar.Y + (ar.Height - Lh(add)) / 2);
		if (ar.IntersectsWith(r)) Hit(RectangleF.Intersect(ar, r), () => Run("add", true));
		// Total content height, independent of scroll, from the top of the pane to below the add
		// box plus padding.
		leftH = y + ar.Height + pad + scrollL - r.Y;
		g.Restore(save);
	}

	// --- the middle ----------------------------------------------------------------
	private void Centre(Graphics g, RectangleF r)
	{
		var c = V?["centre"] as JsonObject;
		var x = r.X + 18 * Px;
		var y = r.Y + 16 * Px;
		var th = Math.Max(S("tab").H, 32) * Px;
		foreach (var o in A(c?["tabs"]))
		{
			var la = A(o);
			// Each tab is an array of key, label and an optional on flag; entries with fewer than
			// two items are skipped.
			if (la.Count < 2) continue;
			var k = NK.S(la[0]);
			var on = la.Count > 2 && NK.B(la[2]);
			x += Btn(g, NK.S(la[1]), S(on ? "tabOn" : "tab"), x, y, th, () => Tab(k)) + 8 * Px;
		}
		// The tools bar sits at the bottom, under the pane.
		var ts = S("tools");
		var th2 = Math.Max(ts.H, 44) * Px;
		// The view area runs from under the tabs to 24 units above the tool bar.
		var v = new RectangleF(r.X, y + th + 8 * Px, r.Width, r.Bottom - (y + th + 8 * Px) - th2 - 24 * Px);
		// Reset every paint so the wheel, drag and double-click only act on the model when Pane3D
		// actually ran.
		r3 = RectangleF.Empty;
		if (c != null)
		{
			var save = g.Save();
			// Intersected with the existing clip, so the view never paints outside the centre
			// pane.
			g.SetClip(v, CombineMode.Intersect);
			if (NK.S(c["view"]) == "3d")
			{
				if (model != null) Pane3D(g, v); else Empty(g, v, Parts.Count > 0 ? "Pick a section on the right to see the part." : "Add a part to start.");
			}
			else if (c["svg"] is JsonObject svg)
			{
				// The drawing sits on a white sheet when asked for.
				var sh = new RectangleF(v.X + 12 * Px, v.Y + 12 * Px, v.Width - 24 * Px, v.Height - 24 * Px);
				// The white sheet is only filled when the state asks for it; otherwise the drawing
				// sits on the page background.
				if (NK.S(c["bg"]) == "white")
					using (var p = NK.Round(sh, 10 * Px)) { using var b = new SolidBrush(Color.White); g.FillPath(b, p); }
				HLSvgWin.Draw(g, svg, sh, 0);
			}
			else Empty(g, v, NK.S(c["empty"]));
			// The measure labels sit over the model while the measure tool is up.
			if (NK.S(V?["tool"]) == "measure" && A(c["measure"]) is { Count: > 0 } ml) Measure(g, ml, v.X + 18 * Px, v.Y + 14 * Px);
			g.Restore(save);
		}
		var items = A(c?["tools"]).Select(A).Where(t => t.Count > 1).ToList();
		if (items.Count > 0)
		{
			// Measured with the style each item is actually drawn in, so the active ones do not overflow the bar.
			var widths = items.Select(t => Tw(g, NK.S(t[1]), S(t.Count > 2 && NK.B(t[2]) ? "toolOn" : "tool")) + S("tool").PadX * 2 * Px).ToArray();
			var tot = widths.Sum() + 4 * Px * (items.Count - 1) + ts.PadX * 2 * Px;
			// Centred horizontally in the pane and placed 18 units above its bottom.
			var bar = new RectangleF(r.X + (r.Width - tot) / 2, r.Bottom - th2 - 18 * Px, tot, th2);
			Box(g, bar, ts, Px);
			float tx = bar.X + ts.PadX * Px;
			for (var k = 0; k < items.Count; k++)
			{
				var t = items[k];
				var id = NK.S(t[0]);
				Btn(g, NK.S(t[1]), S(t.Count > 2 && NK.B(t[2]) ? "toolOn" : "tool"), tx, bar.Y, bar.Height, () => Tool(id));
				tx += widths[k] + 4 * Px;
			}
		}
	}

	/// <summary>
	/// Centres up to four wrapped lines of a message in the area; an empty message draws nothing.
	/// </summary>
	private void Empty(Graphics g, RectangleF v, string t)
	{
		if (t.Length == 0) return;
		var sty = U("empty");
		var ln = Wrap(g, t, sty, Px, v.Width - 40 * Px, 4);
		float y = v.Y + (v.Height - ln.Count * Lh(sty)) / 2;
		foreach (var l in ln) { T(g, l, sty, Px, v.X + (v.Width - Tw(g, l, sty)) / 2, y); y += Lh(sty); }
	}

	/// <summary>
	/// Draws a rounded panel of measurement lines at the given corner, the first line bold.
	/// </summary>
	private void Measure(Graphics g, JsonArray ls, float x, float y)
	{
		var box = S("tools");
		// The lines are plain text in the page colour, the first one bold.
		var page = S("page");
		var styles = ls.Select((l, i) => new DTStyle(13.5f, i == 0 ? 700 : 400, 0, false, page.Fg)).ToList();
		// Panel width is the widest line plus 12 padding each side; an empty list would give 24.
		float w = ls.Select((l, i) => Tw(g, NK.S(l), styles[i])).DefaultIfEmpty(0).Max() + 24 * Px;
		// Height sums the line heights, 3 between lines and 10 padding top and bottom.
		float h = styles.Sum(s => Lh(s)) + 3 * Px * (ls.Count - 1) + 20 * Px;
		using (var p = Round(new RectangleF(x, y, w, h), 10 * Px))
		{
			using (var b = new SolidBrush(box.HasBg ? box.BgC : PageBg)) g.FillPath(b, p);
			using var pen = new Pen(box.HasBorder ? box.BorderC : Color.Gray, 1);
			g.DrawPath(pen, p);
		}
		float yy = y + 10 * Px;
		for (var i = 0; i < ls.Count; i++) { T(g, NK.S(ls[i]), styles[i], Px, x + 12 * Px, yy); yy += Lh(styles[i]) + 3 * Px; }
	}

	/// <summary>
	/// Draws the model as a cached bitmap sized to the view and records the view as the model's hit
	/// area.
	/// </summary>
	private void Pane3D(Graphics g, RectangleF v)
	{
		r3 = v;
		var w = Math.Max(1, (int)Math.Round(v.Width));
		var h = Math.Max(1, (int)Math.Round(v.Height));
		// The "R" format keeps every digit of the angles and distance, so any camera change,
		// however small, produces a new key and a new image.
		var key = $"{model.Key}|{cam.yaw:R}|{cam.pitch:R}|{cam.dist:R}|{w}|{h}|{Px}";
		// The old bitmap is disposed before it is replaced, so only one image is held at a time.
		if (pic == null || key != picKey) { pic?.Dispose(); pic = model.Image(cam.yaw, cam.pitch, cam.dist, w, h, Px); picKey = key; }
		var save = g.InterpolationMode;
		// Drawn at its own pixel size with nearest-neighbour so the rendered image is not
		// resampled; the previous mode is restored afterwards.
		g.InterpolationMode = InterpolationMode.NearestNeighbor;
		g.DrawImage(pic, (int)Math.Round(v.X), (int)Math.Round(v.Y), pic.Width, pic.Height);
		g.InterpolationMode = save;
	}

	// --- the bottom bars ------------------------------------------------------------
	private void Bars(Graphics g, RectangleF r)
	{
		var bot = S("bot");
		Fill(g, r, bot.HasBg ? bot.BgC : PageBg);
		if (bot.HasBorder)
			using (var pen = new Pen(bot.BorderC, Math.Max(1, bot.Bw * Px))) g.DrawLine(pen, 0, r.Y + 0.5f, r.Right, r.Y + 0.5f);
		var b = V?["bottom"] as JsonObject;
		var padX = Math.Max(bot.PadX, 18) * Px;
		var padY = Math.Max(bot.PadY, 14) * Px;
		// The totals at the right: four of them, two across and two down.
		var tot = A(b?["tot"]);
		var totS = S("tot");
		var totW = Math.Max(totS.W, 170) * Px;
		var totH = Math.Max(totS.H, 56) * Px;
		// The width the totals take, with the gaps beside them.
		var totWid = tot.Count == 4 ? totW * 2 + 10 * Px + 16 * Px : 0;
		float x0 = r.X + padX, w0 = r.Width - padX * 2 - totWid;
		// All the bars in the one column, clipped to the space left of the totals.
		var bars = A(b?["bars"]);
		var rowH = Math.Max(U("trk").H, 22) * Px;
		var gap = 8 * Px;
		// The bars are vertically centred as a block; with no bars the height of one text line is
		// used for the empty message.
		float bitsH = bars.Count == 0 ? Lh(U("barPct")) : bars.Count * rowH + (bars.Count - 1) * gap;
		float yy = r.Y + Math.Max(padY, (r.Height - bitsH) / 2);
		if (bars.Count == 0 && NK.S(b?["empty"]).Length > 0) T(g, NK.S(b["empty"]), U("barPct"), Px, x0, yy, w0);
		var save = g.Save();
		// Clipped to the bar column so long labels or bars cannot run under the totals.
		g.SetClip(new RectangleF(x0, r.Y + 1, w0, r.Height - 2), CombineMode.Intersect);
		foreach (var o in bars)
		{
			if (o is not JsonObject j) continue;
			T(g, NK.S(j["label"]), S("barLabel"), Px, x0, yy + (rowH - Lh(S("barLabel"))) / 2, 170 * Px);
			var tx = x0 + 180 * Px;
			// The filled track is 180 for the label plus 62 for the percent narrower than the
			// column, scaled by "w" as a percentage. Example: w0 1000 and w 50 give (1000 - 242) *
			// 0.5 = 379.
			var fw = (w0 - 180 * Px - 62 * Px) * (float)N(j["w"]) / 100f;
			// step converts the length units of "W" to screen units; "W" is floored at 1 to avoid
			// dividing by zero. Example: fw 379 and W 6000 make a rect at x 1500 wide 3000 start
			// 94.75 in and span 189.5.
			var step = fw / (float)Math.Max(N(j["W"]), 1);
			foreach (var rr in A(j["rects"]))
			{
				if (rr is not JsonObject q) continue;
				var ck = NK.S(q["c"]);
				// The rect's "c" chooses its colour: "oc" and "me" have their own styles, and
				// anything else uses the part colour.
				var pc = U(ck == "oc" ? "barOc" : ck == "me" ? "barMe" : "barPart");
				Fill(g, new RectangleF(tx + (float)N(q["x"]) * step, yy, (float)N(q["w"]) * step, rowH), pc.FgC);
			}
			// No action, only a tooltip and the default cursor over the bar.
			Hit(new RectangleF(tx, yy, fw, rowH), null, NK.S(j["aria"]), Cursors.Default);
			T(g, NK.S(j["pct"]), U("barPct"), Px, x0 + w0, yy + (rowH - Lh(U("barPct"))) / 2, 52 * Px, null, true);
			yy += rowH + gap;
		}
		g.Restore(save);
		if (tot.Count == 4)
		{
			float tx2 = r.Right - padX - totW * 2 - 10 * Px, ty = r.Y + (r.Height - totH * 2 - 10 * Px) / 2;
			for (var k = 0; k < 4; k++)
			{
				var tk = A(tot[k]);
				// k % 2 picks the column and k / 2 the row, so boxes fill left to right, then top
				// to bottom.
				var box = new RectangleF(tx2 + (k % 2) * (totW + 10 * Px), ty + (k / 2) * (totH + 10 * Px), totW, totH);
				Box(g, box, totS, Px);
				var t1 = S("totB");
				var t2 = S("totS");
				// The big and small lines are centred together in the box with 4 between them.
				float tyy = box.Y + (totH - Lh(t1) - 4 * Px - Lh(t2)) / 2;
				T(g, NK.S(tk.Count > 0 ? tk[0] : null), t1, Px, box.X + totS.PadX * Px, tyy, totW - totS.PadX * 2 * Px);
				T(g, NK.S(tk.Count > 1 ? tk[1] : null), t2, Px, box.X + totS.PadX * Px, tyy + Lh(t1) + 4 * Px, totW - totS.PadX * 2 * Px);
			}
		}
	}

	// --- the editor at the right ----------------------------------------------------
	private void Editor(Graphics g, RectangleF r)
	{
		Fill(g, r, S("right").HasBg ? S("right").BgC : PageBg);
		var save = g.Save();
		g.SetClip(r);
		var pad = Math.Max(S("right").PadX, 16) * Px;
		float x = r.X + pad, cw = r.Width - pad * 2;
		float y = r.Y + pad - scrollR;
		var p = V?["panel"] as JsonObject;
		if (p == null)
		{
			T(g, Parts.Count == 0 ? "No parts yet." : "", S("label"), Px, x, y);
			g.Restore(save);
			// With no panel the content height is zero, so the wheel cannot scroll this pane.
			rightH = 0;
			return;
		}
		var h3 = S("h3");
		foreach (var l in Wrap(g, NK.S(p["title"]), h3, Px, cw, 3)) { T(g, l, h3, Px, x, y, cw); y += Lh(h3); }
		y += 4 * Px + 12 * Px;
		var opts = A(p["opts"]).Select(NK.S).ToList();
		// Prefix for every field box key on this part, matching the keys used in boxes.
		var key = (Sel >= 0 && Sel < Parts.Count ? NK.S(Parts[Sel]?["id"]) : "") + "|";
		var card = S("card");
		var ck = S("cardK");
		foreach (var o in A(p["cards"]))
		{
			if (o is not JsonObject c) continue;
			float x0 = x + card.PadX * Px;
			float w0 = cw - card.PadX * 2 * Px;
			// Walked once to find the height, so the card can be drawn behind,
			// then again to draw what is on it.
			float y0 = y;
			var items = A(c["items"]).OfType<JsonObject>().ToList();
			float Body(bool draw)
			{
				float yy = y0 + card.PadY * Px;
				if (draw) T(g, NK.S(c["k"]).ToUpper(AU), ck, Px, x0, yy);
				yy += Lh(ck) + 10 * Px;
				for (var k = 0; k < items.Count; k++)
				{
					var t = items[k];
					// No hairline under the last row of a card.
					bool last = !items.Skip(k + 1).Any(z => NK.S(z["t"]) == "row");
					// Items are 10 apart, with no gap after the last.
					yy = Item(g, t, x0, yy, w0, last, opts, key, r, draw) + (k < items.Count - 1 ? 10 * Px : 0);
				}
				return yy + card.PadY * Px;
			}
			// The measuring pass draws nothing and registers no boxes or hits; only the drawing
			// pass does.
			float y1 = Body(false);
			Box(g, new RectangleF(x, y0, cw, y1 - y0), card, Px);
			Body(true);
			y = y1 + 12 * Px;
		}
		// Measured from the unscrolled top, plus bottom padding, to bound scrollR.
		rightH = y + scrollR - r.Y + pad;
		g.Restore(save);
	}

	/// <summary>
	/// Lays out one card item at y and returns the y below it; with draw false it only measures,
	/// and both passes must give the same height.
	/// </summary>
	private float Item(Graphics g, JsonObject it, float x, float y, float w, bool last, List<string> opts, string key, RectangleF clip, bool draw)
	{
		var t = NK.S(it["t"]);
		switch (t)
		{
			case "grid":
			{
				var fs = A(it["fields"]).OfType<JsonObject>().ToList();
				// Fields go two per row in halves of the width with a 10 gap; an odd last field
				// takes the left half alone.
				var fw = (w - 10 * Px) / 2;
				for (var i = 0; i < fs.Count; i += 2)
				{
					var a = Field(g, fs[i], x, y, fw, key, opts, clip, draw);
					var b = i + 1 < fs.Count ? Field(g, fs[i + 1], x + fw + 10 * Px, y, fw, key, opts, clip, draw) : 0;
					// Each row is as tall as its taller field, with 10 between rows and none after
					// the last.
					y += Math.Max(a, b) + (i + 2 < fs.Count ? 10 * Px : 0);
				}
				return y;
			}
			case "row":
			{
				var lab = S("row");
				var val = S("rowV");
				var k = NK.S(it["a"]);
				var v = NK.S(it["b"]);
				// The value is measured first and capped at 60% of the width, and the label wraps
				// to at most two lines in the rest. Example: width 300 and a value 90 wide leave
				// 198 for the label.
				var vw = Math.Min(Tw(g, v, val), w * 0.6f);
				var kl = Wrap(g, k, lab, Px, w - vw - 12 * Px, 2);
				var rh = Math.Max(kl.Count * Lh(lab), Lh(val)) + 2 * (lab.PadY + 3) * Px;
				if (draw)
				{
					float py = y + (rh - kl.Count * Lh(lab)) / 2;
					foreach (var l in kl) { T(g, l, lab, Px, x, py, w - vw - 12 * Px); py += Lh(lab); }
					T(g, v, val, Px, x + w, y + (rh - Lh(val)) / 2, vw, null, true);
					if (!last && lab.HasBorder)
						using (var pen = new Pen(lab.BorderC, Math.Max(1, lab.Bw * Px))) g.DrawLine(pen, x, y + rh - 0.5f, x + w, y + rh - 0.5f);
				}
				return y + rh;
			}
			case "btn":
			{
				var s = U("cardBtn");
				var txt = NK.S(it["text"]);
				var bh = Math.Max(s.H, 30) * Px;
				if (draw)
				{
					var as_ = NK.S(it["as"]);
					Btn(g, txt, s, x, y, bh, () =>
					{
						// An action starting with "t:" is a tool, passed to Tool without the
						// prefix; any other action goes out as "as:" plus the text.
						if (as_.StartsWith("t:")) { Tool(as_[2..]); return; }
						Act("as:" + as_);
					});
				}
				return y + bh;
			}
			default:
			{
				var sty = U("note");
				var ln = Wrap(g, NK.S(it["text"]), sty, Px, w, 8);
				// Both passes add one line height per wrapped line, up to eight lines, so the card
				// heights agree.
				if (draw) foreach (var l in ln) { T(g, l, sty, Px, x, y, w); y += Lh(sty); }
				else y += ln.Count * Lh(sty);
				return y;
			}
		}
	}

	// Fields: the box itself is a live TextBox that writes back on leaving it or on Enter,
	// and a select opens the menu. The value is only written into the box when the box
	// isn't the thing focused.
	private float Field(Graphics g, JsonObject f, float x, float y, float w, string key, List<string> opts, RectangleF clip, bool draw)
	{
		var lab = S("label");
		var k = NK.S(f["k"]);
		var val = NK.S(f["value"]);
		var kind = NK.S(f["kind"]);
		// A field is a dropdown only when its kind is "select" and it carries an options array;
		// anything else gets a text box.
		var sel = f["options"] is JsonArray && kind == "select";
		var ins = sel ? U("select") : S("input");
		var bh = Math.Max(ins.H, 34) * Px;
		var h = Lh(lab) + 6 * Px + bh;
		// The measuring pass returns the label, a 6 gap and the box height without touching any
		// control.
		if (!draw) return h;
		T(g, NK.S(f["label"]), lab, Px, x, y, w);
		var br = new RectangleF(x, y + Lh(lab) + 6 * Px, w, bh);
		if (sel)
		{
			Box(g, br, ins, Px);
			var cur = val;
			foreach (var o in A(f["options"]))
			{
				var la = A(o);
				// Shows the label of the option whose value matches, or the raw value when none
				// does.
				if (la.Count > 0 && NK.S(la[0]) == val) { cur = NK.S(la.Count > 1 ? la[1] : la[0]); break; }
			}
			T(g, cur, ins, Px, br.X + ins.PadX * Px, br.Y + (bh - Lh(ins)) / 2, w - ins.PadX * 2 * Px - 16 * Px);
			Chevron(g, br.Right - ins.PadX * Px - 4 * Px, br.Y + bh / 2, 7 * Px, ins.FgC);
			var items = A(f["options"]).Select(A).Where(a => a.Count > 0)
				.Select(a => (NK.S(a.Count > 1 ? a[1] : a[0]), NK.S(a[0]) == val, new Action(() => { var v0 = NK.S(a[0]); if (v0 != val) Edit(k, v0); }))).ToList();
			// The menu opens only when the whole box is inside the pane, not when it is partly
			// scrolled away.
			if (clip.Contains(br)) Hit(br, () => Pop(this, items, new Point((int)br.X, (int)br.Bottom)));
			return h;
		}
		Box(g, br, ins, Px);
		var bkey = key + k;
		// The list of suggestions, and its arrow.
		var dl = NK.B(f["list"]) ? opts : null;
		var dlW = dl != null ? 18 * Px : 0;
		// Created once per key and reused on later paints, so typing and focus survive repaints;
		// Tag holds the last value written or received.
		if (!boxes.TryGetValue(bkey, out var tb))
		{
			tb = new TextBox { BorderStyle = BorderStyle.None, Tag = val };
			Controls.Add(tb);
			boxes[bkey] = tb;
			tb.Text = val;
			tb.Leave += (_, _) => Write();
			tb.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Write(); } };
		}
		// Writes the box back when it changed since the last write.
		void Write()
		{
			// Comparing with Tag means leaving the box, or pressing Enter, without changing the
			// text sends nothing.
			var o = tb.Tag as string ?? "";
			if (tb.Text != o) { tb.Tag = tb.Text; JobBoxExt.Commit(tb)?.Invoke(tb.Text); }
		}
		// Set on every paint, so a commit sends the part this box was last drawn for.
		var part = Sel;
		JobBoxExt.SetCommit(tb, v => Run("edit", true, part, k, v));
		// Syncs when it isn't the box being typed in.
		if (!tb.Focused && (string)tb.Tag != val) { tb.Tag = val; tb.Text = val; }
		tb.Font = ins.Font(Px);
		tb.BackColor = ins.HasBg ? ins.BgC : PageBg;
		tb.ForeColor = ins.FgC;
		tb.PlaceholderText = NK.S(f["ph"]);
		// The box sits inside the drawn frame, vertically centred, and is narrowed to leave room
		// for the suggestion arrow.
		var want = Rectangle.Round(new RectangleF(br.X + ins.PadX * Px, br.Y + (bh - tb.Font.GetHeight()) / 2,
			w - ins.PadX * 2 * Px - dlW, tb.Font.GetHeight() + 2));
		// Bounds are assigned only when they differ, so a paint that changes nothing does not move
		// the control.
		if (tb.Bounds != want) tb.Bounds = want;
		// Only a box fully inside the pane is shown and marked, so partly scrolled boxes are
		// hidden by the sweep in Draw.
		var show = clip.Contains(br);
		tb.Visible = show;
		if (show) shown.Add(bkey);
		if (dl != null && show)
		{
			Chevron(g, br.Right - ins.PadX * Px - 4 * Px, br.Y + bh / 2, 6 * Px, ins.FgC);
			Hit(new RectangleF(br.Right - dlW - ins.PadX * Px, br.Y, dlW + ins.PadX * Px, bh), () =>
			{
				// Filtered by what is typed, unless it is still the saved value.
				var q = tb.Text;
				var cur = tb.Tag as string ?? "";
				// The list is filtered by the typed text unless the box is empty or still holds
				// the saved value, in which case all entries show; at most 80 are offered.
				var items = dl.Where(s => q.Length == 0 || q == cur || s.Contains(q, StringComparison.OrdinalIgnoreCase))
					.Take(80).Select(s => (s, s == cur, new Action(() => { tb.Text = s; tb.Tag = s; if (s != val) Edit(k, s); }))).ToList();
				Pop(this, items, new Point((int)br.X, (int)br.Bottom));
			});
		}
		return h;
	}

	// --- the model and its buttons --------------------------------------------------
	/// <summary>Zoom the model with the wheel, over it only; the wheel over a pane still scrolls the pane.</summary>
	protected override void OnMouseWheel(MouseEventArgs e)
	{
		if (r3.Contains(e.Location) && model != null)
		{
			// Each notch scales the distance by 1.1 one way or the other, kept between 0.2 and 20.
			cam.dist = System.Math.Clamp(cam.dist * (e.Delta > 0 ? 1.1 : 1 / 1.1), 0.2, 20);
			Invalidate();
			return;
		}
		// Scrolls 0.6 units per wheel unit, so a 120 notch moves 72, kept between 0 and content
		// height minus pane height. Changes under 0.1, as at either end, skip the repaint.
		if (leftR.Contains(e.Location)) { var nv = System.Math.Clamp(scrollL - e.Delta * 0.6f, 0f, System.Math.Max(0, leftH - leftR.Height)); if (System.Math.Abs(nv - scrollL) > 0.1f) { scrollL = nv; Invalidate(); } return; }
		if (rightR.Contains(e.Location)) { var nv = System.Math.Clamp(scrollR - e.Delta * 0.6f, 0f, System.Math.Max(0, rightH - rightR.Height)); if (System.Math.Abs(nv - scrollR) > 0.1f) { scrollR = nv; Invalidate(); } return; }
	}

	/// <summary>Drag the model round; a click still reaches the buttons.</summary>
	protected override void OnMouseDown(MouseEventArgs e)
	{
		// The base call runs first, so presses still reach the hit areas.
		base.OnMouseDown(e);
		dragged = false;
		// A drag can only start with the left button on the drawn model.
		if (e.Button == MouseButtons.Left && r3.Contains(e.Location) && model != null)
		{
			drag0 = (cam.yaw, cam.pitch);
			drag0x = e.X;
			drag0y = e.Y;
		}
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		// The drag start is cleared on mouse up, so moves without a press on the model fall
		// through to the base handler.
		if (drag0 is (double y0, double p0) && e.Button == MouseButtons.Left)
		{
			var dx = (e.X - drag0x) / Px;
			var dy = (e.Y - drag0y) / Px;
			// Movement under 2 units in total is ignored until a drag starts, so a small wobble
			// still counts as a click.
			if (!dragged && System.Math.Abs(dx) + System.Math.Abs(dy) < 2) return;
			dragged = true;
			cam.yaw = y0 - dx * 0.01;
			// Yaw follows horizontal movement freely, while pitch is kept within ±1.55.
			cam.pitch = System.Math.Clamp(p0 + dy * 0.01, -1.55, 1.55);
			Invalidate();
			return;
		}
		base.OnMouseMove(e);
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		base.OnMouseUp(e);
		drag0 = null;
	}

	protected override void OnMouseClick(MouseEventArgs e)
	{
		// A click that ends a drag is swallowed so it does not trigger the button under the
		// pointer.
		if (dragged) { dragged = false; return; }
		base.OnMouseClick(e);
	}

	protected override void OnMouseDoubleClick(MouseEventArgs e)
	{
		base.OnMouseDoubleClick(e);
		// Double-clicking the model returns the camera to the model's home angles.
		if (r3.Contains(e.Location) && model != null) { cam = model.Home; Invalidate(); }
	}

	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		// Ctrl+Enter finishes from anywhere, even while typing in a field.
		if (keyData == (Keys.Control | Keys.Enter)) { OnDone?.Invoke(); return true; }
		// Undo and redo keys go to the rules only while no field box has focus, leaving those keys
		// to the box itself.
		var typing = boxes.Values.Any(t => t.Focused);
		if (!typing && keyData == (Keys.Control | Keys.Z)) { Run("undo", true); return true; }
		if (!typing && keyData == (Keys.Control | Keys.Shift | Keys.Z)) { Run("redo", true); return true; }
		return base.ProcessCmdKey(ref msg, keyData);
	}

	protected override void Dispose(bool disposing)
	{
		// The cached model image is released with the screen; the field boxes are child controls
		// and go with the base dispose.
		if (disposing) { pic?.Dispose(); pic = null; }
		base.Dispose(disposing);
	}
}
