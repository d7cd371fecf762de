/*
 * Builds a drawable record of a nesting result from JSON. The constructor reads the header, the
 * totals, the colours and an optional edit block. AddSheet is then called once per sheet, and each
 * call appends to Sheets, so call order sets each sheet's index. Each sheet's parts, offcut
 * rectangles and two base64-packed double streams (part outlines and cutting moves) are decoded
 * into geometry. Missing or mistyped values fall back to defaults through Str, Num and Bool, which
 * swallow exceptions. Text helpers format measurements, and Op and PickInfo build JSON messages
 * that carry sheet and part fields only for in-range indices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace DesktopWin;

public sealed class NativeNestData
{
  public readonly string Name;
  public readonly int Count;
  public readonly int Cur;
  public readonly bool CutPath;
  public int Mem0;
  public int TotSheets, Pieces;
  public double SheetKg, PartKg, Used, Util;

  public bool Edit, Cut, CanCut;
  public double Gap, Margin;
  public int Undo, Redo, UsedPct, Locks;
  public string KgText = "", Rack = "";

  public Color CSheet, CEdge, CPart, CPick, CStroke;
  public Color CRem, CLead, CJoint, CTravel, CCommon, COrder, CText;

  // timestamp taken when the record is constructed from the received JSON.
  public readonly long T0 = Stopwatch.GetTimestamp();

  public readonly List<NNSheet> Sheets = new();

  /// <summary>
  /// Strings are returned as they are, but any other JSON kind comes back as its JSON text, so a
  /// numeric 5 becomes "5"; a null node or a failed read gives d.
  /// </summary>
  private static string Str(JsonNode n, string d) { try { return n == null ? d : n.GetValueKind() == System.Text.Json.JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString(); } catch { return d; } }
  /// <summary>
  /// Any node that cannot be read as a double yields d instead of throwing, so a bad value silently
  /// takes the field's default.
  /// </summary>
  private static double Num(JsonNode n, double d) { try { return n == null ? d : n.GetValue<double>(); } catch { return d; } }
  private static bool Bool(JsonNode n, bool d) { try { return n == null ? d : n.GetValue<bool>(); } catch { return d; } }

  public NativeNestData(JsonNode o, int mem0)
  {
    Mem0 = mem0;
    Name = Str(o["name"], "DrivenNest");
    // Str only defaults when the node is missing, so an explicitly empty name needs this second
    // check.
    if (Name.Length == 0) Name = "DrivenNest";
    // The casts truncate toward zero, so 2.9 becomes 2; Count and Cur are never checked against
    // Sheets.
    Count = (int)Num(o["sheets"], 0);
    Cur = (int)Num(o["cur"], 0);
    CutPath = Bool(o["cutPath"], false);

    // When "totals" is absent, t is null, the ?[] lookups yield null, and every total becomes 0.
    var t = o["totals"];
    TotSheets = (int)Num(t?["sheets"], 0);
    Pieces = (int)Num(t?["pieces"], 0);
    SheetKg = Num(t?["sheetKg"], 0);
    PartKg = Num(t?["partKg"], 0);
    Used = Num(t?["used"], 0);
    Util = Num(t?["util"], 0);

    var cs = o["colours"];
    CSheet = asn("sheet", "#20262C"); CEdge = asn("edge", "#4A5560"); CPart = asn("part", "#2F7FD0");
    CPick = asn("pick", "#39B54A"); CStroke = asn("stroke", "#111417"); CRem = asn("rem", "#39B54A");
    CLead = asn("lead", "#FFD60A"); CJoint = asn("joint", "#E53935"); CTravel = asn("travel", "#4DA3FF");
    CCommon = asn("common", "#3FD0E0"); COrder = asn("order", "#FFD60A"); CText = asn("text", "#E6EBF0");
    // This captures cs; when "colours" is missing, every colour takes its default hex, which
    // ParseColor always accepts.
    Color asn(string k, string d) => ParseColor(Str(cs?[k], d));

    var ed = o["edit"];
    // Edit becomes true only for a JSON object; otherwise every edit field keeps its zero or empty
    // value, so Gap is 0 there, not 10.
    if (ed != null && ed.GetValueKind() == System.Text.Json.JsonValueKind.Object)
    {
      Edit = true;
      Gap = Num(ed["gap"], 10); Margin = Num(ed["margin"], 0);
      Undo = (int)Num(ed["undo"], 0); Redo = (int)Num(ed["redo"], 0);
      Cut = Bool(ed["cut"], false); CanCut = Bool(ed["canCut"], false);
      UsedPct = (int)Num(ed["usedPct"], 0); Locks = (int)Num(ed["locks"], 0);
      KgText = Str(ed["kg"], ""); Rack = Str(ed["rack"], "");
    }
  }

  /// <summary>Parses a CSS-style colour string (#rgb, #rrggbb, rgb(), rgba()).</summary>
  public static Color ParseColor(string s0)
  {
    string s = (s0 ?? "").Trim().ToLowerInvariant();
    if (s.StartsWith("#"))
    {
      string h = s.Substring(1);
      // Each short-form digit is doubled, so "#abc" becomes "aabbcc".
      if (h.Length == 3) h = new string(new[] { h[0], h[0], h[1], h[1], h[2], h[2] });
      // For example, "#2f7fd0" gives red 47, green 127 and blue 208. Lengths other than 3 or 6
      // fall through to grey.
      if (h.Length == 6 && int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hex))
        return Color.FromArgb(255, (hex >> 16) & 255, (hex >> 8) & 255, hex & 255);
    }
    if (s.StartsWith("rgb"))
    {
      int a = s.IndexOf('('), b = s.LastIndexOf(')');
      if (a >= 0 && b > a)
      {
        // This takes the text between the first '(' and the last ')' and splits it on commas; a
        // piece that fails to parse counts as 0. The "rgb" prefix test also matches "rgba".
        var p = s.Substring(a + 1, b - a - 1).Split(',').Select(x => double.TryParse(x.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0).ToArray();
        // Alpha is a 0..1 fraction scaled by 255, and it is opaque when absent; rgba(255,0,0,0.5)
        // gives 127.5, which rounds to 128. Fewer than three values falls through to grey.
        if (p.Length >= 3) return Color.FromArgb(Cl((p.Length > 3 ? p[3] : 1) * 255), Cl(p[0]), Cl(p[1]), Cl(p[2]));
      }
    }
    return Color.FromArgb(255, 153, 153, 153); // unparseable falls back to grey
  }

  static int Cl(double v) => (int)Math.Round(Math.Max(0, Math.Min(255, v)));

  /// <summary>Base64 of packed doubles -> double[] (little-endian float64).</summary>
  public static double[] Doubles(string b64)
  {
    if (string.IsNullOrEmpty(b64)) return Array.Empty<double>();
    byte[] bytes;
    try { bytes = Convert.FromBase64String(b64); } catch { return Array.Empty<double>(); }
    // Trailing bytes short of a full double are ignored, so 20 bytes give 2 values.
    int n = bytes.Length / 8;
    var d = new double[n];
    // On big-endian hosts each 8-byte group is reversed in place before conversion.
    if (BitConverter.IsLittleEndian) Buffer.BlockCopy(bytes, 0, d, 0, n * 8);
    else for (int i = 0; i < n; i++) { Array.Reverse(bytes, i * 8, 8); d[i] = BitConverter.ToDouble(bytes, i * 8); }
    return d;
  }

  /// <summary>
  /// This clamps to ±1e9 and maps NaN or infinity to -1, which every tag and index check below then
  /// rejects.
  /// </summary>
  static int I(double v) => double.IsFinite(v) ? (int)Math.Max(-1e9, Math.Min(1e9, v)) : -1;

  public NNSheet AddSheet(JsonNode o)
  {
    // W, L, Of and N are forced to at least 1, and Index is this sheet's position in Sheets.
    var s = new NNSheet
    {
      Index = Sheets.Count, W = Math.Max(1, Num(o["w"], 1000)), L = Math.Max(1, Num(o["l"], 1000)),
      Thk = Num(o["thk"], 0), Mat = Str(o["mat"], ""), Grade = Str(o["grade"], ""),
      Of = Math.Max(1, (int)Num(o["of"], 1)), N = Math.Max(1, (int)Num(o["n"], 1)), Util = Num(o["util"], 0),
      Gk = Str(o["gk"], ""), Si = (int)Num(o["si"], 0), GUtil = (int)Num(o["gutil"], 0),
      Last = Bool(o["last"], false), Hand = Bool(o["hand"], false)
    };
    // The default label is one-based, so the first sheet is "Sheet 1".
    s.Label = Str(o["label"], $"Sheet {s.Index + 1}");

    var parts = o["parts"] as JsonArray;
    if (parts != null) foreach (JsonNode pn in parts)
    {
      // Null entries are skipped, so the part indices in the geometry stream refer to positions
      // after skipping.
      if (pn == null) continue;
      var p = new NNPart
      {
        Mark = Str(pn["mark"], ""), Id = Str(pn["id"], ""), Qty = (int)Num(pn["qty"], 0), K = (int)Num(pn["k"], 0),
        Rot = Num(pn["rot"], 0), Mir = Bool(pn["mir"], false), Me = Bool(pn["me"], false),
        W = Num(pn["w"], 0), L = Num(pn["l"], 0), Bw = Num(pn["bw"], 0), Bl = Num(pn["bl"], 0), X = Num(pn["x"], 0), Y = Num(pn["y"], 0),
        R = Bool(pn["r"], false), Lock = Bool(pn["lock"], false),
        Box = pn["box"] is JsonArray b && b.Count >= 4 ? new[] { Num(b[0], 0), Num(b[1], 0), Num(b[2], 0), Num(b[3], 0) } : null
      };
      s.Parts.Add(p);
    }

    var rem = o["rem"];
    if (rem != null && rem.GetValueKind() == System.Text.Json.JsonValueKind.Object)
    {
      s.RemText = Str(rem["text"], ""); s.RemRack = Str(rem["rack"], "");
      if (rem["rects"] is JsonArray ra) foreach (JsonNode rn in ra)
      {
        // Rectangles with fewer than four numbers are dropped; extra numbers are ignored.
        if (rn is JsonArray q && q.Count >= 4) s.RemRects.Add(new[] { Num(q[0], 0), Num(q[1], 0), Num(q[2], 0), Num(q[3], 0) });
      }
    }

    // part geometry stream: loops extend the part's bounds x0/y0/x1/y1; records
    // are kept only for a part index that exists on this sheet.
    var g = Doubles(Str(o["g"], ""));
    // Each geometry record starts with a tag and a part index k.
    int gi = 0, ng = s.Parts.Count;
    while (gi + 2 <= g.Length)
    {
      int tag = I(g[gi]), k = I(g[gi + 1]);
      gi += 2;
      var part = k >= 0 && k < ng ? s.Parts[k] : null;
      // Tag 1 is an outline: a point count n followed by n x,y pairs.
      if (tag == 1)
      {
        if (gi >= g.Length) break;
        int n = I(g[gi]); gi++;
        // A bad count stops parsing of the whole stream, but records read before it are kept.
        if (n < 0 || gi + 2 * n > g.Length) break;
        // Loops under three points or for an unknown part are skipped, yet gi still advances past
        // their data.
        if (part != null && n >= 3)
        {
          var loop = new double[2 * n];
          Array.Copy(g, gi, loop, 0, 2 * n);
          part.Loops.Add(loop);
          for (int i = 0; i < n; i++)
          {
            double lx = loop[2 * i], ly = loop[2 * i + 1];
            // While X0 is NaN, the first point seeds all four bounds.
            if (double.IsNaN(part.X0)) { part.X0 = part.X1 = lx; part.Y0 = part.Y1 = ly; }
            else { part.X0 = Math.Min(part.X0, lx); part.Y0 = Math.Min(part.Y0, ly); part.X1 = Math.Max(part.X1, lx); part.Y1 = Math.Max(part.Y1, ly); }
          }
        }
        gi += 2 * n;
      }
      else if (tag == 2 || tag == 3 || tag == 4)
      {
        // Tag 2 carries 3 values, tag 3 carries 5 and tag 4 carries 4. The tag is stored first, so
        // a tag-2 record becomes [2,a,b,c].
        int need = tag == 3 ? 5 : tag == 2 ? 3 : 4;
        if (gi + need > g.Length) break;
        if (part != null) { var st = new double[need + 1]; st[0] = tag; Array.Copy(g, gi, st, 1, need); part.Strokes.Add(st); }
        gi += need;
      }
      else break;
    }

    // cutting path stream: leads, joints, order marks, travel moves and common cuts.
    var c = Doubles(Str(o["cp"], ""));
    int ci = 0;
    // Poly reads a count and then that many pairs. It returns null on a bad or overrunning count,
    // which ends the loop below.
    double[] Poly()
    {
      if (ci >= c.Length) return null;
      int n = I(c[ci++]);
      if (n < 0 || ci + 2 * n > c.Length) return null;
      var xy = new double[2 * n];
      Array.Copy(c, ci, xy, 0, 2 * n);
      ci += 2 * n;
      return xy;
    }
    // This stream has no part index. Tag 1 is a lead polyline, 2 a joint (x,y), 3 an order mark of
    // three values, 4 a travel move of four values and 5 a common-cut polyline; any other tag
    // stops parsing.
    while (ci < c.Length)
    {
      int tag = I(c[ci++]);
      if (tag == 1) { var xy = Poly(); if (xy == null) break; s.Leads.Add(xy); }
      else if (tag == 2) { if (ci + 2 > c.Length) break; s.Joints.Add(new[] { c[ci], c[ci + 1] }); ci += 2; }
      else if (tag == 3) { if (ci + 3 > c.Length) break; s.Orders.Add(new[] { c[ci], c[ci + 1], c[ci + 2] }); ci += 3; }
      else if (tag == 4) { if (ci + 4 > c.Length) break; s.Travels.Add(new[] { c[ci], c[ci + 1], c[ci + 2], c[ci + 3] }); ci += 4; }
      else if (tag == 5) { var xy = Poly(); if (xy == null) break; s.Common.Add(xy); }
      else break;
    }

    Sheets.Add(s);
    return s;
  }

  // report text, formatted with the invariant culture.
  public static string Mm(double v) => Math.Abs(v - Math.Round(v)) < 0.05 ? Math.Round(v).ToString("#,0", CultureInfo.InvariantCulture) : v.ToString("#,0.#", CultureInfo.InvariantCulture);
  /// <summary>
  /// Mm prints whole numbers when the value is within 0.05 of one, so 1199.97 becomes "1,200";
  /// otherwise it keeps one decimal, so 12.34 becomes "12.3". The rotation suffix appears only for
  /// a nonzero Rot.
  /// </summary>
  public static string HoverLine(NNPart p) => $"{p.Mark} · {Mm(p.W)} × {Mm(p.L)} mm · {p.K} of {p.Qty}" + (p.Rot != 0 ? " · turned " + Mm(p.Rot) + "°" : "");
  /// <summary>
  /// The kg segment is left out when KgText is empty.
  /// </summary>
  public static string Figures(NativeNestData d, NNSheet s) => $"{Mm(s.Thk)} mm sheets {s.GUtil}%" + (d.KgText.Length > 0 ? " · " + d.KgText + " kg" : "") + $" · {d.UsedPct}% used";

  /// <summary>Builds an edit operation message for the given sheet and part.</summary>
  public JsonObject Op(string op, int s, int i)
  {
    var o = new JsonObject { ["op"] = op };
    // Sheet is added only when it is in range, and part and mark only when the part is also in
    // range, so an out-of-range part still yields the sheet.
    if (s >= 0 && s < Sheets.Count) { o["sheet"] = s; if (i >= 0 && i < Sheets[s].Parts.Count) { o["part"] = i; o["mark"] = Sheets[s].Parts[i].Mark; } }
    return o;
  }

  /// <summary>Pick result for a part, or null when the indices are out of range.</summary>
  public JsonObject PickInfo(int sheet, int part)
  {
    // Every index is checked before use, so a bad pick returns null rather than throwing.
    if (sheet < 0 || sheet >= Sheets.Count || part < 0 || part >= Sheets[sheet].Parts.Count) return null;
    var p = Sheets[sheet].Parts[part];
    return new JsonObject { ["sheet"] = sheet, ["part"] = part, ["mark"] = p.Mark, ["id"] = p.Id };
  }
}
