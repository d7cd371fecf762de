/*
 * Acts as the drawing view's model on top of a rules engine. Open settles a drawing, then reads
 * the tool catalogue, the app palette, the toolbar layout and the first state snapshot, and builds
 * the native canvas. Every input (pointer, wheel, keys, tools, sheet and pick answers) goes
 * through Rules.Do, then Settle, then Refresh. Refresh reloads St, regenerates the scene only when
 * its key changed, and syncs the canvas view. It also fires OnSave or OnClose when the saved
 * counter or the aside list moves, then raises Changed. Overlay reads the same St to paint
 * selection and input feedback, then lets DrawOverView register ViewHits, which the next pointer
 * press checks first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace DesktopWin;

// The CAD view's model, natively: the engine's rules drive it, the native
// canvas draws what they settle.
internal sealed class Cad1745Model : INCRules1745
{
    /// <summary>
    /// Every command and query goes through this engine; Settle must follow Do before state is read
    /// again.
    /// </summary>
    public readonly CadRulesWin Rules;
    public bool Popped;
    /// <summary>
    /// The drawing the current Canvas was built from; Rebuild republishes new scenes into it with
    /// TakeFrom while the dark setting is unchanged.
    /// </summary>
    private NativeCadDrawing drawing;
    /// <summary>
    /// Count of aside entries already handled; Refresh acts only on entries past it, and Open sets
    /// it to the count present at open.
    /// </summary>
    private int asideSeen;
    /// <summary>
    /// Receives the file JSON, the view JSON and the prefs JSON.
    /// </summary>
    public Action<string, string, string> OnSave;
    /// <summary>
    /// Receives the file JSON, the view JSON, the action text (or null) and the prefs JSON.
    /// </summary>
    public Action<string, string, string, string> OnClose;
    public Action OnPop;

    /// <summary>
    /// Built from a null object until Open replaces it with the engine's first state.
    /// </summary>
    public Cad1745State St = new(null);
    /// <summary>
    /// The command-line text being typed; TypedChanged mirrors it to the engine as "typed".
    /// </summary>
    public string Typed = "";
    /// <summary>
    /// Each group's name G with its tools as key K, label L and icon I, from the catalogue or the
    /// palette.
    /// </summary>
    public List<(string G, List<(string K, string L, string I)> T)> Tools = [];
    public Dictionary<string, string> Icons = [];
    public List<CadToolGroup> Layout = [];
    public List<(string K, string L, string I)> TopBar = [];
    /// <summary>
    /// The saved top-bar order; keys not listed here fall back to encounter order in HeadOrder.
    /// </summary>
    public List<string> Head = [];

    public Action Changed;                     // chrome or toolbar state moved
    public bool Customising;                   // edit mode shows the bucket outlines

    public NativeCadCanvas Canvas { get; private set; }

    public Cad1745Model(CadRulesWin rules)
    {
        Rules = rules;
    }

    public void LoadLayout()
    {
        // Layout(); else the tool bar's groups with the catalogue order.
        Head = [];
        // Maps each tool key to its tuple; with a key in several groups, TryAdd keeps the first
        // one.
        Dictionary<string, (string K, string L, string I)> names = [];
        foreach (var g in Tools)
            foreach (var t in g.T)
                names.TryAdd(t.K, t);
        // Without a "groups" array, each catalogue group becomes a layout group with no position,
        // and the top bar stays empty.
        var lay = Rules.Call("layout") as JsonObject;
        var groups = lay?["groups"] as JsonArray;
        if (groups == null)
        {
            Layout = [.. Tools.Select(g => new CadToolGroup(g.G, null, null, null,
                [.. g.T]))];
            TopBar = [];
            return;
        }
        // Layout keys missing from the tool list are dropped; "at" is kept only as a string value,
        // and x and y become null unless numeric.
        Layout = [.. groups.OfType<JsonObject>().Select(g => new CadToolGroup(
            NK.S(g["g"]),
            g["at"] is JsonValue av && av.TryGetValue<string>(out var a) ? a : null,
            NumOrNull(g["x"]),
            NumOrNull(g["y"]),
            [.. NK.A(g["t"]).Select(x => NK.S(x)).Where(names.ContainsKey)
                .Select(k => names[k])]))];
        TopBar = [.. NK.A(lay["top"]).Select(x => NK.S(x)).Where(names.ContainsKey).Select(k => names[k])];
        // Keys with zero length are skipped.
        Head = [.. NK.A(lay["head"]).Select(x => NK.S(x)).Where(k => k.Length > 0)];
    }

    // The top bar's encounter order: saved order first, then encounter order.
    public List<string> HeadOrder(IList<string> home) => [.. home.OrderBy(k =>
    {
        // Example: Head ["b","a"] with home ["a","b","c"] ranks a=1, b=0, c=1000+2, giving
        // [b,a,c]; OrderBy keeps ties in home order.
        var i = Head.IndexOf(k);
        return i < 0 ? 1000 + home.IndexOf(k) : i;
    })];

    public void HeadMove(string k, string before, IList<string> home)
    {
        var ks = HeadOrder(home);
        // Moving a key onto itself, or a key not in the order, changes nothing.
        if (k == before || !ks.Remove(k)) return;
        var i = ks.IndexOf(before);
        // Without "before" in the order the key goes last. Example: [b,a,c], moving c before a
        // gives [b,a], a at 1, then [b,c,a].
        ks.Insert(i >= 0 ? i : ks.Count, k);
        // The whole order is sent as "head"; LoadLayout reads it back, so Head always mirrors the
        // engine.
        Rules.Call("layoutSet", "head",
            new JsonArray([.. ks.Select(x => (JsonNode)JsonValue.Create(x)!)]));
        LoadLayout();
        Changed?.Invoke();
    }

    public void LayoutSet(string op, string k, string group = null, string before = null)
    {
        // Only the group and before values actually given are sent with the op and key.
        var o = new JsonObject();
        if (group != null) o["g"] = group;
        if (before != null) o["before"] = before;
        Rules.Call("layoutSet", op, k, o);
        LoadLayout();
        Changed?.Invoke();
    }

    /// <summary>
    /// The last tool or typed command, as "run:..." or "cmd:..."; Close hands it on when an aside
    /// names no command.
    /// </summary>
    private string lastAct = "";
    // The sheet's working values: the engine re-presents its sheet every time
    // any key changes, so the answer is the view's own collection.
    private readonly JsonObject sheetV = [];
    // customS may have replaced the sheet's rows: new spec, overlay gone.
    public JsonObject SheetNow => St.Sheet is null ? null : With(sheetSpec ?? St.Sheet);
    private JsonObject sheetSpec;     // the spec customS gave (null = engine's)
    /// <summary>
    /// With no edits the spec itself is returned; otherwise a deep clone is returned so the
    /// engine's spec stays untouched, and each field whose "k" has an edit gets that value as "v".
    /// </summary>
    private JsonObject With(JsonObject S)
    {
        if (sheetV.Count == 0) return S;
        var o = S.DeepClone() as JsonObject;
        foreach (var g in NK.A(o["groups"]).OfType<JsonObject>())
            foreach (var f in NK.A(g["fields"]).OfType<JsonObject>())
            {
                var k = NK.S(f["k"]);
                if (sheetV.ContainsKey(k)) f["v"] = sheetV[k]?.DeepClone();
            }
        return o;
    }
    private JsonObject SheetAll(JsonObject S)
    {
        // Values read from the rendered sheet come first; working edits overwrite them key by key.
        var o = SheetValues(S);
        foreach (var kv in sheetV) o[kv.Key] = kv.Value?.DeepClone();
        return o;
    }
    public void SheetSet(string k, JsonNode v)
    {
        // Stored as a clone so later edits to the caller's node do not leak in.
        sheetV[k] = v?.DeepClone();
        // A sheet may cross-fill (draworder's order follows the palette): the
        // engine's customS redraws it, but only from the sheet we render.
        sheetSpec = Rules.Call("sheet", sheetV.DeepClone()) as JsonObject;
        Changed?.Invoke();
    }
    public static JsonObject SheetValues(JsonObject S)
    {
        // Rows laid out in groups: their checkboxes are values too.
        JsonObject o = [];
        foreach (var g in NK.A(S?["groups"]).OfType<JsonObject>())
            foreach (var f in NK.A(g["fields"]).OfType<JsonObject>())
            {
                var k = NK.S(f["k"]);
                // Fields with an empty key carry no value and are skipped.
                if (k.Length == 0) continue;
                // A flag is read back as its boolean — `f.checked` in JS is a
                // boolean, and a "true" text would choke number()'s /^-?\d/.
                o[k] = NK.S(f["t"]) == "chk"
                    ? JsonValue.Create(NK.B(f["v"]) || NK.S(f["v"]) == "true")
                    : f["v"]?.DeepClone();
            }
        return o;
    }
    // OK / an action button: values ride the answer. CANCEL is `SheetCancel`.
    public void SheetOK()
    {
        // Values are gathered before the overlay is cleared so the answer carries the edits;
        // clearing before Act stops the refresh inside it from laying stale edits over the next
        // sheet.
        var S = SheetNow; if (S == null) return;
        var o = SheetAll(S);
        sheetV.Clear(); sheetSpec = null;
        Act("sheetAns", o);
    }
    public void SheetAct(string id)
    {
        var S = SheetNow; if (S == null) return;
        var o = SheetAll(S);
        o["_act"] = id;                       // the host's own id, not a file key
        sheetV.Clear(); sheetSpec = null;
        Act("sheetAns", o);
    }

    // The file's own text when it is valid UTF-8, its Latin-1 bytes otherwise.
    public static string ReadText(byte[] b)
    {
        // The strict decoder throws on any invalid sequence and leading BOM characters are
        // stripped; Latin-1 maps every byte, so the fallback cannot fail.
        try { return new UTF8Encoding(false, true).GetString(b).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(b); }
    }

    // A pick answer: the picked name and text, or null when the pick is dropped.
    public void PickAnswer(string name, string text)
    {
        // Without a pending pick nothing is sent.
        if (St.Pick == null) return;
        // Both name and text are needed for an answer; if either is null the pick is dropped.
        if (name != null && text != null)
        {
            Act("pickAns", new JsonObject { ["name"] = name, ["text"] = text });
            return;
        }
        // The cast passes one null argument instead of a null params array.
        Act("pickAns", (object)null);
    }

    public void SheetCancel()
    {
        // Nothing is sent when no sheet is open; edits are dropped before the null answer.
        if (St.Sheet == null) return;
        sheetV.Clear(); sheetSpec = null;
        Act("sheetAns", (object)null);
    }

    private string sceneKey = "";      // regen only when the key's content changes
    /// <summary>
    /// The last Saved counter seen; -1 until Open records the drawing's own counter.
    /// </summary>
    private int savedSeen = -1;

    // Tools the app's palette adds beyond the engine's catalogue: their
    // commands do not exist engine-side.
    public HashSet<string> PageOnly = [];

    // Releases the engine's references and disposes the canvas.
    public void Release()
    {
        // The model's references are cleared first, and the canvas's link back to the model is cut
        // before it is disposed.
        var v = Canvas;
        Canvas = null; drawing = null;
        if (v != null) { v.Rules = null; v.Dispose(); }
    }

    // Runs the open sequence once on a minimal drawing (open, tool catalogue,
    // state, scene, close) and discards what it built, so the first real open
    // does not pay the one-shot JIT and first-call costs.
    public static NativeCadDrawing WarmCode(CadRulesWin r)
    {
        // Any failure during warm-up is swallowed and null is returned.
        NativeCadDrawing nd = null;
        try
        {
            r.Open(
                "{\"id\":\"warm2\",\"name\":\"warm\",\"ents\":[{\"id\":\"w1\",\"t\":\"line\",\"a\":[0,0],\"b\":[100,0],\"L\":\"0\"},{\"id\":\"w2\",\"t\":\"circle\",\"c\":[50,50],\"r\":20,\"L\":\"0\"}],\"layers\":[{\"id\":\"0\",\"n\":\"0\",\"c\":\"#2a6fdb\"}],\"cur\":\"0\"}",
                "{}", 800, 600);
            r.Settle();
            // The catalogue cached here is the one Open reuses.
            var spec = r.ToolsCache ??= r.Call("tools") as JsonObject;
            // The parse results are discarded; they only walk the same paths Open takes.
            _ = NK.A(spec?["tools"]).OfType<JsonArray>()
                .Select(g => NK.A(g.Count > 1 ? g[1] : null).OfType<JsonArray>()
                    .Select(x => NK.S(x.Count > 0 ? x[0] : null)).ToList())
                .ToList();
            _ = (spec?["icons"] as JsonObject ?? []).ToDictionary(p => p.Key, p => NK.S(p.Value));
            var st = new Cad1745State(r.Call("state") as JsonObject);
            _ = st.Name; _ = st.Hist; _ = st.Layers; _ = st.Props;
            _ = st.Kws; _ = st.View; _ = st.Aside; _ = st.Xy;
            var sc = r.Call("scene") as JsonObject;
            var m = sc?["meta"] as JsonObject ?? new JsonObject();
            var built = new NativeCadDrawing(m);
            foreach (var ch in NK.A(sc?["chunks"])) if (ch is not null) built.AddChunk(ch);
            built.Finish();
            nd = built;
            // Closing and settling leaves the engine with no drawing for the real open.
            r.Do("close");
            r.Settle();
        }
        catch (Exception) { }
        // Errors are cleared even after a failure, so warm-up errors never reach the real drawing.
        r.Errors.Clear();
        return nd;
    }

    // Builds a disposed NativeCadCanvas so the JIT also compiles the canvas
    // path, which the rules-only warm above does not touch.
    public static void WarmView(NativeCadDrawing nd)
    {
        if (nd == null) return;
        // The canvas is built with no model and disposed at once.
        try { using var v = new NativeCadCanvas(nd) { Rules = null }; }
        catch (Exception) { }
    }

    // Opens a drawing: the engine settles it, then the tool catalogue, the
    // layout and the state follow.
    public void Open(string json, string opts, double W, double H)
    {
        // t0 spans the whole open and is reported as openMs.
        var t0 = Stopwatch.GetTimestamp();
        Rules.Open(json, opts, W, H);
        Rules.Settle();   // settles the engine's open cascade synchronously
        Timing["open.rules"] = DTJs.Ms(t0);
        var t1 = Stopwatch.GetTimestamp();
        // The catalogue is fetched from the engine only once and then reused from ToolsCache.
        var spec = Rules.ToolsCache ??= Rules.Call("tools") as JsonObject;
        // Each group is [name, [[key, label, icon], ...]]; entries missing from a short array are
        // read through NK.S(null).
        Tools = [.. NK.A(spec?["tools"]).OfType<JsonArray>()
            .Select(g => (NK.S(g.Count > 0 ? g[0] : null),
                NK.A(g.Count > 1 ? g[1] : null).OfType<JsonArray>()
                    .Select(x => (NK.S(x.Count > 0 ? x[0] : null),
                        NK.S(x.Count > 1 ? x[1] : null), NK.S(x.Count > 2 ? x[2] : null)))
                    .ToList()))];
        Icons = (spec?["icons"] as JsonObject ?? [])
            .ToDictionary(p => p.Key, p => NK.S(p.Value));
        // The app's palette: its groups replace the catalogue's, its additions
        // are page-only, its icons fill the gaps.
        try
        {
            // Empty opts parse as an empty object; a parse failure is swallowed and the engine's
            // catalogue stays.
            var spo = JsonNode.Parse(string.IsNullOrEmpty(opts) ? "{}" : opts) as JsonObject;
            if (spo?["pal"] is JsonArray pg && pg.Count > 0)
            {
                // The engine's own keys, taken before the palette replaces Tools.
                var known = new HashSet<string>(Tools.SelectMany(g => g.T.Select(x => x.K)));
                Tools = [.. pg.OfType<JsonArray>().Select(g => (NK.S(g.Count > 0 ? g[0] : null),
                    NK.A(g.Count > 1 ? g[1] : null).OfType<JsonArray>()
                        .Select(x => (NK.S(x.Count > 0 ? x[0] : null),
                            NK.S(x.Count > 1 ? x[1] : null), NK.S(x.Count > 2 ? x[2] : null)))
                        .ToList()))];
                // Palette keys the engine lacks become page-only; Tool closes the view for them
                // instead of sending a command.
                PageOnly = [.. Tools.SelectMany(g => g.T.Select(x => x.K)).Where(k => !known.Contains(k))];
            }
            if (spo?["palIcons"] is JsonObject pi)
                foreach (var kv in pi) Icons.TryAdd(kv.Key, NK.S(kv.Value));
        }
        catch (Exception) { }

        // Runs after Tools is final, because the layout filters its keys against Tools.
        LoadLayout();
        // Sheet edits from a previous drawing must not overlay this one.
        sheetV.Clear(); sheetSpec = null;
        Timing["open.tools"] = DTJs.Ms(t1);

        t1 = Stopwatch.GetTimestamp();
        var st = new Cad1745State(Rules.Call("state") as JsonObject);
        // Baselines taken from the opening state, so a saved counter or asides already present
        // trigger no save or close on the first refresh.
        savedSeen = st.Saved;
        asideSeen = st.Aside.Count;
        Timing["open.state"] = DTJs.Ms(t1);
        // St is set before Rebuild because Rebuild reads its scene key from St.
        St = st;

        // Forced, so a new drawing regenerates even when its key matches the previous drawing's.
        Rebuild(true);
        t1 = Stopwatch.GetTimestamp();
        // Passes the state just read instead of querying the engine again.
        Refresh(st);
        Timing["open.refresh"] = DTJs.Ms(t1);
        Timing["openMs"] = DTJs.Ms(t0);
    }

    // Re-renders from the model. The regenerated scene is cached — every
    // command reaches here.
    public void Refresh() => Refresh(null);

    private void Refresh(Cad1745State given)
    {
        var t0 = Stopwatch.GetTimestamp();
        var st = given ?? new Cad1745State(Rules.Call("state") as JsonObject);
        St = st;
        // Once the engine drops the sheet, custom specs and edits are cleared so they cannot
        // overlay a later sheet.
        if (St.Sheet is null && (sheetSpec is not null || sheetV.Count > 0))
        { sheetSpec = null; sheetV.Clear(); }
        Rebuild(false);
        if (Canvas != null)
        {
            var v = st.View;
            // A changed view is copied to the canvas and redrawn; otherwise a plain repaint shows
            // the new overlay state.
            if (Canvas.Vx != v.X || Canvas.Vy != v.Y || Canvas.S != v.S)
            { Canvas.Vx = v.X; Canvas.Vy = v.Y; Canvas.S = v.S; Canvas.RulesRedraw(); }
            else Canvas.Invalidate();
        }

        // A changed saved counter hands the current file to OnSave once.
        if (st.Saved != savedSeen) { savedSeen = st.Saved; Save(); }
        var aside = st.Aside;
        if (aside.Count > asideSeen)
        {
            // An aside closes the view: its command, else the last action, goes
            // with it; the engine gets an Esc first.
            var s = aside[asideSeen];
            asideSeen = aside.Count;
            // A "cmd" aside closes with "run:" plus its name; otherwise the last action goes, and
            // an empty one becomes null.
            var act = NK.S(s?["f"]) == "cmd" ? "run:" + NK.S(s?["n"]) : lastAct;
            Rules.Do("esc");    // never left behind: the page closes right here
            Close(act.Length == 0 ? null : act);
        }
        Timing["stateMs"] = DTJs.Ms(t0);
        Changed?.Invoke();       // chrome reflects state each settle
    }

    // Keyed on the scene's inputs: a regen only when one of them changed.
    private void Rebuild(bool force)
    {
        var st = St;
        var layers = string.Concat(st.Layers.Select(l =>
            $"{NK.S(l?["id"])}{NK.B(l?["on"])}{NK.S(l?["c"])}"));     // menu edits follow
        // Undo and redo depth, entity count, saved counter, dark mode, lineweight toggle (true
        // when absent), grid toggle and each layer's id, on flag and colour; any change here
        // forces a regen.
        var key = $"{st.Undo}|{st.Redo}|{st.Count}|{st.Saved}|{st.Dark}|{st.O["tg"]?["lwt"] == null || st.Tg("lwt")}|{st.Tg("grid")}|{layers}";
        // An unchanged key skips the engine's scene call unless forced or no canvas exists yet.
        if (!force && key == sceneKey && Canvas != null) return;

        var t0 = Stopwatch.GetTimestamp();
        sceneKey = key;
        var sj = Rules.Call("scene") as JsonObject;
        var m = sj?["meta"] as JsonObject ?? new JsonObject();
        Timing["regen.rules"] = DTJs.Ms(t0);

        var t1 = Stopwatch.GetTimestamp();
        var nd = new NativeCadDrawing(m);
        // Scene IDs belong to the native drawing; tools and catalogues stay in Rules.
        foreach (var ch in NK.A(sj?["chunks"])) if (ch is not null) nd.AddChunk(ch);
        nd.Finish();
        Timing["regen.parse"] = DTJs.Ms(t1);

        t1 = Stopwatch.GetTimestamp();
        // A change of dark mode cannot be republished and builds a new canvas instead.
        if (Canvas != null && drawing != null && drawing.Dark == nd.Dark)
        {
            // The same engine object, republished: no control and no canvas is
            // recreated for a regeneration.
            drawing.TakeFrom(nd);
            Canvas.RulesRedraw();
        }
        else
        {
            var old = Canvas;
            var v = st.View;
            // The new canvas starts at the state's view; CanvasSwapped gives the host the old and
            // new canvas so it can swap controls.
            Canvas = new NativeCadCanvas(nd) { Rules = this, Vx = v.X, Vy = v.Y, S = v.S };
            drawing = nd;
            CanvasSwapped?.Invoke(old, Canvas);
        }
        Timing["regen.view"] = DTJs.Ms(t1);
        Timing["regenMs"] = DTJs.Ms(t0);
    }

    // One settle, then one refresh for the whole pass.
    public void Act(string m, params object[] a)
    {
        // Every Act settles before refreshing, so Refresh always reads settled state.
        Rules.Do(m, a);
        Rules.Settle();
        Refresh();
    }

    public void Submit()
    {
        // The text is taken and cleared, and the engine's typed echo reset, before the command
        // runs; blank text still sends "cmd", but only non-blank text is remembered in lastAct.
        var t = Typed; Typed = "";
        Rules.Do("typed", "");
        if (t.Trim().Length > 0) lastAct = "cmd:" + t;
        Act("cmd", t);
    }

    public void TypedChanged()
    {
        Rules.Do("typed", Typed);
        Rules.Settle();
        Refresh();
    }

    // A page-only tool has no command engine-side: its button closes the view,
    // handing the run command on.
    public void Tool(string k)
    {
        // Recorded for every tool, so a later aside without a command closes with this tool.
        lastAct = "run:" + k;
        if (PageOnly.Contains(k)) { Close("run:" + k); return; }
        Act("tool", k);
    }

    public void Keyword(string k) => Act("cmd", k);
    public void Toggle(string k) => Act("tg", k);
    public void Layer(string op, string id, object v = null) => Act("lay", op, id, v);
    public void Prop(string id, object v) => Act("prop", id, v);
    public void Undo() => Act("undo");
    public void Redo() => Act("redo");
    public void ZoomExt() => Act("zoomExt");

    public void Zoom(double f)
    {
        var v = St.View;
        // Only the scale changes; x=10, y=5, s=0.5 with f=2 sends s=1 at the same x and y.
        Act("view", new JsonObject { ["x"] = v.X, ["y"] = v.Y, ["s"] = v.S * f });
    }

    private double lastW, lastH;

    public void Size(double w, double h)
    {
        // Changes of half a unit or less are ignored, so 800 to 800.4 sends nothing, but 800 to
        // 801 sends a resize.
        if (Math.Abs(w - lastW) > 0.5 || Math.Abs(h - lastH) > 0.5)
        {
            lastW = w; lastH = h;
            Rules.Do("size", w, h);
            Canvas?.RulesRedraw();    // the inks follow the viewport now
        }
    }

    public Action<NativeCadCanvas, NativeCadCanvas> CanvasSwapped;

    private string ViewJson()
    {
        // The view is taken from the last state snapshot, not from the canvas.
        var v = St.View;
        return new JsonObject { ["x"] = v.X, ["y"] = v.Y, ["s"] = v.S }.ToJsonString();
    }

    private void Save()
    {
        // Without a file from the engine nothing is saved.
        var file = Rules.Json("d");
        if (file == null) return;
        OnSave?.Invoke(file, ViewJson(), Rules.Json("prefs") ?? "{}");
    }

    public void Close(string act)
    {
        // Without a file from the engine the close callback is not fired.
        var file = Rules.Json("d");
        if (file == null) return;
        OnClose?.Invoke(file, ViewJson(), act, Rules.Json("prefs") ?? "{}");
    }

    // ---- pointer ----------------------------------------------------

    private static JsonObject Mods(int button, int buttons, int detail = 1)
    {
        // Builds a pointer-event-like object: button is the changed button (0 left, 1 middle, 2
        // right), buttons the held mask (1 left, 2 right, 4 middle), detail the click count.
        var k = Control.ModifierKeys;
        return new JsonObject
        {
            ["shift"] = (k & Keys.Shift) != 0,
            ["ctrl"] = (k & Keys.Control) != 0,
            ["meta"] = false,
            ["alt"] = (k & Keys.Alt) != 0,
            ["button"] = button,
            ["buttons"] = buttons,
            ["detail"] = detail,
        };
    }

    private void Fit()
    {
        if (Canvas == null) return;
        // Client pixels divided by Kpx give the size in document pixels that Size compares and
        // sends.
        var k = Canvas.Kpx;
        Size(Canvas.ClientSize.Width / k, Canvas.ClientSize.Height / k);
    }

    // Native pointer input: a press on a view hit runs that hit alone, not a
    // drawing command behind it.
    public void Pointer(string op, double x, double y)
    {
        // Runs before every pointer event, so a resize reaches the engine before the event that
        // follows it.
        Fit();
        // On a press, the first ViewHits rectangle containing the point runs its action; the
        // engine sees nothing and no settle or refresh follows.
        if (op == "down")
            foreach (var z in ViewHits)
                if (z.R.Contains((float)x, (float)y)) { z.A(); return; }
        switch (op)
        {
            case "down":  Rules.Do("down", x, y, Mods(0, 1)); break;
            // A double click sends a second press with detail 2 followed by "dbl", with no
            // release.
            case "dbl":   Rules.Do("down", x, y, Mods(0, 1, 2)); Rules.Do("dbl", x, y, Mods(0, 1, 2)); break;
            case "drag":  Rules.Do("move", x, y, Mods(0, 1)); break;
            case "move":  Rules.Do("move", x, y, Mods(0, 0)); break;
            case "up":    Rules.Do("up", x, y, Mods(0, 0)); break;
            // A right click is sent as a press and release together.
            case "right": Rules.Do("down", x, y, Mods(2, 2)); Rules.Do("up", x, y, Mods(2, 0)); break;
            case "mdown": Rules.Do("down", x, y, Mods(1, 4)); break;
            case "mdrag": Rules.Do("move", x, y, Mods(0, 4)); break;
            case "mup":   Rules.Do("up", x, y, Mods(1, 0)); break;
            // A middle double click zooms to extents.
            case "mdbl":  Rules.Do("zoomExt"); break;
            case "leave": Rules.Do("leave"); break;
            // Unknown ops return before settling and refreshing.
            default: return;
        }
        Rules.Settle();
        Refresh();
    }

    public void Wheel(double x, double y, double dy, double dx)
    {
        Fit();
        // Fit still runs, but a wheel event with no movement sends nothing.
        if (dy == 0 && dx == 0) return;
        var t = Mods(0, 0);
        t["dx"] = dx;
        Rules.Do("wheel", x, y, dy, t);
        Rules.Settle();
        Refresh();
    }

    public void Char(char c)
    {
        // Control characters and DEL never reach the typed text.
        if (c < 32 || c == 127) return;
        // During a text prompt ("txt") space is typed; otherwise it submits like Enter.
        if (c == ' ') { if (St.Ask == "txt") { Typed += " "; TypedChanged(); } else Submit(); return; }
        Typed += c;
        TypedChanged();
    }

    // Keyboard keys: true when handled, false falls through to the form.
    public bool Key(Keys k)
    {
        var key = k & Keys.KeyCode;
        var ctrl = (k & Keys.Control) != 0;
        var shift = (k & Keys.Shift) != 0;
        if (ctrl)
        {
            // Ctrl+Shift+Z redoes, Ctrl+Z undoes.
            if (key == Keys.Z) { if (shift) Redo(); else Undo(); return true; }
            if (key == Keys.Y) { Redo(); return true; }
            if (key == Keys.A) { Act("key", "a", new JsonObject { ["ctrl"] = true }); return true; }
            // Other Ctrl combinations fall through to the form.
            return false;
        }
        switch (key)
        {
            // The first Escape clears typed text; only Escape on an empty line reaches the engine.
            case Keys.Escape: if (Typed.Length > 0) { Typed = ""; TypedChanged(); } else Act("esc"); return true;
            case Keys.Enter: Submit(); return true;
            // Backspace is handled even with nothing typed, so the form never sees it.
            case Keys.Back: if (Typed.Length > 0) { Typed = Typed[..^1]; TypedChanged(); } return true;
            case Keys.Delete: Act("key", "Delete", new JsonObject()); return true;
            case Keys.Left: Act("key", "ArrowLeft", new JsonObject { ["shift"] = shift }); return true;
            case Keys.Up: Act("key", "ArrowUp", new JsonObject { ["shift"] = shift }); return true;
            case Keys.Right: Act("key", "ArrowRight", new JsonObject { ["shift"] = shift }); return true;
            case Keys.Down: Act("key", "ArrowDown", new JsonObject { ["shift"] = shift }); return true;
            default:
                // Keys.F1 through F12 are consecutive, so F5 gives 5 and is sent as "F5".
                if (key >= Keys.F1 && key <= Keys.F12) { Act("key", "F" + ((int)key - (int)Keys.F1 + 1), new JsonObject()); return true; }
                return false;
        }
    }

    // ---- drawing ------------------------------------------------------

    private Color Col(string k, string d) => NativeCadDrawing.ParseColor(St.Pal(k, d));

    /// <summary>
    /// Milliseconds per stage (open, regen, state), overwritten on each run.
    /// </summary>
    public readonly Dictionary<string, double> Timing = [];
    /// <summary>
    /// Filled by DrawOverView during each paint; Pointer checks them on the next press.
    /// </summary>
    public readonly List<(RectangleF R, Action A)> ViewHits = [];
    public Action<Graphics, NativeCadCanvas, float> DrawOverView;

    // The overlay over the scene: selection, hover, grips, rubber band,
    // tracking, snaps, the window box and the crosshair.
    public void Overlay(Graphics g, NativeCadCanvas v)
    {
        var st = St;
        var nd = v.Drawing;   // the native world's scene
        // Scale from document pixels to device pixels, applied to widths, marks and box and
        // crosshair points.
        var K = (float)v.Kpx;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

        // cro maps world coordinates through the canvas view; crp only scales points the state
        // already gives in document pixels.
        PointF cro(double x, double y) { v.ToScreen(x, y, out var ox, out var oy); return new PointF((float)ox, (float)oy); }
        PointF crp(PointF q) => new(q.X * K, q.Y * K);

        var sel = st.Sel;
        if (sel.Count > 0)
        {
            using var selPath = PathOf(nd, [.. sel], cro);
            Stroke(g, selPath, Col("sel", "#6EA8FF"), 2 * K, [6, 4], K);
        }

        // Hover is drawn only for an unselected entity, in the style colour of that entity's first
        // item (index clamped to the last style), else the selection colour.
        if (st.Hov.Length > 0 && !sel.Contains(st.Hov))
        {
            using var hp = PathOf(nd, [st.Hov], cro);
            var hv = Col("sel", "#6EA8FF");
            for (int i = 0; i < nd.ItemCount; i++)
                if (nd.Items[i].Ent >= 0 && nd.EntId(nd.Items[i].Ent) == st.Hov)
                { hv = nd.Styles[Math.Min(nd.Items[i].Style, nd.Styles.Count - 1)].Color; break; }
            Stroke(g, hp, hv, 2.6f * K, null);
        }

        // Each grip is an 8 by 8 square scaled by K around its point; entries without a point are
        // skipped.
        using (var grip = new SolidBrush(Col("grip", "#3B82F6")))
        using (var gripE = new Pen(Col("gripE", "#E6EDF5"), K))
            foreach (var k in NK.A(st.O["grips"]))
                if (Cad1745State.D(k?["p"]) is { } gp)
                {
                    var (x, y) = gp; var c = cro(x, y);
                    var r = new RectangleF(c.X - 4 * K, c.Y - 4 * K, 8 * K, 8 * K);
                    g.FillRectangle(grip, r);
                    g.DrawRectangle(gripE, r.X, r.Y, r.Width, r.Height);
                }

        // The rubber band arrives as its own scene and is rebuilt into a separate drawing on every
        // paint; null ids draw all its items.
        if (st.O["rub"] is JsonObject rub && rub["meta"] is JsonObject rm)
        {
            var ndr = new NativeCadDrawing(rm);
            foreach (var ch in NK.A(rub["chunks"])) if (ch is not null) ndr.AddChunk(ch);
            ndr.Finish();
            using var p = PathOf(ndr, null, cro);
            Stroke(g, p, Col("rub", "#4ADE80"), 1.6f * K, [6, 4], K);
        }

        var m = Cad1745State.P(st.O["p"]);
        var snap = st.O["snap"] as JsonObject;
        // A tracking ray needs a base and a pointer position and is hidden while a snap shows; the
        // angle is in degrees and sin is negated because screen y grows downward, so 90 points
        // straight up.
        if (st.O["track"] is JsonObject tr && Cad1745State.D(tr["base"]) is { } bb && m != null && snap == null)
        {
            var o = cro(bb.Item1, bb.Item2);
            var ra = NK.N(tr["a"]) * Math.PI / 180;
            using var p = new System.Drawing.Drawing2D.GraphicsPath();
            p.AddLine(o, new PointF(o.X + (float)Math.Cos(ra) * 4000 * K, o.Y - (float)Math.Sin(ra) * 4000 * K));
            Stroke(g, p, Col("track", "rgba(74,222,128,0.55)"), K, [3, 4], K);
        }

        var acq = NK.A(st.O["acq"]);
        // Acquired points get a plus mark only while a prompt is active.
        if (st.Ask.Length > 0 && acq.Count > 0)
        {
            using var p = new System.Drawing.Drawing2D.GraphicsPath();
            foreach (var k in acq)
                if (Cad1745State.D(k) is { } xy)
                {
                    var c = cro(xy.Item1, xy.Item2);
                    p.StartFigure(); p.AddLine(c.X - 5 * K, c.Y, c.X + 5 * K, c.Y);
                    p.StartFigure(); p.AddLine(c.X, c.Y - 5 * K, c.X, c.Y + 5 * K);
                }
            Stroke(g, p, Col("snap", "#FACC15"), 1.5f * K, null);
        }

        if (m is PointF q)
        {
            if (st.O["otr"] is JsonObject otr)
            {
                using var p = new System.Drawing.Drawing2D.GraphicsPath();
                // A missing "two" is null and OfType drops it, so one or two rays are drawn from A
                // along u.
                JsonObject[] ys = [otr, otr["two"] as JsonObject];
                foreach (var y in ys.OfType<JsonObject>())
                    if (Cad1745State.D(y["A"]) is { } A && Cad1745State.D(y["u"]) is { } u)
                    {
                        var o = cro(A.Item1, A.Item2);
                        p.StartFigure();
                        p.AddLine(o, new PointF(o.X + (float)u.Item1 * 4000 * K, o.Y - (float)u.Item2 * 4000 * K));
                    }
                // An X marks the pointer position in world coordinates.
                var c = cro(q.X, q.Y);
                p.StartFigure(); p.AddLine(c.X - 5 * K, c.Y - 5 * K, c.X + 5 * K, c.Y + 5 * K);
                p.StartFigure(); p.AddLine(c.X + 5 * K, c.Y - 5 * K, c.X - 5 * K, c.Y + 5 * K);
                Stroke(g, p, Col("otr", "rgba(74,222,128,0.8)"), K, [2, 4], K);
            }
        }

        if (snap != null && Cad1745State.D(snap["p"]) is { } sp)
        {
            using var p = SnapMark(cro(sp.Item1, sp.Item2), NK.S(snap["k"]), K);
            Stroke(g, p, Col("snap", "#FACC15"), 2 * K, null);
        }

        if (st.O["box"] is JsonObject box
            && Cad1745State.P(box["a"]) is { } ba && Cad1745State.P(box["b"]) is { } bo)
        {
            // Dragging rightwards is a window box (solid edge); leftwards is a crossing box
            // (dashed); a from x=10 to b at x=50 gives a window.
            var win = bo.X > ba.X;
            var a = crp(ba); var b = crp(bo);
            var r = RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
            using (var fill = new SolidBrush(win ? Col("winF", "rgba(110,168,255,0.10)") : Col("crsF", "rgba(74,222,128,0.10)")))
                g.FillRectangle(fill, r);
            using var line = new Pen(win ? Col("win", "#6EA8FF") : Col("crs", "#4ADE80"), K);
            if (!win) line.DashPattern = new float[] { 5, 4 };
            g.DrawRectangle(line, r.X, r.Y, r.Width, r.Height);
        }

        if (Cad1745State.P(st.O["m"]) is { } mm)
        {
            // The crosshair is hidden while panning; arms are 28 units, or 10000 when "xhair" is
            // on, and a half-pixel offset sits the lines on pixel centres.
            if (!st.B("pan"))
            {
                var cq = crp(mm);
                var sz = (st.B2("xhair") ? 10000 : 28) * K;
                using var p = new System.Drawing.Drawing2D.GraphicsPath();
                p.StartFigure(); p.AddLine(cq.X - sz, cq.Y + .5f, cq.X + sz, cq.Y + .5f);
                p.StartFigure(); p.AddLine(cq.X + .5f, cq.Y - sz, cq.X + .5f, cq.Y + sz);
                // The pick box shows only with no prompt or a selection or pick prompt.
                if (st.Ask.Length == 0 || st.Ask == "sel" || st.Ask == "pick")
                    p.AddRectangle(new RectangleF(cq.X - 4.5f * K, cq.Y - 4.5f * K, 9 * K, 9 * K));
                Stroke(g, p, Col("cross", "#E6EAEE"), K, null);
            }
        }
        // Hits are rebuilt on every paint, so they always match the last frame drawn.
        ViewHits.Clear();
        DrawOverView?.Invoke(g, v, K);
    }

    private static void Stroke(Graphics g, System.Drawing.Drawing2D.GraphicsPath p,
        Color c, float w, float[] dash, float k = 1)
    {
        // An empty path draws nothing.
        if (p.PointCount == 0) return;
        using var pen = new Pen(c, w) { StartCap = System.Drawing.Drawing2D.LineCap.Flat, EndCap = System.Drawing.Drawing2D.LineCap.Flat, LineJoin = System.Drawing.Drawing2D.LineJoin.Miter };
        // Dash lengths are in units of pen width, so each is scaled by k and divided by the width
        // (at least .5), floored at .05; dash 6 with k=1 and width 2 gives 3 widths, 6 pixels;
        // errors are swallowed.
        if (dash != null) { try { pen.DashPattern = [.. dash.Select(x => Math.Max(.05f, x * k / Math.Max(.5f, w)))]; } catch { } }
        try { g.DrawPath(pen, p); } catch { }
    }

    // The selection's strokes; text boxes for text entities.
    private static System.Drawing.Drawing2D.GraphicsPath PathOf(NativeCadDrawing d, HashSet<string> ids, Func<double, double, PointF> scr)
    {
        // With ids null every item is added; otherwise only items whose entity id is in the set,
        // and items with no entity (Ent < 0) are skipped.
        var p = new System.Drawing.Drawing2D.GraphicsPath();
        for (int ix = 0; ix < d.ItemCount; ix++)
        {
            ref var it = ref d.Items[ix];
            if (ids != null && !(it.Ent >= 0 && ids.Contains(d.EntId(it.Ent)))) continue;
            switch (it.Kind)
            {
                case NIKind.Poly:
                    // Polylines with fewer than two points add nothing; their x,y pairs sit in
                    // Pool from Off.
                    if (it.N <= 1) break;
                    {
                        var pts = new PointF[it.N];
                        for (int i = 0; i < it.N; i++) pts[i] = scr(d.Pool[it.Off + 2 * i], d.Pool[it.Off + 2 * i + 1]);
                        p.StartFigure();
                        p.AddLines(pts);
                        if (it.Closed) p.CloseFigure();
                    }
                    break;
                case NIKind.Arc:
                case NIKind.Circ:
                    {
                        // Pool holds centre, radius and, for arcs, start angle and sweep in
                        // degrees.
                        var cx = d.Pool[it.Off]; var cy = d.Pool[it.Off + 1];
                        var r = d.Pool[it.Off + 2];
                        var st = it.Kind == NIKind.Arc ? d.Pool[it.Off + 3] : 0;
                        var en = it.Kind == NIKind.Arc ? d.Pool[it.Off + 4] : 360;
                        var o = scr(cx, cy); var e = scr(cx + r, cy);
                        // The radius is measured on screen from the centre to (cx+r, cy); zero or
                        // over a million pixels adds nothing.
                        var R = Math.Abs(e.X - o.X);
                        if (R <= 0 || R > 1e6) break;
                        p.StartFigure();
                        // Circles carry 360 and become a full ellipse; arcs pass their stored
                        // angles negated for the y-down screen.
                        if (Math.Abs(en) >= 360) p.AddEllipse(o.X - R, o.Y - R, 2 * R, 2 * R);
                        else p.AddArc(o.X - R, o.Y - R, 2 * R, 2 * R, (float)-st, (float)-en);
                    }
                    break;
                case NIKind.Text:
                    {
                        // For text Off indexes Texts; the four corners of its box form a closed
                        // outline.
                        var t = d.Texts[it.Off];
                        var bb = NativeCadGeo.TextBox(new NCEnt { T = NET.Text, V = [t.X, t.Y, t.H, t.Rot, t.Wf], S = t.S ?? "", Just = t.Just ?? "" });
                        p.StartFigure();
                        p.AddLines([.. Enumerable.Range(0, 4).Select(j => scr(bb[2 * j], bb[2 * j + 1]))]);
                    }
                    p.CloseFigure();
                    break;
            }
        }
        return p;
    }

    // Snap marks, in document pixels scaled by K.
    private static System.Drawing.Drawing2D.GraphicsPath SnapMark(PointF q, string k, float K)
    {
        // Each snap kind has its own shape, sized in document pixels times K; an unknown kind
        // gives an empty path, which Stroke skips.
        var p = new System.Drawing.Drawing2D.GraphicsPath();
        float az(float v) => v * K;
        void seg(float ax, float ay, float bx, float by)
        { p.StartFigure(); p.AddLine(q.X + az(ax), q.Y + az(ay), q.X + az(bx), q.Y + az(by)); }
        void poly(params float[] xy)
        {
            p.StartFigure();
            p.AddLines([.. Enumerable.Range(0, xy.Length / 2).Select(i => new PointF(q.X + az(xy[2 * i]), q.Y + az(xy[2 * i + 1])))]);
            p.CloseFigure();
        }
        switch (k)
        {
            case "end": case "ins": p.AddRectangle(new RectangleF(q.X - az(6), q.Y - az(6), az(12), az(12))); break;
            case "mid": poly(0, -7, 7, 5, -7, 5); break;
            case "cen": p.AddEllipse(q.X - az(6), q.Y - az(6), az(12), az(12)); break;
            // Intersection marks are an X of half-size 6, extension marks 5.
            case "ext": case "int": { float s = k == "int" ? 6 : 5; seg(-s, -s, s, s); seg(s, -s, -s, s); } break;
            case "qua": poly(0, -7, 7, 0, 0, 7, -7, 0); break;
            case "nea": poly(-6, -6, 6, -6, -6, 6, 6, 6); break;
            case "per":
                seg(-6, 6, 6, 6); seg(-3, 6, -3, -6);
                break;
            case "tan": p.AddEllipse(q.X - az(6), q.Y - az(6), az(12), az(12)); seg(-8, -6, 8, -6); break;
        }
        return p;
    }

    /// <summary>
    /// A missing or non-numeric node yields null.
    /// </summary>
    internal static double? NumOrNull(JsonNode n) { try { return n?.GetValue<double>(); } catch { return null; } }

    // A tool-bar group with its position (at, x, y) and its tools.
    public record CadToolGroup(string G, string At, double? X, double? Y,
        List<(string K, string L, string I)> T);
}
