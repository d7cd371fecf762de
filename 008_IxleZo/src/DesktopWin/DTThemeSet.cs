/*
 * Resolves one App's theme tokens and component styles, filling gaps from the shared light set in
 * DTTheme.LightSet. Color parses a named token. St returns the App's own style, or a light style
 * recoloured through ToDark, or a plain default built from the --ink token. ToDark finds a light
 * token with the same RGB and returns this set's value for that token at the original alpha. St
 * reads DTTheme.LightSet on its fallback paths, so that set must be assigned before then.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text.Json;

namespace DesktopWin
{
    // Parsed theme data belonging to an App. Each App carries its own tokens and component styles.
    // The shared Light set is used for per-key fall-back when this set doesn't define a style.
    public sealed class DTThemeSet
    {
        public readonly Dictionary<string, string> Tok;
        public readonly Dictionary<string, DTStyle> StMap;
        public readonly Dictionary<string, float[]> Cols;          // chart color arrays (categorical/sequential/diverging)
        public Dictionary<string, DTGradient> Grad = new Dictionary<string, DTGradient>();   // named gradient tokens, resolved
        // Tok/StMap/Cols are assigned once in the constructor and only read afterwards.
        public DTThemeSet(Dictionary<string, string> tok, Dictionary<string, DTStyle> st, Dictionary<string, float[]> cols)
        { Tok = tok; StMap = st; Cols = cols; }
        /// <summary>
        /// A missing token, or one Parse cannot read, yields black.
        /// </summary>
        public Color Color(string k) { return DTTheme.Parse(Tok.TryGetValue(k, out var v) ? v : "") ?? System.Drawing.Color.Black; }
        // Dark fall-through: when this App's theme doesn't define a style, fall back to the Light set,
        // converting its colours to dark tones (see ToDark) instead of inheriting Light's light colours.
        public DTStyle St(string k)
        {
            // A key mapped to null is handled the same as an absent key.
            if (!StMap.TryGetValue(k, out var s) || s == null)
            {
                // Only Fg, Bg and Border go through ToDark; sizing, radius, padding and layout
                // fields are copied unchanged. The light set itself skips this branch, so its own
                // colours are never converted.
                if (this != DTTheme.LightSet && DTTheme.LightSet.StMap.TryGetValue(k, out var l) && l != null)
                    return new DTStyle(l.Size, l.Weight, l.Track, l.Caps, ToDark(l.Fg), ToDark(l.Bg), ToDark(l.Border), l.Bw, l.Radius, l.PadX, l.PadY, l.H, l.W, l.X, l.Y, l.Gap);
                // Last resort: size 13, weight 400, foreground from --ink when this set defines
                // it, and every other field zero or blank.
                return new DTStyle(13f, 400, 0f, false, Tok.TryGetValue("--ink", out var ink) ? ink : "", "", "", 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
            }
            // Style without explicit box geometry (no height and no width): inherit the light theme's
            // LAYOUT fields (height, width, inset, gap) instead of falling back to autosize, so the
            // control keeps the base component's size.
            if (s.H == 0 && s.W == 0 && this != DTTheme.LightSet && DTTheme.LightSet.StMap.TryGetValue(k, out var basel)
                && basel != null && (basel.H != 0 || basel.W != 0))
                return new DTStyle(s.Size, s.Weight, s.Track, s.Caps, s.Fg, s.Bg, s.Border, s.Bw, s.Radius, s.PadX, s.PadY, basel.H, basel.W, basel.X, basel.Y, basel.Gap);
            // Styles with an explicit H or W, and every light-set style, are returned as stored.
            return s;
        }
        // Map a Light colour (foreground/surface/outline/accent/tint) to its dark-theme counterpart:
        // find the Light token with the same RGB, take this set's value for that token, and re-emit it
        // at the original colour's alpha fraction. Values that don't parse as colours are returned unchanged.
        private string ToDark(string c)
        {
            var a = DTTheme.Parse(c);
            if (a == null) return c;
            // Two passes: pass 0 skips tokens whose value in this set equals the Light value, preferring a
            // token that actually differs; pass 1 (only if pass 0 misses) accepts any matching token.
            for (int pass = 0; pass < 2; pass++)
                foreach (var (tokName, lightVal) in DTTheme.LightSet.Tok)
                {
                    var l = DTTheme.Parse(lightVal);
                    // Only RGB is compared and alpha is ignored, so rgba(255,255,255,0.5) matches
                    // a light token of rgb(255,255,255).
                    if (l == null || l.Value.R != a.Value.R || l.Value.G != a.Value.G || l.Value.B != a.Value.B) continue;
                    if (!Tok.TryGetValue(tokName, out var dv)) continue;
                    if (pass == 0 && string.Equals(dv, lightVal, StringComparison.OrdinalIgnoreCase)) continue;
                    var dl = DTTheme.Parse(dv);
                    if (dl == null) continue;
                    // The first match in dictionary order wins. Example: input alpha byte 128 with
                    // a dark value of rgb(20,20,20) gives rgba(20, 20, 20, 0.502).
                    return $"rgba({dl.Value.R}, {dl.Value.G}, {dl.Value.B}, {(a.Value.A / 255.0).ToString("0.###", CultureInfo.InvariantCulture)})";
                }
            // Reached when no light token matches or no matching token has a parseable value here.
            return c;
        }
    }
}
