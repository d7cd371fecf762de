// Native mark record: parsed from and written back to the JSON mark objects
// exchanged with the WebView, plus cloning and field-level diffs.
using System.Globalization;
using System.Text.Json.Nodes;

namespace DesktopWin;

/// <summary>
/// One drawn mark. Fields mirror the JSON keys read by From0 and written by Json, and the initial
/// values (color, width 2, status "Open", opacity 1) match the defaults From0 applies when a key is
/// absent.
/// </summary>
internal sealed class NativePdfMark
{
  public string Id;
  public string K;
  public string Color = "#E53935";
  public double W = 2;
  public string Fill;
  public double? FillOp;
  public string Dash;
  public string Text;
  public double Fs;
  public string Item;
  public bool Meas;
  public string Subject;
  public string Status = "Open";
  public string Author;
  public long At;
  public string Grp;

  // Slope label → "slope1570".
  public string SlopeKind;
  /// <summary>
  /// NaN means "not set" for the three slope numbers; SameNum treats two NaNs as equal, so unset
  /// values never show up as changes in Diff.
  /// </summary>
  public double SlopeV = double.NaN;
  public double SlopeRise = double.NaN;
  public double SlopeRun = double.NaN;

  public string Am;
  public string Comment;
  public string Src;
  public string Nid;
  public string How;
  public bool Next;
  /// <summary>
  /// Ls and Hatch keep a JSON object as raw text and are parsed again on write; Diff compares them
  /// as plain strings.
  /// </summary>
  public string Ls;
  public string Hatch;
  public string Ml;
  public double Round;
  public double H;
  public double Depth;
  public bool Cloudy;
  public string TColor;
  public int N;
  public double Op = 1;

  // "chest4".
  public string Chest;

  // "cap1570".
  public string[] Caps;

  public string Link;

  public bool Applied;

  /// <summary>
  /// Each entry is an [x, y] pair; From0 returns null when the list ends up empty.
  /// </summary>
  public List<double[]> Pts = new();

  /// <summary>
  /// Builds a new array on every call, but the inner point arrays are the same ones held in Pts.
  /// </summary>
  public double[][] P => Pts.ToArray();

  /// <summary>
  /// Display subject written by Json for each kind; a kind missing from this table gets no subject
  /// unless the arc rule applies.
  /// </summary>
  static readonly Dictionary<string, string> Subjects = new()
  {
    ["pen"] = "Pen", ["hl"] = "Highlight", ["line"] = "Line",
    ["arrow"] = "Arrow", ["rect"] = "Rectangle", ["ellipse"] = "Ellipse",
    ["cloud"] = "Cloud", ["text"] = "Text", ["callbox"] = "Callout",
    ["stamp"] = "Stamp", ["len"] = "Length", ["poly"] = "Polylength",
    ["area"] = "Area", ["count"] = "Count", ["ang"] = "Angle",
    ["diam"] = "Diameter", ["perim"] = "Perimeter", ["vol"] = "Volume",
    ["dim"] = "Dimension", ["arc"] = "Arc"
  };

  /// <summary>
  /// MemberwiseClone shares reference fields, so Pts and each point, plus Caps, are copied to keep
  /// edits to the copy away from the original; strings need no copy because they cannot change.
  /// </summary>
  public NativePdfMark Clone()
  {
    var copy = (NativePdfMark)MemberwiseClone();
    copy.Pts = Pts.Select(p => (double[])p.Clone()).ToList();
    copy.Caps = Caps == null ? null : (string[])Caps.Clone();
    return copy;
  }

  /// <summary>
  /// Reads a number, or a number written as text using the invariant culture; anything else gives
  /// d. For example {"w":"3"} yields 3, while {"w":true} yields the default 2.
  /// </summary>
  static double D(JsonNode n, double d)
  {
    try { return n == null ? d : n.GetValue<double>(); }
    catch
    {
      try { return double.Parse(n.ToString(), CultureInfo.InvariantCulture); }
      catch { return d; }
    }
  }

  /// <summary>
  /// A value that is not a string falls back to its text form, so {"id":7} yields "7".
  /// </summary>
  static string Str(JsonNode n)
  {
    try { return n == null ? null : n.GetValue<string>(); }
    catch { return n?.ToString(); }
  }

  /// <summary>
  /// Returns null for null input, a missing or empty kind, or no usable points. Entries in pts with
  /// fewer than two items are skipped and extra items are ignored, so [[1,2,9],[5]] keeps only
  /// (1,2).
  /// </summary>
  public static NativePdfMark From0(JsonNode o)
  {
    if (o == null) return null;
    var m = new NativePdfMark { Id = Str(o["id"]), K = Str(o["k"]) };
    m.Color = Str(o["color"]) ?? "#E53935";
    m.W = D(o["w"], 2);
    m.Fill = Str(o["fill"]);
    m.Dash = Str(o["dash"]);
    m.Text = Str(o["text"]);
    m.Item = Str(o["item"]);
    m.Subject = Str(o["subject"]);
    m.Author = Str(o["author"]);
    m.Status = Str(o["status"]) ?? "Open";
    m.Fs = D(o["fs"], 0);
    // Only a JSON boolean true counts; the string "true" leaves Meas false.
    m.Meas = o["meas"] is JsonValue mv && mv.TryGetValue<bool>(out var meas) && meas;
    // FillOp stays null when the key is absent; a key that is present but unreadable gives 0.25.
    if (o["fillOp"] != null) m.FillOp = D(o["fillOp"], 0.25);
    // The cast truncates toward zero, so 1.9 becomes 1.
    try { m.At = (long)D(o["at"], 0); } catch {}
    m.Grp = Str(o["grp"]);
    m.Am = Str(o["am1570"]);
    m.Comment = Str(o["comment"]);
    m.H = D(o["h1570"], 0);
    m.Depth = D(o["depth"], 0);
    // Slope data is read only when it is an object; a number missing from it stays NaN.
    if (o["slope1570"] is JsonObject slope)
    {
      m.SlopeKind = Str(slope["kind"]);
      m.SlopeV = D(slope["v"], double.NaN);
      m.SlopeRise = D(slope["rise"], double.NaN);
      m.SlopeRun = D(slope["run"], double.NaN);
    }
    // Null entries become "", which keeps the array length and positions.
    if (o["cap1570"] is JsonArray caps) m.Caps = caps.Select(x => Str(x) ?? "").ToArray();
    if (o["ls1570"] is JsonObject ls) m.Ls = ls.ToJsonString();
    if (o["hatch1570"] is JsonObject hatch) m.Hatch = hatch.ToJsonString();
    m.Ml = Str(o["ml1570"]);
    m.Round = D(o["round1570"], 0);
    if (o["pts"] is JsonArray pts)
      foreach (var node in pts)
        if (node is JsonArray pt && pt.Count >= 2)
          m.Pts.Add(new[] { D(pt[0], 0), D(pt[1], 0) });
    if (string.IsNullOrEmpty(m.K) || m.Pts.Count == 0) return null;
    return m;
  }

  public static NativePdfMark From(JsonNode o) => From0(o);

  static JsonArray PtsJson(List<double[]> P)
  {
    var arr = new JsonArray();
    foreach (var p in P) arr.Add(new JsonArray(p[0], p[1]));
    return arr;
  }

  public bool HasSlope { get => !string.IsNullOrEmpty(SlopeKind); }

  /// <summary>
  /// The "rise" kind writes rise and run; every other kind writes v only; unset numbers are left
  /// out. Null when no kind is set,
  /// which Diff sends to clear the slope.
  /// </summary>
  public System.Text.Json.Nodes.JsonNode SlopeJson()
  {
    if (!HasSlope) return null;
    var o = new System.Text.Json.Nodes.JsonObject { ["kind"] = SlopeKind };
    if (SlopeKind == "rise")
    {
      if (!double.IsNaN(SlopeRise)) o["rise"] = SlopeRise;
      if (!double.IsNaN(SlopeRun)) o["run"] = SlopeRun;
    }
    else if (!double.IsNaN(SlopeV)) o["v"] = SlopeV;
    return o;
  }

  JsonArray CapsJson()
  {
    var arr = new JsonArray();
    foreach (var c in Caps) arr.Add(c);
    return arr;
  }

  /// <summary>
  /// Always writes author (taken from the argument, not the Author field), timestamp, status,
  /// color, width, kind and points. Optional keys appear only with non-default values, so "none"
  /// fill and "solid" dash are left out.
  /// </summary>
  public JsonObject Json(string author)
  {
    var o = new JsonObject
    {
      ["author"] = author, ["at"] = At, ["status"] = Status, ["native"] = "windows",
      ["color"] = Color, ["w"] = W, ["k"] = K, ["pts"] = PtsJson(Pts)
    };
    // An arc with Am gets "Arc length" when Am is "arc" and "Radius" otherwise; an arc without Am
    // gets "Arc" from the table.
    if (K == "arc" && Am != null) o["subject"] = Am == "arc" ? "Arc length" : "Radius";
    else if (Subjects.TryGetValue(K, out var subject)) o["subject"] = subject;
    // These kinds always carry text, using "" for null; dim carries it only when it is non-empty.
    if (K == "text" || K == "callbox" || K == "stamp") o["text"] = Text ?? "";
    if (K == "dim" && !string.IsNullOrEmpty(Text)) o["text"] = Text;
    if (K == "text" || K == "callbox" || K == "dim") o["fs"] = Fs;
    if (!string.IsNullOrEmpty(Fill) && Fill != "none")
    {
      o["fill"] = Fill;
      if (FillOp.HasValue) o["fillOp"] = FillOp.Value;
    }
    if (!string.IsNullOrEmpty(Dash) && Dash != "solid") o["dash"] = Dash;
    if (Meas)
    {
      o["meas"] = true;
      if (!string.IsNullOrEmpty(Item)) o["item"] = Item;
    }
    if (!string.IsNullOrEmpty(Grp)) o["grp"] = Grp;
    if (H > 0) o["h1570"] = H;
    var slope = SlopeJson();
    if (slope != null) o["slope1570"] = slope;
    if (Caps != null && Caps.Length != 0) o["cap1570"] = CapsJson();
    // Depth is written for every vol mark, even when it is 0.
    if (K == "vol") o["depth"] = Depth;
    if (K == "arc" && Am != null) o["am1570"] = Am;
    // JsonNode.Parse throws if the stored text is not valid JSON; text stored by From0 comes from
    // ToJsonString.
    if (Ls != null) o["ls1570"] = JsonNode.Parse(Ls);
    if (Hatch != null) o["hatch1570"] = JsonNode.Parse(Hatch);
    if (!string.IsNullOrEmpty(Ml)) o["ml1570"] = Ml;
    if (Round > 0) o["round1570"] = Round;
    if (Chest != null) o["chest4"] = Chest;
    if (Nid != null) o["nid1712"] = Nid;
    // The provenance keys go out only together with Src, and How defaults to "dup".
    if (Src != null)
    {
      o["from1712"] = Src;
      o["how1712"] = How ?? "dup";
      if (Next) o["next1712"] = true;
    }
    return o;
  }

  /// <summary>
  /// Null and empty count as the same caps; otherwise both arrays must match item by item, in
  /// order.
  /// </summary>
  static bool SameCaps(string[] a, string[] b)
  {
    if (a != null && a.Length != 0) return b != null && a.SequenceEqual(b);
    return b == null || b.Length == 0;
  }

  static bool SameNum(double a, double b) => a == b || (double.IsNaN(a) && double.IsNaN(b));

  // Changed fields only, keyed by id; null when nothing changed.
  public JsonObject Diff(NativePdfMark was)
  {
    var d = new JsonObject();
    bool changed = false;
    // Points are compared exactly and in order; any difference sends the whole list again.
    bool samePts = was.Pts.Count == Pts.Count
      && Pts.Select((p, i) => p[0] == was.Pts[i][0] && p[1] == was.Pts[i][1]).All(x => x);
    if (!samePts) { d["pts"] = PtsJson(Pts); changed = true; }
    if (K != was.K) { d["k"] = K; changed = true; }
    if (Color != was.Color) { d["color"] = Color; changed = true; }
    if (W != was.W) { d["w"] = W; changed = true; }
    // Null and "none" count as the same fill, and a cleared fill is sent as "none" rather than
    // null.
    if ((Fill ?? "none") != (was.Fill ?? "none")) { d["fill"] = Fill ?? "none"; changed = true; }
    if (FillOp != was.FillOp && FillOp.HasValue) { d["fillOp"] = FillOp.Value; changed = true; }
    if ((Dash ?? "solid") != (was.Dash ?? "solid")) { d["dash"] = Dash ?? "solid"; changed = true; }
    if ((Text ?? "") != (was.Text ?? ""))
    {
      // A dim mark whose text is cleared sends null so the label is removed; other kinds send "".
      d["text"] = K == "dim" && string.IsNullOrEmpty(Text) ? null : (Text ?? "");
      changed = true;
    }
    if (Fs != was.Fs) { d["fs"] = Fs; changed = true; }
    if ((Grp ?? "") != (was.Grp ?? "")) { d["grp"] = string.IsNullOrEmpty(Grp) ? null : Grp; changed = true; }
    // A height of 0 or less is sent as null, which matches Json leaving h1570 out.
    if (H != was.H) { d["h1570"] = H > 0 ? (JsonNode)H : null; changed = true; }
    if ((SlopeKind ?? "") != (was.SlopeKind ?? "") || !SameNum(SlopeV, was.SlopeV)
        || !SameNum(SlopeRise, was.SlopeRise) || !SameNum(SlopeRun, was.SlopeRun))
    {
      d["slope1570"] = SlopeJson();
      changed = true;
    }
    if (!SameCaps(Caps, was.Caps))
    {
      d["cap1570"] = Caps == null || Caps.Length == 0 ? null : CapsJson();
      changed = true;
    }
    if (Ls != was.Ls) { d["ls1570"] = Ls == null ? null : JsonNode.Parse(Ls); changed = true; }
    if (Hatch != was.Hatch) { d["hatch1570"] = Hatch == null ? null : JsonNode.Parse(Hatch); changed = true; }
    if ((Ml ?? "") != (was.Ml ?? "")) { d["ml1570"] = string.IsNullOrEmpty(Ml) ? null : Ml; changed = true; }
    if (Round != was.Round) { d["round1570"] = Round > 0 ? (JsonNode)Round : null; changed = true; }
    // When nothing changed the result is null. Otherwise the id is added last so the receiver can
    // find the mark.
    if (!changed) return null;
    d["id"] = Id;
    return d;
  }
}
