/*
 * Lets the page hand a tube job to the native tube screen laid over the web view and get the
 * result back when the screen closes, as the fold and nest channels do. "warm" only starts the
 * background rule load (tubehl1743.js), and "open" waits for it, builds the screen and mounts it
 * in place of the web view. Each edit goes to the page as a save, and Pop moves the screen into
 * its own window and back. Close gathers the changes and the selection, restores the web view
 * and answers the stored open request once. The rules are loaded once per process.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DesktopWin;

internal sealed class NatWinTube1745
{
    private static TubeRulesWin shared;
    private static Task<TubeRulesWin> loading;
    private readonly MainForm f;
    private TubeScreenWin screen;
    private Action<JsonNode, string> reply;
    private Form popWin;
    public NatWinTube1745(MainForm f) { this.f = f; }

    private Task<TubeRulesWin> Rules() =>
        shared != null ? Task.FromResult(shared)
        : loading ??= Task.Run(() => shared = new TubeRulesWin(f.NatWinAppDir, ""));

    // DT_NATTUBE.native(o, back): warm (start loading the rules) and open (state, flags, sel).
    public async void Handle(JsonObject o, Action<JsonNode, string> back)
    {
        string op = NK.S(o["op"]);
        if (op == "warm") { Rules(); back(new JsonObject { ["ok"] = true }, null); return; }
        if (op != "open" || o["state"] == null) { back(null, "no job"); return; }
        if (screen != null) { back(null, "already open"); return; }
        TubeRulesWin r;
        try { r = await Rules(); }
        catch (Exception ex) { loading = null; back(null, "the rules did not load: " + ex.Message); return; }
        if (screen != null) { back(null, "already open"); return; }
        var s = new TubeScreenWin(r, NK.S(o["name"])) { Light = NK.B(o["light"]), Dark = !NK.B(o["light"]) };
        s.OnChange = (ch, sel) => f.NatWinJs("window.DT_NATTUBE1743&&window.DT_NATTUBE1743.fromNative("
            + new JsonObject { ["op"] = "save", ["changes"] = ch.DeepClone(), ["sel"] = sel }.ToJsonString() + ")");
        s.OnDone = () => Close(null);
        s.OnAct = a => Close(a);
        s.OnPop = Pop;
        s.OnTheme = day => f.NatWinJs("window.DT_NATTUBE1743&&window.DT_NATTUBE1743.fromNative({op:'theme',light:" + (day ? "true" : "false") + "})");
        screen = s; reply = back;
        Mount();
        string flags = NK.S(o["flags"]);
        s.Open(NK.S(o["state"]), flags.Length > 0 ? flags : "{}", (int)NK.N(o["sel"]));
    }

    private void Mount()
    {
        var web = f.NatWinWeb;
        screen.Bounds = web.Bounds;
        screen.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        screen.Px = web.ScreenDpi() / 96f;
        f.Controls.Add(screen);
        screen.BringToFront();
        web.Visible = false;
        screen.Focus();
    }

    private void Pop()
    {
        if (screen == null) return;
        if (popWin != null) { popWin.Close(); return; }
        f.Controls.Remove(screen);
        f.NatWinWeb.Visible = true;
        var w = new Form { Text = "DrivenTube", Width = 1400, Height = 880, StartPosition = FormStartPosition.CenterScreen, Icon = f.Icon };
        screen.Dock = DockStyle.Fill;
        w.Controls.Add(screen);
        screen.Popped = true;
        popWin = w;
        w.FormClosing += (_, _) =>
        {
            if (popWin != w) return;
            popWin = null;
            w.Controls.Remove(screen);
            if (screen != null) { screen.Dock = DockStyle.None; screen.Popped = false; Mount(); }
        };
        w.Show(f);
    }

    private void Close(string act)
    {
        var s = screen;
        if (s == null) return;
        screen = null;
        var ch = s.Rules.Changes();
        int sel = s.Sel;
        if (popWin != null) { var pw = popWin; popWin = null; pw.Controls.Remove(s); pw.Close(); }
        f.Controls.Remove(s);
        s.Dispose();
        f.NatWinWeb.Visible = true;
        f.NatWinWeb.Focus();
        var res = new JsonObject { ["changes"] = ch?.DeepClone() ?? new JsonObject(), ["sel"] = sel };
        if (act != null) res["act"] = act;
        reply?.Invoke(res, null);
        reply = null;
    }
}
