/*
 * Rebuilds every list-page field in one pass: Refresh picks a rules-engine table call by Page,
 * then a header call, and copies both results into the public fields the host reads. Saved views
 * share one JSON object across all pages and users, keyed by page and user. Every read reparses
 * the file, and every save rewrites the whole object. The callbacks start as no-ops, so the host
 * can invoke them before wiring any handler.
 */
namespace DesktopWin;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Non-DOM model of the list pages. It refreshes tables and headers through the rules engine and
/// hands user actions to the host through callbacks. Saved views persist to views1743.json under
/// the user's local app data.
/// </summary>
public sealed class HLModelWin
{
    /// <summary>
    /// Page picks the table call in Refresh, and F holds the orgs filter values, all as strings.
    /// </summary>
    public string Page = "draft", Q = "", Who = "";
    public readonly Dictionary<string, string> F = [];
    public List<HLColW> Cols = [];
    public List<HLRowW> Rows = [];
    public List<(string Id, string Label, int Count)> Tabs = [];
    public List<(string V, string L)> CoOpts = [];
    public List<(string K, string Label)> SortOpts = [];
    public List<(string Value, string Label)> Stats = [];
    public List<(string Id, string Label, bool Go)> Btns = [];
    public string Title = "", Sub = "", Hint = "", Note = "", NoteLink = "", Err = "", Level = "edit";
    /// <summary>
    /// SortD is the sort direction, starting at -1, and Refresh overwrites it from the header.
    /// </summary>
    public string SortK = ""; public int SortD = -1;
    public readonly HashSet<string> Sel = [];
    public bool Dark, Debug;
    public int Total;
    public double Ms;
    public bool? Exp;
    public HLRulesWin Rules;
    public Action<string, string> OnOpen = (_, _) => { };
    public Action<string, string, string> OnAct = (_, _, _) => { };
    public Action<string> OnTab = _ => { }, OnGo = _ => { };
    public Action<string, string> OnExport = (_, _) => { }, OnBtn = (_, _) => { };

    /// <summary>
    /// True only for the four stage names in JobPages, so "orgs" and every other page take the
    /// non-job paths.
    /// </summary>
    public bool IsJobs => Array.IndexOf(JobPages, Page) >= 0;
    public static readonly string[] JobPages = ["draft", "sent", "won", "lost"];

    // --- saved views ---
    public string ViewsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Driven native", "views1743.json");
    /// <summary>
    /// Returns an empty object when the file is missing, can't be read or parsed, or its root isn't
    /// an object, so callers never see null.
    /// </summary>
    JsonObject ViewsAll()
    {
        try { return File.Exists(ViewsFile) ? JsonNode.Parse(File.ReadAllText(ViewsFile)) as JsonObject ?? [] : []; }
        catch { return []; }
    }
    /// <summary>
    /// For example, Page "orgs" and Who "ann" give the key "orgs:ann", so each user keeps separate
    /// views per page.
    /// </summary>
    string ViewsKey => Page + ":" + Who;
    /// <summary>
    /// Entries with an empty name are dropped, a missing "f" gives an empty filter set, and names
    /// sort case-insensitively.
    /// </summary>
    public List<(string Name, Dictionary<string, string> F)> Views() =>
        [.. NK.A(ViewsAll()[ViewsKey])
            .Select(v => (NK.S(v?["name"]), (v?["f"] as JsonObject ?? [])
                .ToDictionary(p => p.Key, p => NK.S(p.Value))))
            .Where(v => v.Item1.Length > 0).OrderBy(v => v.Item1, StringComparer.OrdinalIgnoreCase)];
    /// <summary>
    /// Copies every other view for this key, so an existing view whose name differs only in case is
    /// replaced. It then appends the current F without "mode" unless deleting. Other keys survive
    /// because the whole file is read first.
    /// </summary>
    public void ViewSave(string name, bool delete = false)
    {
        JsonObject all;
        try { all = File.Exists(ViewsFile) ? JsonNode.Parse(File.ReadAllText(ViewsFile)) as JsonObject ?? [] : []; }
        catch (JsonException) { all = []; }
        catch { return; } // a file that can't be read right now must not be overwritten
        var arr = new JsonArray();
        foreach (var v in Views().Where(v => !string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)))
            arr.Add(new JsonObject { ["name"] = v.Name, ["f"] = new JsonObject(v.F.Select(p => KeyValuePair.Create<string, JsonNode>(p.Key, JsonValue.Create(p.Value)))) });
        if (!delete)
            arr.Add(new JsonObject { ["name"] = name, ["f"] = new JsonObject(F.Where(p => p.Key != "mode").Select(p => KeyValuePair.Create<string, JsonNode>(p.Key, JsonValue.Create(p.Value)))) });
        all[ViewsKey] = arr;
        try { Directory.CreateDirectory(Path.GetDirectoryName(ViewsFile)!); File.WriteAllText(ViewsFile, all.ToJsonString()); }
        catch { } // losing a write must not take the app down
    }

    /// <summary>double-click's open target: what a row id names on this page (job, org or person).</summary>
    public string OpenKind => IsJobs ? "job" : Page == "orgs" ? "org" : "person";

    /// <summary>
    /// Nests rows into cells, cells into pills, and keeps each row's action ids.
    /// </summary>
    static List<HLRowW> RowsOf(JsonNode a) => [.. NK.A(a).Select(r => new HLRowW(
        NK.S(r?["id"]),
        [.. NK.A(r?["cells"]).Select(c => new HLCellW(NK.S(c?["t"]), NK.S(c?["s"]),
            [.. NK.A(c?["p"]).Select(p => new HLPillW(NK.S(p?["t"]), NK.S(p?["cls"]), NK.B(p?["sub"]), NK.S(p?["title"]), NK.B(p?["end"])))]))],
        [.. NK.A(r?["acts"]).Select(NK.S)]))];

    public void Refresh()
    {
        // Without a rules engine every field keeps its previous value.
        if (Rules == null) return;
        var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        Level = Rules.Can(Page);
        JsonNode tab;
        if (IsJobs)
        {
            var jq = new JsonObject { ["st"] = Page, ["q"] = Q };
            // Sort is sent only when a key is set, so an empty SortK leaves ordering to the rules
            // engine.
            if (SortK.Length > 0) jq["sort"] = new JsonObject { ["k"] = SortK, ["d"] = SortD };
            tab = Rules.Call("jobs", jq);
        }
        else if (Page == "orgs")
        {
            var f = new JsonObject();
            // "missing" and "noAcc" become booleans, true only for "1", while every other filter
            // stays a string.
            foreach (var (k, v) in F) f[k] = k is "missing" or "noAcc" ? JsonValue.Create(v == "1") : JsonValue.Create(v);
            tab = Rules.Call("orgs", new JsonObject { ["q"] = Q, ["f"] = f });
            // Company options change only on the orgs page. Each option is an array whose name is
            // read from its second element only when that element exists.
            CoOpts = [.. NK.A(tab?["filters"]?["co"]).Select(x => (NK.S(x?[0]), NK.S(x is JsonArray xa && xa.Count > 1 ? xa[1] : null)))];
        }
        else tab = Rules.Call("people", new JsonObject { ["q"] = Q });

        Cols = [.. NK.A(tab?["cols"]).Select(c => new HLColW(NK.S(c?["label"]), NK.B(c?["num"])))];
        Rows = RowsOf(tab?["rows"]);
        Tabs = [.. NK.A(tab?["tabs"]).Select(t => (NK.S(t?["k"]), NK.S(t?["label"]), (int)NK.N(t?["n"])))];
        // Jobs always count the returned rows, while other pages prefer the table's "n" and fall
        // back to the row count.
        Total = IsJobs ? Rows.Count : tab?["n"] != null ? (int)NK.N(tab["n"]) : Rows.Count;

        var head = Rules.Head(Page, Q);
        Title = NK.S(head?["title"]); Sub = NK.S(head?["sub"]); Hint = NK.S(head?["hint"]);
        Stats = [.. NK.A(head?["stats"]).Select(s => (NK.S(s?["b"]), NK.S(s?["l"])))];
        Exp = head?["exp"] is JsonObject ex ? NK.B(ex["xls"]) : null;
        Note = NK.S(head?["note"]?["t"]); NoteLink = NK.S(head?["note"]?["link"]);

        if (head?["sort"] is JsonObject sort)
        {
            SortOpts = [.. NK.A(sort["opts"]).Select(s => (NK.S(s?["k"]), NK.S(s?["l"])))];
            // The header's current sort replaces the user's choice, so the next jobs call sends
            // whatever the header reported.
            SortK = NK.S(sort["cur"]?["k"]); SortD = (int)NK.N(sort["cur"]?["d"]);
            // a direction of 0 can't be shown, so fall back to -1
            if (SortD == 0) SortD = -1;
        }
        else SortOpts = [];

        Btns = [.. NK.A(head?["btns"]).Select(b => (NK.S(b?["id"]), NK.S(b?["label"]), NK.B(b?["go"])))];
        // Drops selected ids that are no longer among the rows, so actions never target rows that
        // vanished.
        Sel.RemoveWhere(id => !Rows.Any(r => r.Id == id));
        Ms = DTJs.Ms(t0);
    }
}
