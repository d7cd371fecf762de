/*
 * Runs the review actions on a canvas's picked markups: front and back order, group flips, even
 * spacing, lining up, corner rounding, line style and hatch, status and layers. Each action gets
 * its markups from Picked4, calls Push, changes the markups, then calls Invalidate and raises
 * Changed. The action methods return a message to show the user. Answer4 then writes what changed
 * into a JSON answer: statuses, each front/back press, the final order, the layer list and the
 * chest additions. It reads state the actions leave behind: z4, zStamp4, zMoved4 and
 * layersChanged4.
 */
namespace DesktopWin;

sealed partial class NativePdfCanvas : Control
{
    static readonly Color Back = System.Drawing.Color.FromArgb(82, 82, 82);
    static readonly Color Blue = System.Drawing.ColorTranslator.FromHtml("#1E63C4");
    /// <summary>Tools that get no drawing aid; "" is no tool at all.</summary>
    static readonly HashSet<string> NoAid = new() { "select", "hand", "lasso", "" };
    /// <summary>Kinds whose corners can be edited.</summary>
    static readonly HashSet<string> EditK = new() { "poly", "area", "polyline", "polygon", "perim", "vol" };
    /// <summary>The closed kinds.</summary>
    static readonly HashSet<string> ClosedK = new() { "area", "polygon", "perim", "vol" };
    /// <summary>The box-shaped kinds.</summary>
    static readonly HashSet<string> BoxK = new() { "rect", "ellipse", "cloud" };
    /// <summary>The shapes one drag of the mouse can make.</summary>
    static readonly HashSet<string> Two = new() { "line", "arrow", "rect", "ellipse", "cloud", "diam", "dim" };
    /// <summary>Every point after the first is another corner.</summary>
    static readonly HashSet<string> Many = new() { "polyline", "polygon", "poly", "area", "perim", "vol" };

    /// <summary>
    /// Keeps only selected markups that are still in Marks and for which neither Shut4 nor Gone4
    /// holds, so stale or excluded selections are never acted on.
    /// </summary>
    List<NativePdfMark> Picked4() => Sels.Where(m => Marks.Contains(m) && !Shut4(m) && !Gone4(m)).ToList();
    /// <summary>The markup's whole outline as one box.</summary>
    static double[] BoxOf4(NativePdfMark m) => NativePdfPanels.BoxOf(m.K, m.P, m.Text ?? "");
    /// <summary>Arrange the picked markups: bring them to the front or send them to the back,
    /// flip them as a group, or space them evenly or line them up.</summary>
    public string Arrange4(string how) {
        if (Locked4) return "Markups are locked (Document ▸ Security).";
        var L = Picked4();
        if (L.Count == 0) return "Pick the markups first.";
        if (how == "front" || how == "back") {
            Push();
            int sg = how == "front" ? 1 : -1;
            // Each press gets a new stamp, and every picked markup stores it as plus for front or
            // minus for back. For example, front then back gives +1 and -2. Answer4 reads the sign
            // as the direction and the size as the press order. A markup pressed twice keeps only
            // its latest value.
            zStamp4++;
            foreach (var m in L) z4[m] = sg * zStamp4;
            var rest = Marks.Where(m => !L.Contains(m)).ToList();
            var mine = Marks.Where(L.Contains).ToList();
            // Front moves the picked markups to the end of Marks and back moves them to the start.
            // Both groups keep their existing relative order.
            Marks = sg > 0 ? rest.Concat(mine).ToList() : mine.Concat(rest).ToList();
            zMoved4 = true;
            Invalidate(); Changed?.Invoke();
            return how == "front" ? "Brought to front" : "Sent to back";
        }
        // The boxes are measured once, before anything moves, so every step below works from the
        // original positions.
        var boxes = L.Select(BoxOf4).ToArray();
        if (how.StartsWith("flip")) {
            Push();
            string axis = how == "flipacross" ? "across" : "down";
            // One shared centre from all the boxes makes the group flip as a whole rather than
            // each markup in place.
            double[] mid = NativePdfPanels.FlipMid(boxes);
            for (int i = 0; i < L.Count; i++) L[i].Pts = NativePdfPanels.FlipPts(axis, L[i].K, L[i].P, boxes[i], mid[0], mid[1]).ToList();
            Invalidate(); Changed?.Invoke();
            return "Flipped " + axis;
        }
        // goes[i] is the (dx, dy) shift for L[i]. It lines up with boxes by index.
        double[][] goes;
        if (how == "across" || how == "down") {
            if (L.Count < 3) return "Pick three or more markups to space evenly.";
            goes = NativePdfPanels.Distribute(how, boxes);
        } else {
            if (L.Count < 2) return "Pick two or more markups to line up.";
            goes = NativePdfPanels.Align(how, boxes);
        }
        Push();
        for (int i = 0; i < L.Count; i++) {
            double dx = goes[i][0], dy = goes[i][1];
            // Every point moves by the same offset, so the shape is kept and only its position
            // changes.
            L[i].Pts = L[i].Pts.Select(p => new[] { p[0] + dx, p[1] + dy }).ToList();
        }
        Invalidate(); Changed?.Invoke();
        return how == "across" || how == "down" ? "Spaced evenly " + how : "Lined up: " + how;
    }

    /// <summary>Round the corners of the picked markups that have more than two points; the
    /// size is in mm, turned into page units by Cal when the page has a scale.</summary>
    public string RoundSel4(double mm, int[] which) {
        var sel = Picked4().Where(m => m.Pts.Count > 2).ToList();
        if (sel.Count == 0) return "Pick a polygon, polyline or area first.";
        // With a page scale the size is divided by Cal; for example, 5 mm with Cal = 0.5 gives 10
        // units. Without a scale the mm value is used as it is.
        double u = Cal > 0 ? mm / Cal : mm;
        int n = 0;
        Push();
        foreach (var m in sel) {
            // The kinds treated as closed here, so rounding also works on the corner where the
            // last point meets the first.
            bool closed = m.K is "area" or "polygon" or "perim" or "vol" or "cloud";
            var np = NativePdfPanels.Round(m.P, closed, u, which);
            // A markup changes and is counted only when Round returns a different array with more
            // points than it has now. Otherwise it is left alone.
            if (np.Length != m.Pts.Count || np != m.P) { if (np != m.P && np.Length > m.Pts.Count) { n++; m.Pts = np.ToList(); m.Round = u; } }
        }
        Invalidate(); Changed?.Invoke();
        return n > 0 ? $"{n} markup{(n == 1 ? "" : "s")} rounded" : "No corner could be rounded";
    }
    // The line style of the picked markups, or the hatch of the closed shapes among them.
    public string StyleSel4(string ls, string hatch, bool doLs) {
        var L = Picked4();
        // Returns null rather than a message when nothing is picked.
        if (L.Count == 0) return null;
        Push();
        foreach (var m in L) {
            // doLs picks one change per call: either the line style for every picked markup, or
            // the hatch for the fill-able kinds only.
            if (doLs) m.Ls = ls;
            else if (m.K is "rect" or "ellipse" or "cloud" or "area" or "polygon" or "perim") m.Hatch = hatch;
        }
        Invalidate(); Changed?.Invoke();
        return $"{L.Count} markup{(L.Count == 1 ? "" : "s")} changed";
    }
    // Sets a markup's status, unless the markups are locked.
    public void SetStatus4(NativePdfMark m, string s) {
        // An unchanged status returns early, so no Push is made and Changed is not raised.
        if (Locked4 || m == null || m.Status == s) return;
        Push();
        m.Status = s;
        Invalidate(); Changed?.Invoke();
    }
    // Puts the picked markups on a layer; an empty name takes them off any layer.
    public string ToLayer4(string n) {
        var L = Picked4();
        if (L.Count == 0) return "Pick the markups first.";
        Push();
        foreach (var m in L) m.Ml = string.IsNullOrEmpty(n) ? null : n;
        Invalidate(); Changed?.Invoke();
        return $"{L.Count} markup{(L.Count == 1 ? "" : "s")} on {(string.IsNullOrEmpty(n) ? "no layer" : n)}";
    }
    // Hiding a layer drops its markups from the selection too.
    public void LayerShow4(NativePdfLayer4 l, bool on) {
        if (l.On == on) return;
        l.On = on; layersChanged4 = true;
        // Picked markups on the hidden layer are dropped, matched by layer name.
        if (!on) Sels.RemoveAll(m => m.Ml == l.N);
        Invalidate(); Changed?.Invoke();
    }
    public void LayerAdd4(string n) {
        // Names are trimmed first. Blank names and exact duplicates of an existing layer are
        // ignored.
        if (string.IsNullOrWhiteSpace(n) || Layers4.Any(l => l.N == n.Trim())) return;
        Layers4.Add(new NativePdfLayer4 { N = n.Trim() });
        layersChanged4 = true;
        Changed?.Invoke();
    }
    public void Pick4(NativePdfMark m) {
        if (m == null) return;
        // Switches to the sheet's page first and closes any edit in progress before the selection
        // is replaced.
        if (Page != sheetPage) GoTo(sheetPage);
        FinishEdit(true);
        Sels.Clear(); Sels.Add(m);
        var r = BoxOf4(m); Show(r);
        Invalidate(); Picked?.Invoke();
    }
    public string Ref4(NativePdfMark m) => Ref(m);
    /// <summary>Write the changed statuses, the front/back order, the layers and the chest
    /// additions into the answer.</summary>
    public void Answer4(System.Text.Json.Nodes.JsonObject r, bool keep) {
        // Out4 is written even when keep is false or the markups are locked. Everything below is
        // skipped in those cases.
        if (Out4 != null) r["out4"] = Out4;
        if (!keep || Locked4) return;
        var st = new System.Text.Json.Nodes.JsonArray();
        // A markup with an Id is reported only when it is in Orig and its status differs from the
        // status there. A new markup without an Id is reported when its status is anything but
        // "Open".
        foreach (var m in Marks) if (m.Id != null ? Orig.TryGetValue(m.Id, out var o) && o.Status != m.Status : m.Status != "Open") st.Add(new System.Text.Json.Nodes.JsonObject { ["ref"] = Ref(m), ["s"] = m.Status });
        if (st.Count > 0) r["status4"] = st;
        if (zMoved4 && z4.Count > 0) {
            // One entry per front/back press, in the order of the presses.
            var srt = new System.Text.Json.Nodes.JsonArray();
            // Leaves out entries whose markup has since left Marks. Grouping on the stamp value
            // puts each press's markups together, ordered by press.
            foreach (var gr in z4.Where(kv => Marks.Contains(kv.Key)).GroupBy(kv => kv.Value).OrderBy(gr => Math.Abs(gr.Key))) {
                var ids = new System.Text.Json.Nodes.JsonArray();
                // Within a press, refs follow the current Marks order.
                foreach (var m in Marks.Where(m => gr.Any(x => ReferenceEquals(x.Key, m)))) ids.Add(Ref(m));
                srt.Add(new System.Text.Json.Nodes.JsonObject { ["refs"] = ids, ["dir"] = gr.Key > 0 ? 1 : -1 });
            }
            r["order4"] = srt;
            var zf = new System.Text.Json.Nodes.JsonArray();
            // The complete resulting order of every markup, from the first in Marks to the last.
            foreach (var m in Marks) zf.Add(Ref(m));
            r["z4"] = zf;
        }
        if (layersChanged4) { var arr = new System.Text.Json.Nodes.JsonArray(); foreach (var l in Layers4) arr.Add(new System.Text.Json.Nodes.JsonObject { ["n"] = l.N, ["on"] = l.On }); r["layers4"] = new System.Text.Json.Nodes.JsonObject { ["list"] = arr }; }
        // A copy is made by parsing the text, because a System.Text.Json node can belong to only
        // one parent.
        if (ChestAdd4.Count > 0) r["chestAdd4"] = System.Text.Json.Nodes.JsonNode.Parse(ChestAdd4.ToJsonString());
    }
    /// <summary>Every markup kind this can draw.</summary>
    static readonly HashSet<string> NativePdfMarkKinds = new() { "pen", "hl", "line", "arrow", "rect", "ellipse", "cloud", "polyline", "polygon", "text", "callbox", "stamp", "len", "poly", "area", "count", "ang", "diam", "perim", "vol", "dim", "arc" };
}
