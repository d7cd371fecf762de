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
        /// A palette given colour by colour (DTTheme's own light and dark sets): each named colour
        /// becomes the token "--name", and the 3D colour list a colour array of r, g, b triples.
        /// </summary>
        public DTThemeSet(string bg, string fg, string muted, string surface, string surfaceAlt, string border, string borderHover, string surfaceHover, string surfacePressed, string rhover, string rhoverBorder, string _설정섹션, string _분류섹션, string _검색바, string accent, string accentHover, string accentPressed, string onAccent, string accentSoft, string semFg, string onAccentSoft, string outlineHover, string outlineFill, string warning, string _경고본문, string errorBg, string warnTitleBg, string _테이블헤더, string _테이블보조, string _경고띠, string _그림자하, string _선택배경, string _선택띠, string _활성바, string rowZebra, string nodeKill, string nodeRiskAkFg, string nodeRiskSqFg, string nodeRiskGmFg, string _차단국가, string _차트점, string _차트점덮임, string _차트점테두리, string _차트영역, string _차트격자x, string _차트격자y, string _차트축, string _미니, string _차트녹, string[] D3색, string _페이지배경, string _비활성테두리, string _비활성, string _차트다운FG, string _보조회색, string _강조보라, string _강조보라연)
            : this(new Dictionary<string, string>(), new Dictionary<string, DTStyle>(), new Dictionary<string, float[]>())
        {
            foreach (var (k, v) in new[] { (nameof(bg), bg), (nameof(fg), fg), (nameof(muted), muted), (nameof(surface), surface), (nameof(surfaceAlt), surfaceAlt), (nameof(border), border), (nameof(borderHover), borderHover), (nameof(surfaceHover), surfaceHover), (nameof(surfacePressed), surfacePressed), (nameof(rhover), rhover), (nameof(rhoverBorder), rhoverBorder), (nameof(_설정섹션), _설정섹션), (nameof(_분류섹션), _분류섹션), (nameof(_검색바), _검색바), (nameof(accent), accent), (nameof(accentHover), accentHover), (nameof(accentPressed), accentPressed), (nameof(onAccent), onAccent), (nameof(accentSoft), accentSoft), (nameof(semFg), semFg), (nameof(onAccentSoft), onAccentSoft), (nameof(outlineHover), outlineHover), (nameof(outlineFill), outlineFill), (nameof(warning), warning), (nameof(_경고본문), _경고본문), (nameof(errorBg), errorBg), (nameof(warnTitleBg), warnTitleBg), (nameof(_테이블헤더), _테이블헤더), (nameof(_테이블보조), _테이블보조), (nameof(_경고띠), _경고띠), (nameof(_그림자하), _그림자하), (nameof(_선택배경), _선택배경), (nameof(_선택띠), _선택띠), (nameof(_활성바), _활성바), (nameof(rowZebra), rowZebra), (nameof(nodeKill), nodeKill), (nameof(nodeRiskAkFg), nodeRiskAkFg), (nameof(nodeRiskSqFg), nodeRiskSqFg), (nameof(nodeRiskGmFg), nodeRiskGmFg), (nameof(_차단국가), _차단국가), (nameof(_차트점), _차트점), (nameof(_차트점덮임), _차트점덮임), (nameof(_차트점테두리), _차트점테두리), (nameof(_차트영역), _차트영역), (nameof(_차트격자x), _차트격자x), (nameof(_차트격자y), _차트격자y), (nameof(_차트축), _차트축), (nameof(_미니), _미니), (nameof(_차트녹), _차트녹), (nameof(_페이지배경), _페이지배경), (nameof(_비활성테두리), _비활성테두리), (nameof(_비활성), _비활성), (nameof(_차트다운FG), _차트다운FG), (nameof(_보조회색), _보조회색), (nameof(_강조보라), _강조보라), (nameof(_강조보라연), _강조보라연) }) Tok["--" + k] = v;
            // The generation-2 screens read the palette under the web app's stylesheet names.
            foreach (var (a, b) in new[] { ("--ink-2", "--muted"), ("--line", "--border"), ("--surface-2", "--surfaceHover"), ("--go", "--accent"), ("--go-soft", "--accentSoft"), ("--go-ink", "--onAccent"), ("--go-txt", "--accent"), ("--warn", "--warnTitleBg"), ("--warn-soft", "--warning"), ("--bad", "--nodeRiskAkFg") }) Tok[a] = Tok[b];
            // The fold screen's (FoldScreenWin) --fx-* names for the same palette.
            foreach (var (a, b) in new[] { ("--fx-bg", "--_페이지배경"), ("--fx-top", "--surface"), ("--fx-l", "--border"), ("--fx-l2", "--borderHover"), ("--fx-m", "--muted"), ("--fx-ink", "--fg"), ("--fx-in", "--surfaceAlt"), ("--fx-g", "--accent"), ("--fx-3d", "--_미니") }) Tok[a] = Tok[b];
            // Its fux.* styles that draw lines and faces (grid, profile, bend lines, the 3D and flat-blank faces): a fill and a border from the palette.
            foreach (var (k, fill, line, bw) in new[] { ("gm", "", "--fx-l", 1f), ("gM", "", "--fx-l2", 1f), ("prof", "", "--fx-ink", 2.5f), ("flUp", "", "--fx-g", 1f), ("flDn", "", "--bad", 1f), ("fx3f", "--fx-in", "--fx-m", 1f), ("flb", "--fx-in", "--fx-m", 1f) }) StMap["fux." + k] = new DTStyle(13f, 400, 0f, false, fill.Length > 0 ? Tok[fill] : "", "", Tok[line], bw);
            Cols[nameof(D3색)] = D3색.SelectMany(c => { var x = DTTheme.Parse(c) ?? System.Drawing.Color.Black; return new[] { x.R / 255f, x.G / 255f, x.B / 255f }; }).ToArray();
        }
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
