/*
 * Routes the page's WebView2 web messages to two native hosts and answers each one by posting back
 * an object that carries the request's rq id under the request key plus "Back", with either a
 * result or an error. NativeEmbedHost keeps one Entry per module: the page declares wanted
 * modules, then places each module's box from viewport rectangles, pops it out into its own window
 * or puts it back, and is told of changes through script calls to DT_NATEMBED.fromNative.
 * NativeListHost assembles a list in steps: "list" starts a pending list, "rows" adds chunks that
 * must carry the same seq, and "commit" hands it to a view created on first use. Later "place",
 * "menu" and "hide" messages position that view, open its menu or dispose it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace DesktopWin;

public sealed partial class MainForm : Form
{
    /// <summary>The window-in-window machinery: native modules shown in the
    /// page's slots, or popped out into their own windows and put back.</summary>
    internal sealed partial class NativeEmbedHost : IMessageFilter
    {
        /// <summary>
        /// One module's wishes from the page's "want" step; a field that is missing or not a
        /// boolean is stored as false.
        /// </summary>
        private sealed class Want { public bool Embed, Pop; }
        /// <summary>
        /// Per-module state: Win is the module's form and Box the in-page holder. Pop is set only
        /// while the module is popped out. On and At keep the last placement, so a put-back can
        /// restore it. Size0 sizes a new pop window.
        /// </summary>
        private sealed class Entry {
            public string Mod; public Form Win; public NativeEmbedBox Box;
            public NativeEmbedPopWindow Pop; public bool On; public Rectangle At;
            public JsonArray Tools; public Size Size0;
        }
        /// <summary>
        /// Per-module callbacks; the "view" step calls Follow with the view object the page
        /// reports, and any exception it throws is swallowed.
        /// </summary>
        private sealed class Hooks {
            public Action<bool> Bare;
            public Action<JsonObject> Follow;
            public Func<Color> Under;
            public int PopRight = 10;
        }

        // The page's bridge traffic. The gate is this site (or a page we
        // serve), and only at the main window.
        internal void Handle(CoreWebView2 from, CoreWebView2WebMessageReceivedEventArgs ev)
        {
            string s;
            try { s = ev.TryGetWebMessageAsString(); } catch { return; }
            // A cheap text check before parsing: messages that don't name the dtNativeEmbed key
            // get no reply here at all, and neither does text that fails to parse.
            if (s == null || !s.Contains("\"dtNativeEmbed\"", StringComparison.Ordinal)) return;
            JsonNode root; try { root = JsonNode.Parse(s); } catch { return; }
            var req = root?["dtNativeEmbed"];
            if (req == null) return;
            // A missing rq is echoed back as an empty string, so the reply still goes out but
            // can't be matched to a request.
            string rq = root?["rq"]?.ToString() ?? ""; // the request's id, walked back
            void Back(JsonNode result, string error)
            {
                var m = new JsonObject { ["dtNativeEmbedBack"] = rq };
                if (error != null) m["error"] = error; else m["result"] = result;
                try { from.PostWebMessageAsJson(m.ToJsonString()); } catch { }
            }
            try
            {
                // The source must be an absolute URI whose host equals f.ed.Host, ignoring case,
                // or that f.IsSite accepts. Unlike a malformed message, a rejected request still
                // gets an error reply.
                if (!Uri.TryCreate(ev.Source, UriKind.Absolute, out var src)
                    || (!string.Equals(src.Host, f.ed.Host, StringComparison.OrdinalIgnoreCase) && !f.IsSite(src)))
                { Back(null, "not this page"); return; }
                // The message must also come from the same CoreWebView2 as f.web, not from any
                // other web view that shares this handler.
                if (from != f.web.CoreWebView2) { Back(null, "not the main window"); return; }
                string op = req?["op"]?.ToString() ?? "";
                string mod = req?["mod"]?.ToString() ?? "";
                // An unknown or empty mod leaves e null. "place" then answers with an error, while
                // close, pop, back, tools and view answer ok false.
                entries.TryGetValue(mod, out var e);
                switch (op)
                {
                    case "want":
                    {
                        static bool B(JsonNode n, string k)
                        {
                            try { return n?[k]?.GetValue<bool>() ?? false; } catch { return false; }
                        }
                        // Only an object under "mods" is read. Each listed key replaces its
                        // earlier wish, and modules it doesn't mention keep theirs.
                        if (req?["mods"] is JsonObject arr)
                            foreach (var kv in arr)
                                wants[kv.Key] = new Want {
                                    Embed = B(kv.Value, "embed"),
                                    Pop = B(kv.Value, "pop")
                                };
                        Back(new JsonObject { ["ok"] = true }, null);
                        break;
                    }
                    case "place":
                    {
                        if (e == null) { Back(null, "not open here"); return; }
                        bool on = false;
                        // A missing or non-boolean "on" counts as false, so the module is hidden.
                        try { on = req?["on"]?.GetValue<bool>() ?? false; } catch { }
                        Place(e, on, req?["rect"] as JsonObject, req?["holes"] as JsonArray);
                        // For a popped module the box stays hidden, so shown is false while popped
                        // is true.
                        Back(new JsonObject { ["ok"] = true, ["shown"] = e.Box.Visible,
                                              ["popped"] = e.Pop != null }, null);
                        break;
                    }
                    case "reset":
                    {
                        // Release removes entries from the dictionary, so the loop runs over a
                        // copy. "closed" counts the close attempts made, including any that threw.
                        var all = new List<Entry>(entries.Values);
                        foreach (var x in all) { try { x.Win.Close(); } catch { } }
                        Back(new JsonObject { ["ok"] = true, ["closed"] = all.Count }, null);
                        break;
                    }
                    case "close":
                        if (e != null) { try { e.Win.Close(); } catch { } }
                        Back(new JsonObject { ["ok"] = e != null }, null);
                        break;
                    case "pop":
                        if (e != null) PopOut(e, true);
                        Back(new JsonObject { ["ok"] = e != null,
                                              ["popped"] = (e?.Pop) != null }, null);
                        break;
                    case "back":
                        if (e != null) PutBack(e, true);
                        Back(new JsonObject { ["ok"] = e != null,
                                              ["popped"] = (e?.Pop) != null }, null);
                        break;
                    case "tools":
                        if (e != null)
                        {
                            // A module's taken tools (null when none are sent).
                            e.Tools = req?["tools"] as JsonArray is JsonArray ta
                                ? (JsonArray)ta.DeepClone() : null;
                            e.Pop?.SetTools(e.Tools);
                        }
                        Back(new JsonObject { ["ok"] = e != null }, null);
                        break;
                    case "view":
                    {
                        // A module reports its view — handed to its hooks.
                        if (e != null && req?["v"] is JsonObject v
                            && hooks.TryGetValue(e.Mod, out var vh))
                            try { vh.Follow?.Invoke(v); } catch { }
                        Back(new JsonObject { ["ok"] = e != null }, null);
                        break;
                    }
                    case "front":
                    {
                        // The main window comes to the front (restored if minimized).
                        try
                        {
                            if (f.WindowState == FormWindowState.Minimized)
                                f.WindowState = FormWindowState.Normal;
                            f.Activate();
                            f.BringToFront();
                        }
                        catch { }
                        Back(new JsonObject { ["ok"] = true }, null);
                        break;
                    }
                    case "state":
                    {
                        var st = new JsonObject();
                        // The coordinates are the box's own bounds. For a popped module they are
                        // its last in-page place, not the pop window's.
                        foreach (var en in entries.Values)
                            st[en.Mod] = new JsonObject {
                                ["shown"] = en.Box.Visible, ["popped"] = en.Pop != null,
                                ["x"] = en.Box.Left, ["y"] = en.Box.Top,
                                ["w"] = en.Box.Width, ["h"] = en.Box.Height
                            };
                        Back(st, null);
                        break;
                    }
                    default: Back(null, "unknown step"); break;
                }
            }
            catch (Exception ex) { Back(null, ex.Message); }
        }

        /// <summary>
        /// A missing key, null, or a value that isn't a number all read as 0.
        /// </summary>
        private static double Num(JsonObject o, string k)
        {
            try { return o?[k]?.GetValue<double>() ?? 0; } catch { return 0; }
        }

        private void Place(Entry e, bool on, JsonObject r, JsonArray holes = null)
        {
            // Placement needs both on and a rectangle; "on" with no rect hides the module the same
            // as "off".
            e.On = on && r != null;
            if (e.On)
            {
                // Rectangle numbers are in the page's viewport of vw by vh and are mapped against
                // f.web.Bounds. At is saved even if it is then judged too small.
                var at = NativeEmbedMath.Place(f.web.Bounds, Num(r, "x"), Num(r, "y"),
                                               Num(r, "w"), Num(r, "h"),
                                               Num(r, "vw"), Num(r, "vh"));
                e.At = at;
                // Too small -> nothing this round.
                if (NativeEmbedMath.TooSmall(at, f.ScreenDpi() / 96f)) e.On = false;
                if (e.Box.Bare)
                {
                    // The cut-out windows under this one: their holes,
                    // viewport pixels -> the box's window.
                    var hs = new List<Rectangle>();
                    if (holes != null)
                        foreach (var n in holes)
                            if (n is JsonObject o)
                            {
                                // Holes are mapped with the same vw and vh as the slot, relative
                                // to its new place at. Empty results are dropped.
                                var h = NativeEmbedMath.Hole(f.web.Bounds, at,
                                            Num(o, "x"), Num(o, "y"), Num(o, "w"), Num(o, "h"),
                                            Num(r, "vw"), Num(r, "vh"));
                                if (!h.IsEmpty) hs.Add(h);
                            }
                    // This runs even with no holes sent, so an empty list replaces any earlier
                    // holes.
                    e.Box.SetHoles(hs);
                }
            }
            // While popped, On and At are still updated above, so a later put-back lands at the
            // page's latest slot.
            if (e.Pop != null) return; // popped: its own window, left alone
            // Bounds are written only when they change, so repeated place messages with the same
            // rectangle cause no relayout.
            if (e.On && e.Box.Bounds != e.At) e.Box.Bounds = e.At;
            // Visibility changes only on a real flip, and the box is raised only as it becomes
            // visible.
            if (e.Box.Visible != e.On)
            {
                e.Box.Visible = e.On;
                if (e.On) e.Box.BringToFront();
            }
        }

        /// <summary>slot -> WINDOW: step out of the hole into its own window.
        /// (tell = let the page know.)</summary>
        private void PopOut(Entry e, bool tell)
        {
            // A second pop just activates the existing window instead of building another.
            if (e.Pop != null) { try { e.Pop.Activate(); } catch { } return; }
            var pw = new NativeEmbedPopWindow(e.Win.Text, e.Size0);
            // The window's own put-back path goes through PutBack with tell set, so the page hears
            // of it.
            pw.PutBack = () => PutBack(e, true);
            pw.Tool = (k) => Tell(new JsonObject { ["op"] = "tool", ["mod"] = e.Mod, ["k"] = k });
            pw.SetTools(e.Tools);
            // Pop is set before the box is hidden and the form moved, because the "place" step
            // checks it to leave the box alone.
            e.Pop = pw;
            e.Box.Visible = false;
            Bare(e, false);
            // Adding Win to the pop window's body moves it out of the box, since a control has
            // only one parent.
            pw.Body.Controls.Add(e.Win);
            pw.Show();
            pw.Activate();
            if (tell) Tell(new JsonObject { ["op"] = "popped", ["mod"] = e.Mod });
        }

        /// <summary>window -> SLOT: back into the page's hole at its last place.</summary>
        private void PutBack(Entry e, bool tell)
        {
            // Pop is cleared first, so a second call, such as one made while the pop window
            // closes, returns at the null check.
            var pop = e.Pop;
            if (pop == null) return;
            e.Pop = null;
            // Win goes back into the box before the pop window is closed and disposed; otherwise
            // it would be disposed with the window's child controls.
            e.Box.Body.Controls.Add(e.Win);
            Bare(e, true);
            // Going is set before Close.
            pop.Going = true;
            try { pop.Close(); pop.Dispose(); } catch { }
            // When the page last hid the slot, the module is put back hidden and shows again at
            // the next "place" with on true.
            if (e.On) { e.Box.Bounds = e.At; e.Box.Visible = true; e.Box.BringToFront(); }
            else e.Box.Visible = false;
            try { f.Activate(); } catch { }
            if (e.Box.Bare) { WatchClicks(); KeysToWeb(); }
            if (tell) Tell(new JsonObject { ["op"] = "back", ["mod"] = e.Mod });
        }

        private void Release(Entry e)
        {
            // Only the entry currently held for this module is released. A stale entry or a second
            // call does nothing, so "closed" is told at most once per entry.
            if (!entries.TryGetValue(e.Mod, out var cur) || cur != e) return;
            entries.Remove(e.Mod);
            viewOut.Remove(e.Mod);
            var pw = e.Pop;
            e.Pop = null;
            // Win is detached before the pop window closes, so it isn't disposed as one of that
            // window's children.
            try { e.Win.Parent?.Controls.Remove(e.Win); } catch { }
            if (pw != null) { pw.Going = true; try { pw.Close(); } catch { } }
            var box = e.Box;
            box.Visible = false;
            try
            {
                // Removing and disposing the box is queued to run after the current message rather
                // than done in the middle of it.
                f.BeginInvoke(() =>
                {
                    try { f.Controls.Remove(box); box.Dispose(); pw?.Dispose(); } catch { }
                });
            }
            catch { }
            Tell(new JsonObject { ["op"] = "closed", ["mod"] = e.Mod });
        }

        private void Tell(JsonObject o)
        {
            // The script checks that window.DT_NATEMBED exists, so a page without that bridge just
            // evaluates to false. The call is fire-and-forget and its result is discarded.
            var js = "window.DT_NATEMBED&&window.DT_NATEMBED.fromNative("
                     + o.ToJsonString() + ")";
            try { _ = f.web.CoreWebView2?.ExecuteScriptAsync(js); } catch { }
        }
    }

    /// <summary>A native list for one of the page's sides: the page ships its
    /// rows in chunks (list, rows, commit), and the native view shows them at
    /// the place the page gives.</summary>
    internal sealed class NativeListHost
    {
        private readonly MainForm f;
        /// <summary>
        /// key names the message property and, with "Back" appended, the reply; bridge names the
        /// page object whose fromNative receives Send calls; noun is passed to the view.
        /// </summary>
        private readonly string key, bridge, noun;
        internal NativeJobsView View => view;
        private NativeJobsView view;
        /// <summary>
        /// The list being assembled between "list" and "commit"; only one exists at a time.
        /// </summary>
        private NativeJobsList pending;

        internal NativeListHost(MainForm form, string key, string bridge, string noun)
        {
            f = form; this.key = key; this.bridge = bridge; this.noun = noun;
        }

        internal void Handle(CoreWebView2 from, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string s;
            try { s = e.TryGetWebMessageAsString(); } catch { return; }
            // Only messages naming this host's key are parsed; others get no reply here.
            if (s == null || !s.Contains("\"" + key + "\"", StringComparison.Ordinal)) return;
            JsonNode root;
            try { root = JsonNode.Parse(s); } catch { return; }
            var req = root?[key];
            if (req == null) return;
            string rq = root?["rq"]?.ToString() ?? "";
            void Back(JsonNode result, string error)
            {
                var m = new JsonObject { [key + "Back"] = rq };
                if (error != null) m["error"] = error; else m["result"] = result;
                try { from.PostWebMessageAsJson(m.ToJsonString()); } catch { }
            }
            try
            {
                if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var src)
                    || (!string.Equals(src.Host, f.ed.Host, StringComparison.OrdinalIgnoreCase) && !f.IsSite(src)))
                { Back(null, "not this page"); return; }
                if (from != f.web.CoreWebView2) { Back(null, "not the main window"); return; }
                string op = req?["op"]?.ToString() ?? "";
                switch (op)
                {
                    case "list":
                        // A new "list" replaces any unfinished one, whose rows are lost.
                        pending = new NativeJobsList(req);
                        Back(new JsonObject { ["ok"] = true }, null);
                        break;
                    case "rows":
                        // seq is read as a number; when it is missing it becomes -1. A chunk is
                        // taken only if it matches the pending list, so a late chunk from a list
                        // that has been replaced is refused with an error.
                        if (pending == null || (int)((double?)req?["seq"] ?? -1) != pending.Seq)
                        { Back(null, "no list begun"); break; }
                        pending.AddChunk(req);
                        Back(new JsonObject { ["ok"] = true, ["rows"] = pending.Rows.Count }, null);
                        break;
                    case "commit":
                    {
                        var done = pending;
                        if (done == null || (int)((double?)req?["seq"] ?? -1) != done.Seq)
                        { Back(null, "no list begun"); break; }
                        // pending is cleared before the view takes the list, so the same seq
                        // cannot be committed twice.
                        pending = null;
                        // The view is created on the first commit and bound to this message's web
                        // view for its Send calls.
                        var v = Ensure(from);
                        v.Take(done);
                        Back(new JsonObject { ["ok"] = true, ["rows"] = done.Rows.Count }, null);
                        break;
                    }
                    case "place":
                    {
                        var v = view;
                        if (v == null) { Back(null, "no list"); break; }
                        bool on = req?["on"]?.GetValue<bool>() ?? false;
                        var r = req?["rect"] as JsonObject;
                        if (on && r != null)
                        {
                            Place(v, r);
                            // Raising the view and calling Stats happen only when it goes from
                            // hidden to shown, not on each move.
                            if (!v.Visible) { v.Visible = true; v.BringToFront(); v.Stats(); }
                        }
                        else v.Visible = false;
                        Back(new JsonObject { ["ok"] = true, ["shown"] = v.Visible }, null);
                        break;
                    }
                    case "hide":
                        // "hide" disposes the view rather than just hiding it, so the next commit
                        // builds a fresh one and sends "hello" again.
                        if (view != null) { view.Visible = false; var x = view; view = null; f.Controls.Remove(x); x.Dispose(); }
                        Back(new JsonObject { ["ok"] = true }, null);
                        break;
                    case "menu":
                        // With no view, the menu request is ignored and the reply says ok false.
                        view?.ShowMenu(req);
                        Back(new JsonObject { ["ok"] = view != null }, null);
                        break;
                    default: Back(null, "unknown step"); break;
                }
            }
            catch (Exception x) { Back(null, x.Message); }
        }

        private NativeJobsView Ensure(CoreWebView2 page)
        {
            if (view != null) return view;
            // MemMB gets the method itself to call later, while Mem0 records its value at
            // creation.
            var v = new NativeJobsView { Visible = false,
                                         MemMB = f.NativeMemMB, Noun = noun };
            v.Mem0 = f.NativeMemMB();
            v.Send = o =>
            {
                var js = "window." + bridge + "&&window." + bridge + ".fromNative("
                         + o.ToJsonString() + ")";
                try { _ = page?.ExecuteScriptAsync(js); } catch { }
            };
            f.Controls.Add(v);
            v.BringToFront();
            view = v;
            // The view's first message tells the page which features it handles.
            v.Send(new JsonObject { ["op"] = "hello",
                                    ["can"] = new JsonArray("sort", "filter", "menu") });
            return v;
        }

        /// <summary>The side's place right now, physical px, measured from the
        /// web viewport.</summary>
        private void Place(NativeJobsView v, JsonObject r)
        {
            // A missing, null or non-numeric key reads as 0.
            double D(string k) { try { return r[k]?.GetValue<double>() ?? 0; } catch { return 0; } }
            var web = f.web;
            // vw and vh are floored at 1, so a missing viewport size cannot divide by zero.
            double vw = Math.Max(1, D("vw")), vh = Math.Max(1, D("vh"));
            // The horizontal scale k serves x and w, and sy serves y and h. With web 1500 px wide
            // and vw 1000, k is 1.5, so x 200 and w 400 become web.Left+300 and 600 px.
            double k = web.Width / vw, sy = web.Height / vh;
            var want = new Rectangle(
                web.Left + (int)Math.Round(D("x") * k),
                web.Top + (int)Math.Round(D("y") * sy),
                (int)Math.Round(D("w") * k),
                (int)Math.Round(D("h") * sy));
            if (v.Bounds != want) v.Bounds = want;
            // Px is set, and SetRows called with the table's own Ix, only when the horizontal
            // scale moved by more than 0.001, so a steady size skips that call.
            if (Math.Abs(v.Table.Px - (float)k) > 0.001f)
            { v.Table.Px = (float)k; v.Table.SetRows(v.Table.Ix, true); }
        }

    }

    /// <summary>The page's online state.</summary>
    private sealed class OnlineState
    {
        public bool Offline { get; set; }
        public string SiteUrl { get; set; } = "";
    }
}
