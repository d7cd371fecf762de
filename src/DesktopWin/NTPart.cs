/*
 * Parses the machine's JSON description of a part into plain objects and supplies the geometry and
 * text rules the inspector draws with. NTPart.Parse is the entry point: it reads identity and
 * sizes, builds features with a marker-to-feature index, then hands the "flat" and "edit"
 * sub-objects to NTFlat.Parse and NTEdit.Parse, which in turn builds each owner's NTField list.
 * NTFlatMath stacks the unrolled faces as rows in a fixed boardspace. NTEditMath turns a
 * boardspace point back into part coordinates using the same X0 and scale k, then formats readouts
 * and measures. Drawing and hit-testing should both take their rows from Layout so they agree on
 * where things are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
#nullable enable
namespace DesktopWin;

/// <summary>One row of the inspector: a feature's name, the one size that
/// matters, and the place it lives — with every id the canvas and the
/// checks put on the same thing gathered to it.</summary>
sealed class NTFeature
{
    public string Id = "", Kind = "", Name = "", Size = "", At = "";
    /// <summary>
    /// Every id that refers to this feature; NTPart.Parse also writes each one into the part's
    /// ByMarker index.
    /// </summary>
    public List<string> Markers = new();
    public string Line => Name + "  " + Size;
    public string Full => $"{Name}: {Size} · {At}";
}

/// <summary>One hole in a face, in the same boardspace as its face.</summary>
sealed class NTHole
{
    public string F = "", Shape = "round";
    /// <summary>
    /// Z is the position along the part and Val the position across the face's VMin..VMax band,
    /// which HoleBox maps to boardspace; Dia defaults to 10 when parsed, and Len only widens shapes
    /// that are not round.
    /// </summary>
    public double Z, Val, Dia, Len;
    public bool Off, Hid;
}

/// <summary>A face of the body: its outline, its holes on itself.</summary>
sealed class NTFace
{
    public string Key = "", Name = "";
    /// <summary>
    /// VMin and VMax bound the face's across band; Layout uses their difference as the row's span,
    /// never less than 1.
    /// </summary>
    public double VMin, VMax, EdgeTop, EdgeBot, RunA, RunB;
    /// <summary>
    /// Coordinates in a flat array read in triples; Parse drops any trailing partial triple.
    /// </summary>
    public double[] Pts = Array.Empty<double>();
    public List<NTHole> Holes = new();
}

/// <summary>The unrolled body: a fixed boardspace, faces placed along it in
/// listed order (each longitudinally scaled to the same millimetre size and
/// height scaled to a readable proportion), and whether the part is a cut
/// rectangle rather than one that rolls.</summary>
sealed class NTFlat
{
    /// <summary>
    /// Length along the part, at least 1 after parsing; Layout divides 880 by it to get the scale.
    /// </summary>
    public double L;
    public bool Cut;
    public List<NTFace> Faces = new();

    /// <summary>Unrolled body geometry; no geometry returns null.</summary>
    public static NTFlat? Parse(JsonNode? o)
    {
        // Returns null for a non-object, or for a missing or empty faces array.
        if (o is not JsonObject || o["faces"] is not JsonArray fs || fs.Count == 0) return null;
        // L is floored at 1 so Layout's 880 / L can never divide by zero or go negative.
        var d = new NTFlat { L = Math.Max(1, N3J.Num(o["L"]) ?? 1), Cut = N3J.Bool(o["cut"]) == true };
        foreach (var n in fs)
        {
            if (n is not JsonObject fo) continue;
            var f = new NTFace
            {
                Key = N3J.Str(fo["key"]) ?? "", Name = N3J.Str(fo["name"]) ?? "",
                VMin = N3J.Num(fo["vmin"]) ?? 0, VMax = N3J.Num(fo["vmax"]) ?? 1,
                EdgeTop = N3J.Num(fo["edgeTop"]) ?? 0, EdgeBot = N3J.Num(fo["edgeBot"]) ?? 0,
                RunA = N3J.Num(fo["runA"]) ?? 0, RunB = N3J.Num(fo["runB"]) ?? 0,
                Pts = fo["pts"] is JsonArray p ? p.Select(v => N3J.Num(v) ?? 0).ToArray() : Array.Empty<double>(),
            };
            // Example: 8 numbers become 6, dropping the last two, so readers stepping by threes
            // stay in bounds.
            if (f.Pts.Length % 3 != 0) f.Pts = f.Pts.Take(f.Pts.Length - f.Pts.Length % 3).ToArray();
            foreach (var h in fo["holes"] as JsonArray ?? new JsonArray())
                f.Holes.Add(new NTHole { F = N3J.Str(h?["f"]) ?? "", Z = N3J.Num(h?["z"]) ?? 0,
                    Val = N3J.Num(h?["val"]) ?? 0, Dia = N3J.Num(h?["dia"]) ?? 10,
                    Len = N3J.Num(h?["len"]) ?? 0, Shape = N3J.Str(h?["shape"]) ?? "round",
                    Off = N3J.Bool(h?["off"]) == true, Hid = N3J.Bool(h?["hid"]) == true });
            d.Faces.Add(f);
        }
        // If every entry was skipped as a non-object the list is empty and null is returned, so
        // callers only need to test for null.
        return d.Faces.Count > 0 ? d : null;
    }
}

/// <summary>Boardspace placement of an unrolled body; one function shared by draw and hit-test.</summary>
static class NTFlatMath
{
    /// <summary>
    /// X0 is the boardspace x where z = 0, and Gap is the vertical space between face rows.
    /// </summary>
    public const double W = 1000, X0 = 60, Gap = 58;

    public static (List<(NTFace F, double Y, double H, double Span)> Rows, double K, double Height)
        Layout(NTFlat d)
    {
        var rows = new List<(NTFace, double, double, double)>();
        // k maps the full length L onto 880 units, so z = L lands at X0 + 880 = 940, inside W.
        // Rows start at y = 30.
        double k = 880 / d.L, y = 30;
        foreach (var f in d.Faces)
        {
            double span = Math.Max(1, f.VMax - f.VMin);
            // Row height is span * k clamped to 34..150. Example: L = 2200 gives k = 0.4; span 100
            // gives 40, but span 500 gives 200, clamped to 150, so that row's across scale differs
            // from its along scale.
            double h = Math.Max(34, Math.Min(150, span * k));
            rows.Add((f, y, h, span));
            y += h + Gap;
        }
        // The total height is the bottom of the last row plus one Gap plus 4.
        return (rows, k, y + 4);
    }

    /// <summary>One hole's boardspace start and size — the single place the
    /// draw loop and the hit-test agree on where a hole is.</summary>
    public static (double X, double Y, double RX, double RY) HoleBox(
        NTHole h, double y, double rh, double span, NTFace f, double k)
    {
        // VMax sits at the row's top and VMin at its bottom. Example: VMax 100, span 100, rh 40,
        // Val 75 gives hy = y + 10.
        double hx = X0 + h.Z * k, hy = y + (f.VMax - h.Val) / span * rh;
        // The radii use the row's own across scale rh / span, so a round hole can draw as an
        // ellipse; the 2.5 minimum keeps tiny holes visible and hittable.
        double rx = Math.Max(2.5, h.Dia / 2 * k), ry = Math.Max(2.5, h.Dia / 2 / span * rh);
        // For a non-round shape the half width is at least half of Len, or half of 20 when Len is
        // not positive; with k = 0.4 and Len 0, rx is at least 4.
        if (h.Shape != "round") rx = Math.Max(rx, (h.Len > 0 ? h.Len : 20) * k / 2);
        return (hx, hy, rx, ry);
    }
}

/// <summary>One editable field a tool carries — the few the platform gives
/// it and the ones its kind invents (a drilling's depth, HSS's taper),
/// naming the argument it sets on whatever the operation creates.</summary>
sealed class NTField
{
    /// <summary>
    /// F names the owner and falls back to the owner key it was filed under; Type decides whether
    /// Str or On carries the value.
    /// </summary>
    public string F = "", K = "", Label = "", Type = "num", Str = "";
    public bool On, Dis;
    public List<(string V, string L)> Opts = new();

    /// <summary>Editable fields delivered by the machine for the selected tool.</summary>
    public static NTField Parse(JsonNode? o, string owner)
    {
        // Opts entries that are not arrays of at least two items are skipped; where Str yields no
        // string, the node's own text is used instead.
        var d = new NTField
        {
            F = N3J.Str(o?["f"]) ?? owner, K = N3J.Str(o?["k"]) ?? "",
            Type = N3J.Str(o?["type"]) ?? "num", Dis = N3J.Bool(o?["dis"]) == true,
            Opts = (o?["opts"] as JsonArray ?? new JsonArray()).OfType<JsonArray>()
                .Where(p => p.Count >= 2).Select(p => (N3J.Str(p[0]) ?? p[0]?.ToString() ?? "",
                    N3J.Str(p[1]) ?? p[1]?.ToString() ?? "")).ToList(),
        };
        // Without a label, the key is shown.
        d.Label = N3J.Str(o?["label"]) ?? d.K;
        // Numeric values are kept as text already rounded to one decimal by N1, and a missing
        // number gives an empty string; "bool" fills On, and any other type keeps the raw string.
        if (d.Type == "num") d.Str = N3J.Num(o?["v"]) is double dv ? NTEditMath.N1(dv) : "";
        else if (d.Type == "bool") d.On = N3J.Bool(o?["v"]) == true;
        else d.Str = N3J.Str(o?["v"]) ?? "";
        return d;
    }
}

/// <summary>One finding about the part.</summary>
sealed class NTCheck { public string F = "", Text = ""; public bool Bad; }

/// <summary>The part: identity, a flat list of named sizes, and the set of
/// stored markings beside any unrolling geometry.</summary>
sealed class NTPart
{
    public string Key = "", Where = "", Name = "";
    public string? Sel;
    public string Mark = "", Profile = "";
    public double Len;
    public int Qty = 1;
    public List<NTFeature> Features = new();
    /// <summary>
    /// Maps each marker id to its feature; if two features list the same marker, the later one
    /// wins.
    /// </summary>
    public readonly Dictionary<string, NTFeature> ByMarker = new();
    public List<NTCheck> Checks = new();
    public NTFlat? Flat;
    public NTEdit? Edit;

    /// <summary>Stored part summary from the machine; markers resolve via <see cref="OfMarker"/>.</summary>
    public static NTPart Parse(JsonNode? o)
    {
        var d = new NTPart
        {
            Key = N3J.Str(o?["id"]) ?? "", Where = N3J.Str(o?["where"]) ?? "",
            Name = N3J.Str(o?["name"]) ?? "Part", Sel = N3J.Str(o?["sel"]),
        };
        if (o?["part"] is JsonObject p)
        {
            d.Mark = N3J.Str(p["mark"]) ?? "";
            d.Profile = N3J.Str(p["profile"]) ?? "";
            d.Len = N3J.Num(p["len"]) ?? 0;
            // The cast truncates toward zero, so 2.9 becomes 2; an absent quantity gives 1.
            d.Qty = (int)(N3J.Num(p["qty"]) ?? 1);
        }
        foreach (var n in o?["features"] as JsonArray ?? new JsonArray())
        {
            if (n is not JsonObject fo) continue;
            var f = new NTFeature
            {
                Id = N3J.Str(fo["id"]) ?? "", Kind = N3J.Str(fo["kind"]) ?? "",
                Name = N3J.Str(fo["name"]) ?? "", Size = N3J.Str(fo["size"]) ?? "",
                At = N3J.Str(fo["at"]) ?? "",
            };
            foreach (var mn in fo["markers"] as JsonArray ?? new JsonArray())
                if (N3J.Str(mn) is string m) { f.Markers.Add(m); d.ByMarker[m] = f; }
            d.Features.Add(f);
        }
        // Empty is normalised to null so that only null means nothing is selected.
        if (string.IsNullOrEmpty(d.Sel)) d.Sel = null;
        d.Flat = NTFlat.Parse(o?["flat"]);
        d.Edit = NTEdit.Parse(o?["edit"]);
        foreach (var cn in o?["checks"] as JsonArray ?? new JsonArray())
            if (cn is JsonObject co) d.Checks.Add(new NTCheck { F = N3J.Str(co["f"]) ?? "",
                Text = N3J.Str(co["text"]) ?? "", Bad = N3J.Bool(co["bad"]) ?? true });
        return d;
    }

    /// <summary>
    /// Linear scan returning the first feature with the id; a null id gives null.
    /// </summary>
    public NTFeature? Feature(string? id) =>
        id == null ? null : Features.FirstOrDefault(f => f.Id == id);

    /// <summary>The feature a marker id points at.</summary>
    public NTFeature? OfMarker(string? id)
    {
        if (id == null) return null;
        if (ByMarker.TryGetValue(id, out var f)) return f;
        // Fallback for ids of the form "f:<feature id>": "f:12" resolves through Feature("12"),
        // and "f:12:3" also uses "12". An id without a colon gives null.
        var p = id.Split(':');
        return p.Length > 1 && p[0] == "f" ? Feature(p[1]) : null;
    }
}

/// <summary>The part's edit state: where it stands, undo and redo depth,
/// the tools on offer, the faces a point can fall on, each owner's fields
/// and the ids deleted.</summary>
sealed class NTEdit
{
    public string Where = "", Note = "";
    public int Undo, Redo;
    public double Len;
    public List<(string K, string Label)> Tools = new();
    public List<NTFaceInfo> Faces = new();
    public Dictionary<string, List<NTField>> Fields = new();
    /// <summary>
    /// Ids deleted in the edit; duplicates collapse.
    /// </summary>
    public HashSet<string> Del = new();

    /// <summary>Edit state from the machine; anything but an object returns null.</summary>
    public static NTEdit? Parse(JsonNode? o)
    {
        if (o is not JsonObject) return null;
        var d = new NTEdit
        {
            Where = N3J.Str(o["where"]) ?? "", Note = N3J.Str(o["note"]) ?? "",
            Undo = (int)(N3J.Num(o["undo"]) ?? 0), Redo = (int)(N3J.Num(o["redo"]) ?? 0),
            Len = N3J.Num(o["len"]) ?? 0,
        };
        foreach (var t in o["tools"] as JsonArray ?? new JsonArray())
            d.Tools.Add((N3J.Str(t?["k"]) ?? "", N3J.Str(t?["label"]) ?? ""));
        foreach (var g in o["faces"] as JsonArray ?? new JsonArray())
        {
            var f = new NTFaceInfo
            {
                Key = N3J.Str(g?["key"]) ?? "", Name = N3J.Str(g?["name"]) ?? "",
                Word = N3J.Str(g?["word"]) ?? "",
                VMin = N3J.Num(g?["vmin"]) ?? 0, VMax = N3J.Num(g?["vmax"]) ?? 1,
                Holes = N3J.Bool(g?["holes"]) ?? true,
            };
            // Roll is set only when the first two entries of "roll" are both numbers; otherwise
            // the face reads as a flat band in Readout.
            if (g?["roll"] is JsonArray r && r.Count >= 2 && N3J.Num(r[0]) is double r0 && N3J.Num(r[1]) is double r1)
                { f.Roll = true; f.R0 = r0; f.R1 = r1; }
            d.Faces.Add(f);
        }
        // Fields are grouped by owner key, and a field without its own "f" takes that key.
        if (o["fields"] is JsonObject fo)
            foreach (var kv in fo)
                d.Fields[kv.Key] = (kv.Value as JsonArray ?? new JsonArray())
                    .Select(x => NTField.Parse(x, kv.Key)).ToList();
        foreach (var n in o["del"] as JsonArray ?? new JsonArray())
            if (N3J.Str(n) is string id) d.Del.Add(id);
        return d;
    }

    public NTFaceInfo? Face(string key) => Faces.FirstOrDefault(f => f.Key == key);
}

/// <summary>A face as the edit state describes it: its band, the word its
/// edge is named by, whether it takes holes, and how it rolls.</summary>
sealed class NTFaceInfo
{
    public string Key = "", Name = "", Word = "";
    /// <summary>
    /// VMax defaults to 1, so an unset band runs 0..1.
    /// </summary>
    public double VMin, VMax = 1, R0, R1;
    public bool Roll, Holes = true;
}

/// <summary>Pure readout/measure/hit rules; hit coordinates share boardspace constants with <see cref="NTFlatMath"/>.</summary>
static class NTEditMath
{
    public static string N1(double v)
    {
        // Rounds to one decimal with halves going up: 2.46 gives 2.5, and -2.35 gives -2.3.
        double q = Math.Floor(v * 10 + 0.5) / 10;
        // The test is also true for negative zero, and assigning 0 makes it print as "0" rather
        // than "-0".
        if (q == 0) q = 0;
        // The invariant culture keeps a dot as the decimal separator whatever the machine's
        // locale.
        return q.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rounds to the nearest whole with halves going up: 2.5 gives 3 and -2.5 gives -2.
    /// </summary>
    static double Jr(double v) => Math.Floor(v + 0.5);

    /// <summary>Live dimension line for a point over one face — null off the
    /// part.</summary>
    public static string? Readout(NTFaceInfo f, double z, double v, double L)
    {
        // Null when z is outside 0..L or v lies more than 2 outside the face band.
        if (z < 0 || z > L || v < f.VMin - 2 || v > f.VMax + 2) return null;
        string band;
        if (f.Roll)
        {
            // The angle is wrapped into 0..360: R0 350, R1 2, v 10 gives 370, then 10; a raw -30
            // becomes 330.
            double deg = ((f.R0 + f.R1 * v) % 360 + 360) % 360;
            band = N1(deg) + "° round";
        }
        else band = f.Word.Length > 0
            ? $"{N1(Jr((f.VMax - v) * 10) / 10)} from the {f.Word} (offset {N1(Jr(v))})"
            : "offset " + N1(Jr(v));
        // Example: z 1234.6 on L 3000 reads "1235 from A · 1765 from B".
        return N1(Jr(z)) + " from A · " + N1(Jr(L - z)) + " from B · " + band;
    }

    /// <summary>The measure from a first point to a second — the straight
    /// distance on one face, and only along the part when the faces differ.</summary>
    public static string Measure(string fa, double za, double va, string fb, double zb, double vb)
    {
        // When the faces differ only the along distance is reported, because their v values sit in
        // separate bands. On one face, along 30 and across 40 reads "50 mm · along 30 · across
        // 40".
        double along = Math.Abs(zb - za), across = Math.Abs(vb - va);
        return fa != fb ? N1(along) + " mm along the part (on two faces)"
            : $"{N1(Math.Sqrt(along * along + across * across))} mm · along {N1(along)} · across {N1(across)}";
    }

    /// <summary>Resolve a boardspace point to part coordinates and the face
    /// band it falls in, clamped to the part.</summary>
    public static bool At(double L, double k, double rowY, double rowH, double span,
        double vmin, double vmax, double x, double y, double grace,
        out double z, out double v)
    {
        // This inverts Layout and HoleBox: with X0 60 and k 0.4, x = 100 gives z = 100.
        z = (x - NTFlatMath.X0) / k;
        v = vmax - (y - rowY) / rowH * span;
        // grace is in boardspace units, so on the z axis it is divided by k to become millimetres.
        if (y < rowY - grace || y > rowY + rowH + grace || z < -grace / k || z > L + grace / k)
            return false;
        // Clamping runs after the bounds test, so a point inside the grace margin snaps to the
        // nearest edge of the part.
        z = Math.Max(0, Math.Min(L, z));
        v = Math.Max(vmin, Math.Min(vmax, v));
        return true;
    }
}
