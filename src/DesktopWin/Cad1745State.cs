/*
 * Wraps one parsed JSON object and reads named keys from it on every property access, so a later
 * change to that object shows up on the next read. Scalar getters supply fixed fallbacks for
 * absent keys, such as "Command:" for the prompt, true for dark and "0, 0" for the coordinate
 * text. List getters map each array element into strings, pairs or numbers. Static helpers turn
 * two-element arrays into points and format numbers as short invariant-culture text.
 */
using System.Drawing.Drawing2D;
using System.Timers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DesktopWin;

internal sealed class Cad1745State
{
    public readonly JsonObject O;
    public Cad1745State(JsonObject o)
    {
        // A null argument becomes an empty object, so O is never null and every later indexing of
        // it works on a real object.
        O = o ?? new JsonObject();
    }

    public string S(string k)
    {
        return NK.S(O[k]);
    }

    public bool B(string k)
    {
        return NK.B(O[k]);
    }

    public double N(string k)
    {
        return NK.N(O[k]);
    }

    public string Name
    {
        get
        {
            return S("name");
        }
    }

    public string Prompt
    {
        get
        {
            // A JSON null parses as a C# null node, so both an absent key and an explicit null
            // fall back to "Command:".
            if (O["prompt"] != null)
            {
                return S("prompt");
            }

            return "Command:";
        }
    }

    public string Ask
    {
        get
        {
            if (O["ask"] != null)
            {
                return S("ask");
            }

            return "";
        }
    }

    public string ToolOn
    {
        get
        {
            if (O["toolOn"] != null)
            {
                return S("toolOn");
            }

            return "";
        }
    }

    public string Hov
    {
        get
        {
            if (O["hov"] != null)
            {
                return S("hov");
            }

            return "";
        }
    }

    public bool Dark
    {
        get
        {
            // Both an absent "dark" key and an explicit null give true.
            if (O["dark"] != null)
            {
                return B("dark");
            }

            return true;
        }
    }

    public int Saved
    {
        get
        {
            // The cast truncates toward zero, so 3.9 becomes 3 and -1.5 becomes -1.
            return ((int)N("saved"));
        }
    }

    public int Undo
    {
        get
        {
            return ((int)N("undo"));
        }
    }

    public int Redo
    {
        get
        {
            return ((int)N("redo"));
        }
    }

    public int Count
    {
        get
        {
            return ((int)N("n"));
        }
    }

    public string Xy
    {
        get
        {
            var s = S("xy");
            // Both an empty and a null string give "0, 0".
            if (s is null || s.Length <= 0)
            {
                return "0, 0";
            }

            return s;
        }
    }

    public double PolarInc
    {
        get
        {
            return N("polarInc");
        }
    }

    public bool Tg(string k)
    {
        // The null-conditional index lets a missing "tg" object pass null to NK.B instead of
        // throwing.
        return NK.B(O["tg"]?[k]);
    }

    public bool B2(string k)
    {
        return NK.B(O["bar2"]?[k]);
    }

    public string B2s(string k)
    {
        return NK.S(O["bar2"]?[k]);
    }

    public List<(string, string)> Kws
    {
        get
        {
            // A scalar entry is used as both parts of the pair. An array entry takes its first
            // element, then its second element, falling back to the first. For example,
            // ["L","Line"] gives ("L","Line"), ["L"] gives ("L","L"), and an empty array passes
            // null for both parts.
            return NK.A(O["kws"]).Select(delegate (JsonNode? k)
            {
                if (k is not JsonArray ja)
                {
                    var ss = NK.S(k);
                    return (ss, ss);
                }

                var a = NK.S(ja.Count > 0 ? ja[0] : null);
                return (a, NK.S(ja.Count > 1 ? ja[1] : ja.Count > 0 ? ja[0] : null));
            }).ToList();
        }
    }

    public List<string> Hist
    {
        get
        {
            // An entry can be a scalar, an object or an array. An object uses "t" and falls back
            // to "s" when "t" is missing. An array uses its first element.
            return NK.A(O["hist"]).Select(delegate (JsonNode? h)
            {
                if (h is not JsonArray ha)
                {
                    if (h is not JsonObject ho)
                    {
                        return NK.S(h);
                    }

                    return NK.S(ho["t"] ?? ho["s"]);
                }

                return NK.S(ha.Count > 0 ? ha[0] : null);
            }).ToList();
        }
    }

    public List<string> Sel
    {
        get
        {
            return NK.A(O["sel"]).Select(NK.S).ToList();
        }
    }

    public JsonArray Layers
    {
        get
        {
            return NK.A(O["layers"]);
        }
    }

    public List<(string, string)> LtCh
    {
        get
        {
            // Unlike Kws, this drops entries that are not arrays or that have fewer than two
            // elements, so every pair kept has both parts.
            return NK.A(O["ltCh"]).OfType<JsonArray>().Where(a => a.Count >= 2).Select(a => (NK.S(a[0]), NK.S(a[1])))
                .ToList();
        }
    }

    public List<double> Lws
    {
        get
        {
            return NK.A(O["lws"]).Select(NK.N).ToList();
        }
    }

    public JsonObject? Props
    {
        get
        {
            return O["props"] as JsonObject;
        }
    }

    public JsonObject? Sheet
    {
        get
        {
            return O["sheet"] as JsonObject;
        }
    }

    public string? Pick
    {
        get
        {
            var p = O["pick"] as JsonObject;
            // Gives null when "pick" is absent or is not an object, and otherwise the object's
            // "accept" value.
            return p is null ? null : NK.S(p["accept"]);
        }
    }

    public JsonObject? Dyn
    {
        get
        {
            return O["dyn"] as JsonObject;
        }
    }

    public (double X, double Y, double S) View
    {
        get
        {
            JsonNode? v = O["view"];
            // The scale is clamped to at least 0.002, so a missing, zero or negative "s" gives
            // 0.002.
            return (NK.N(v?["x"]), NK.N(v?["y"]), Math.Max(0.002, NK.N(v?["s"])));
        }
    }

    public JsonArray Aside
    {
        get
        {
            return NK.A(O["aside"]);
        }
    }

    public static PointF? P(JsonNode? n)
    {
        // Elements past the second are ignored, and the doubles are narrowed to float.
        if (n is not JsonArray a || a.Count < 2)
        {
            return null;
        }

        return new PointF((float)NK.N(a[0]), (float)NK.N(a[1]));
    }

    public static (double, double)? D(JsonNode? n)
    {
        if (n is not JsonArray a || a.Count < 2)
        {
            return null;
        }

        return (NK.N(a[0]), NK.N(a[1]));
    }

    public string Pal(string k, string d)
    {
        JsonNode? n = O["pal"]?[k];
        // Only an absent key or an explicit null gives the default d, while a present empty string
        // is passed on through NK.S.
        if (n == null)
        {
            return d;
        }

        return NK.S(n);
    }

    public static string Fmt(JsonNode? n)
    {
        double d;
        // Strings, objects and arrays fail TryGetValue and go to NK.S unformatted.
        if (n is not JsonValue jv || !jv.TryGetValue(out d))
        {
            return NK.S(n);
        }

        // F4 rounds to four decimals with a '.' separator, then the trims drop trailing zeros and
        // a bare point. For example, 2.5 becomes "2.5000" and then "2.5", while 3 becomes
        // "3.0000", then "3." and finally "3".
        var s = d.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
        if (s.Contains('.'))
        {
            s = s.TrimEnd('0').TrimEnd('.');
        }

        // A small negative such as -0.00001 rounds to "-0.0000", which trims to "-0", so this case
        // maps it to "0".
        if (s == "-0")
        {
            return "0";
        }

        return s;
    }
}
