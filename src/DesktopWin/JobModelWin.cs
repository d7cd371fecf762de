/*
 * Holds a job's data and the rules engine's priced answer, and keeps the two in step. Take swaps
 * in new data, and Reprice runs Rules.Price, times it, then copies status, edit permission and
 * display flags out of the answer and the data's ui object. Edit and QEdit change the data in
 * place and re-price before they pass a small op object to Send, so the local answer is current by
 * the time the host hears of the change. Do sends an op without re-pricing.
 */
using System.Text.Json.Nodes;

namespace DesktopWin;

/// <summary>The job data as the pages see it, plus the pricer's answer for it.</summary>
public sealed class JobModelWin
{
    public JsonObject Data = new();
    public JsonObject O = new();                 // the pricer's answer - this is what gets rendered
    /// <summary>
    /// When "ui" is missing or not an object, this returns a fresh object, and writes to it are not
    /// kept in Data.
    /// </summary>
    public JsonObject UI => Data["ui"] as JsonObject ?? new JsonObject();
    public JobRulesWin? Rules;
    public bool Ok, Can, Editable, Line = true, Dark, NoLab;
    public string Why = "";
    public string Page = "s3";                   // s3 = lines, s4 = totals
    public double PriceMs;
    public Action<JsonObject>? Send;             // anything the pages change goes up through here

    /// <summary>Re-run the pricer over the job.</summary>
    public JsonObject Reprice()
    {
        // With no Rules, only Ok and Why change, and O and the flags keep their last values.
        if (Rules == null)
        {
            Ok = false;
            Why = "the rules file is missing from this program";
            return new JsonObject { ["ok"] = false, ["why"] = Why };
        }

        var t = System.Diagnostics.Stopwatch.GetTimestamp();
        O = Rules.Price(Data);
        PriceMs = DTJs.Ms(t);
        Ok = NK.B(O["ok"]);
        Why = NK.S(O["why"]);
        // A failed price leaves Can, Editable and the display flags as they were.
        if (!Ok) return O;

        Can = NK.B(O["can"]);
        // Only a job we worked out shows editable numbers.
        Editable = Can && NK.S(Data["ed"]) == "lines";
        Dark = NK.B(UI["dark"]);
        NoLab = NK.B(UI["nl"]);
        // This stays true unless the answer holds a real boolean, so a missing value or the string
        // "no" still gives true.
        Line = O["line"] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : true;
        Page = NK.S(UI["page"]);
        // An empty page falls back to the lines page s3 when Line is set, and to the totals page
        // s4 otherwise.
        if (Page.Length == 0) Page = Line ? "s3" : "s4";
        return O;
    }

    /// <summary>Take in a job (a new one, or this one changed) and re-work it.</summary>
    public JsonObject Take(JsonObject? d) { Data = d ?? new JsonObject(); return Reprice(); }
    public string M(string k) { var s = NK.S(O["money"]?[k]); return s.Length > 0 ? s : "–"; }

    /// <summary>A number as plain text.</summary>
    public static string Plain(JsonNode? n)
    {
        // Whole values under 1e15 print with no decimal point, so 3.0 gives "3", while 2.5 gives
        // "2.5" by round-trip format.
        if (n is JsonValue v && v.TryGetValue<double>(out var d))
            return d == Math.Round(d) && Math.Abs(d) < 1e15
                 ? ((long)d).ToString(System.Globalization.CultureInfo.InvariantCulture)
                 : d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        return NK.S(n);
    }

    // --- the cut lines the manual pages edit ---

    /// <summary>The live manual lines - where the answer's numbers and the edits read from.</summary>
    private JsonArray MLines => NK.A(Data["S"]?["mlines"]);

    /// <summary>A manual line by its position, or an empty one.</summary>
    public JsonObject Src(int i) => i < MLines.Count && MLines[i] is JsonObject o ? o : new JsonObject();

    /// <summary>The fields a line takes - rate only when the job lists none for it.</summary>
    public string[] Fields(int i)
    {
        var lf = NK.A(Data["lf"]);
        return i < lf.Count ? NK.A(lf[i]).Select(NK.S).ToArray() : new[] { "rate" };
    }

    /// <summary>Change a line's number, re-work the job and send the edit up.</summary>
    public void Edit(string id, string k, string v)
    {
        // Edits apply only after a price that set Editable, and only to the first line with a
        // matching id.
        if (!Editable) return;
        var l = MLines.OfType<JsonObject>().FirstOrDefault(x => NK.S(x["id"]) == id);
        if (l == null) return;
        // A number field stores empty text as an empty string and unparsable text as 0, so "1,5"
        // becomes 0 under the invariant culture.
        l[k] = k is "qty" or "rate" or "mat" or "lab"
             ? (v.Length == 0 ? JsonValue.Create("") : JsonValue.Create(double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0.0))
             : JsonValue.Create(v);
        Reprice();
        // The raw text v is sent, not the parsed number.
        Send?.Invoke(new JsonObject { ["op"] = "edit", ["id"] = id, ["k"] = k, ["v"] = v });
    }

    /// <summary>Change one field of a question's override on the job, re-work it and send the change up.</summary>
    public void QEdit(string key, string k, string v)
    {
        // Overrides are gated on Can alone, and the qOver map and its entry are created as needed.
        if (!Can || Data["S"]?["job"] is not JsonObject job) return;
        if (job["qOver"] is not JsonObject over) { over = new JsonObject(); job["qOver"] = over; }
        if (over[key] is not JsonObject q) { q = new JsonObject(); over[key] = q; }
        var t = v.Trim();
        if (t.Length == 0) q.Remove(k);
        else q[k] = k == "desc" ? JsonValue.Create(t) : JsonValue.Create(double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0.0);
        // Removing a blank field can leave an empty entry, and such entries are dropped, so qOver
        // holds only entries that have fields.
        if (q.Count == 0) over.Remove(key);
        Reprice();
        Send?.Invoke(new JsonObject { ["op"] = "qedit", ["key"] = key, ["k"] = k, ["v"] = v });
    }

    /// <summary>Send a simple operation up.</summary>
    public void Do(string op, string? k = null, JsonNode? v = null)
    {
        var o = new JsonObject { ["op"] = op };
        if (k != null) o[k] = v;
        Send?.Invoke(o);
    }
}
