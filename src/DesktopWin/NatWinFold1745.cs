/*
 * Lets the page hand a fold-rule editing job to a native screen laid over the web view and get the
 * result back when the screen closes. "warm" only starts the background rule load, and "open"
 * waits for it, builds the screen and mounts it in place of the web view. Each edit goes to the
 * page through Save, and Pop moves the screen into its own window and back. Close gathers the
 * changes and FF, restores the web view and answers the stored open request once. The rule cache
 * is static, so every instance shares one load.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DesktopWin;

internal sealed class NatWinFold1745
{
    /// <summary>
    /// Static, so the rules load only once for all instances; loading holds the one running load,
    /// so callers who arrive during it await the same task.
    /// </summary>
    private static FoldRulesWin shared;
    private static Task<FoldRulesWin> loading;
    private readonly MainForm f;
    private FoldScreenWin screen;
    private Action<JsonNode, string> reply;
    private string flags = "{}";
    private Form popWin;
    public NatWinFold1745(MainForm f) { this.f = f; }

    // The rules are built once and cached for life.
    private Task<FoldRulesWin> Rules() =>
        shared != null ? Task.FromResult(shared)
        : loading ?? (loading = Task.Run(() => shared = new FoldRulesWin(f.NatWinAppDir, "")));

    // ---------------- Bridge op ----------------

    public async void Handle(JsonObject o, Action<JsonNode, string> back)
    {
        string op = NK.S(o["op"]);
        // Starts the load without awaiting it and answers at once, so a later open finds the rules
        // ready.
        if (op == "warm")
            { Rules(); back(new JsonObject{ ["ok"] = true }, null); return; }
        if (op != "open" || o["state"] == null)
            { back(null, "no job"); return; }
        if (screen != null) { back(null, "already open"); return; }

        FoldRulesWin r;
        // On failure loading is cleared, so the next open starts a new load instead of getting the
        // same faulted task again.
        try { r = await Rules(); }
        catch (Exception ex)
        { loading = null; back(null, "the rules did not load: " + ex.Message); return; }
        if (screen != null) { back(null, "already open"); return; }   // a double click while it loaded

        // Missing or empty flags fall back to "{}", and a missing ff falls back to the text "null"
        // below.
        flags = NK.S(o["flags"]) is { Length: > 0 } fs ? fs : "{}";
        screen = new FoldScreenWin(r, NK.S(o["name"]))
        {
            Light = NK.B(o["light"]),
            Dark = !NK.B(o["light"]),
        };
        // Dark is always the opposite of Light.
        screen.OnChange = Save;
        screen.OnPop = Pop;
        screen.OnAct = a => Close(a);
        screen.OnTheme = on => f.NatWinJs(
            "window.DT_NATFOLD1743&&window.DT_NATFOLD1743.fromNative({op:'theme',light:" + (on ? "true" : "false") + "})");
        // The open request is not answered now: its callback waits here until Close answers it.
        reply = back;
        Mount();
        screen.Open(NK.S(o["state"]), flags, NK.S(o["ff"]) is { Length: > 0 } ffs ? ffs : "null");
    }

    // The state still lives in the page, so a change goes back there to be saved,
    // and what it saved comes back to be drawn.
    private async void Save(JsonObject ch)
    {
        // The page's reply comes back only when it reports ok false, otherwise the script yields
        // null, and the screen keeps what it drew. The changes are deep-cloned because a JsonNode
        // that already has a parent cannot be added to another object.
        string scr = "(function(){var r=window.DT_NATFOLD1743?window.DT_NATFOLD1743.fromNative(" +
            new JsonObject { ["op"] = "save", ["changes"] = ch.DeepClone() }.ToJsonString() +
            "):null;return r&&r.ok===false?r:null;})()";
        string js;
        // A failed script drops this save without telling the screen.
        try { js = await f.NatWinWeb.CoreWebView2.ExecuteScriptAsync(scr); }
        catch { return; }
        JsonObject rep = null;
        try
        { rep = JsonNode.Parse(js) as JsonObject; }
        catch { }
        // screen is checked again because Close may have run during the await.
        if (rep is JsonObject ro && ro["state"] is JsonValue sv &&
            sv.TryGetValue(out string state) && screen != null)
            screen.Open(state, flags, NK.S(ro["ff"]) is { Length: > 0 } nfs ? nfs : "null");
    }

    // ---------------- Window ----------------

    private void Mount()
    {
        var web = f.NatWinWeb;
        screen.Bounds = web.Bounds;
        screen.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        // Scale from the 96-dpi base, e.g. 144 dpi gives 1.5.
        screen.Px = web.ScreenDpi() / 96f;
        f.Controls.Add(screen);
        screen.BringToFront();
        web.Visible = false;             // the WebView cannot hide behind
        screen.Focus();
    }

    // Step the drawing out to its own window and back.
    private void Pop()
    {
        if (screen == null) return;
        // A second Pop closes the popped window, and its closing handler mounts the screen back
        // over the page.
        if (popWin != null) { popWin.Close(); return; }
        f.Controls.Remove(screen);
        f.NatWinWeb.Visible = true;      // the page shows under the popped window
        var w = new Form { Text = "DrivenFold", Width = 1400, Height = 880, StartPosition = FormStartPosition.CenterScreen, Icon = f.Icon };
        screen.Dock = DockStyle.Fill;
        w.Controls.Add(screen);
        screen.Popped = true;
        popWin = w;
        w.FormClosing += (_, _) => {
            // Close clears popWin before closing the window itself, so this handler skips the
            // remount in that case.
            if (popWin != w) return; popWin = null;
            w.Controls.Remove(screen);
            if (screen != null) { screen.Dock = DockStyle.None; screen.Popped = false; Mount(); }
        };
        w.Show(f);
    }

    // Finished. Hand back the answer and what the screen saved, and put the web view back.
    private void Close(string act)
    {
        var s = screen;
        if (s == null) return;
        // screen is cleared first, so any later Close or Pop returns at once.
        screen = null;
        // This local f holds the changes and hides the form field, which is reached as this.f
        // below.
        var f = s.Rules.Changes();
        string ff = s.Rules.FF();
        if (popWin != null) { var pw = popWin; popWin = null; pw.Controls.Remove(s); pw.Close(); }
        this.f.Controls.Remove(s);
        s.Dispose();
        this.f.NatWinWeb.Visible = true;
        this.f.NatWinWeb.Focus();
        var res = new JsonObject { ["ff"] = ff };
        // Changes and act are left out of the reply when they are null.
        if (f != null) res["changes"] = f.DeepClone();
        if (act != null) res["act"] = act;
        reply?.Invoke(res, null);
        // Cleared so the open request is answered only once.
        reply = null;
    }
}

// ---------------- Table model ------------------------------------------------
public sealed record HLPillW(string T, string Cls, bool Sub, string Title, bool End);
/// <summary>
/// The table is built from these records: a row has its Id, its cells and its Acts, and each cell
/// holds T, S and a list of pills.
/// </summary>
public sealed record HLCellW(string T, string S, List<HLPillW> P);
public sealed record HLRowW(string Id, List<HLCellW> Cells, List<string> Acts);
public sealed record HLColW(string Label, bool Num);
