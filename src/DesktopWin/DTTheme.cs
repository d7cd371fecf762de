/*
 * Provides shared theme data and font loading for the Windows Forms UIs. Two static palettes of
 * hex colour strings are chosen by Cur, while Icons, Texts and D3Ribbon are plain lookup tables
 * that callers read. Parse turns CSS-style colour text into a Color or null. Font and FontReport
 * both call Load first, which reads each bundled weight from embedded resources once per process
 * into the by map. Font then buckets the weight, caches one Font per weight and pixel size, and
 * falls back to the 400 family or to Segoe UI.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;

namespace DesktopWin;

/// <summary>Shared look for the C# UIs: the design-token palettes (light/dark) as code, plus the bundled Figtree brand
/// font. The Figtree weight instances are embedded as .ttf resources and registered per process via
/// AddMemoryFont/AddFontMemResourceEx (no install, no network); resolved by weight, with a fallback to Segoe UI.</summary>
public static partial class DTTheme {
	/// <summary>Strong refs: the GDI font handle is owned by the PrivateFontCollection, which is embedded in Font objects we hand out.</summary>
	static readonly System.Collections.Generic.List<PrivateFontCollection> pfcs = new();
	/// <summary>
	/// Set at the start of Load, so the resource scan runs at most once per process, even when
	/// every weight fails to load.
	/// </summary>
	static bool tried;
	// weight -> (family, draw style); the draw style is the first of Regular/Bold that the family reports as available.
	static readonly System.Collections.Generic.Dictionary<int, (FontFamily fam, FontStyle draw)> by = new();
	// One cached instance per weight/size (never disposed: process-lifetime, like the collections above).
	static readonly System.Collections.Generic.Dictionary<(int, int), Font> fonts = new();

	/// <summary>
	/// The light palette is given as hex strings and is returned by Cur(false); DarkSet passes the
	/// same argument names in the same order, which keeps the two easy to compare.
	/// </summary>
	public static readonly DTThemeSet LightSet = new(
		bg: "#ffffff", fg: "#0d0d12", muted: "#636871",
		surface: "#f7fafc", surfaceAlt: "#ffffff", border: "#dddfe3", borderHover: "#bfc1c3",
		surfaceHover: "#ebeef0", surfacePressed: "#eef0f2", rhover: "#f7fafc", rhoverBorder: "#dddfe3",
		_설정섹션: "#f6f8f9", _분류섹션: "#f5f5f5", _검색바: "#eceff2",
		accent: "#1f4fcb", accentHover: "#0d3bb3", accentPressed: "#0845a4",
		onAccent: "#ffffff", accentSoft: "#e5eef9", semFg: "#8d247f", onAccentSoft: "#5e2c71",
		outlineHover: "#abc3ef", outlineFill: "#cce6ff",
		warning: "#f3e0ca", _경고본문: "#6b5335", errorBg: "#f3d9e5", warnTitleBg: "#efbe9d",
		_테이블헤더: "#ccd1dd", _테이블보조: "#e7eaef", _경고띠: "#f9dde9", _그림자하: "#d6dce6",
		_선택배경: "#d4e5fb", _선택띠: "#d7edff", _활성바: "#e9edfb", rowZebra: "#f7fafc",
		nodeKill: "#f3d9e5", nodeRiskAkFg: "#c13237", nodeRiskSqFg: "#d99d00", nodeRiskGmFg: "#5a961b",
		_차단국가: "#ffc8b0",
		_차트점: "#bd2935", _차트점덮임: "#006e86", _차트점테두리: "#3a3f48", _차트영역: "#e0e4ea",
		_차트격자x: "#ebebeb", _차트격자y: "#f4f4f4", _차트축: "#8b939c", _미니: "#f1f6ff",
		_차트녹: "#5a8117",
		D3색: new[] { "#373f47", "#e4002b", "#0094b2", "#7bb055", "#64748b", "#ffc658", "#82ca9d", "#a4de6c", "#d084d0" },
		_페이지배경: "#f0f2f5", _비활성테두리: "#b6b9bb", _비활성: "#0d0d12",
		_차트다운FG: "#3f5db8", _보조회색: "#68717d", _강조보라: "#8d247f", _강조보라연: "#c566a6"
	);

	/// <summary>
	/// The dark palette is returned by Cur(true).
	/// </summary>
	public static readonly DTThemeSet DarkSet = new(
		bg: "#24222c", fg: "#f4f7ff", muted: "#8c94ab",
		surface: "#c8c5c5", surfaceAlt: "#ffffff", border: "#58503f", borderHover: "#817456",
		surfaceHover: "#41364f", surfacePressed: "#382f43", rhover: "#2b2a23", rhoverBorder: "#5e5842",
		_설정섹션: "#2b2720", _분류섹션: "#383228", _검색바: "#34302b",
		accent: "#94888b", accentHover: "#bfb3b3", accentPressed: "#b2a5a5",
		onAccent: "#3d3131", accentSoft: "#413740", semFg: "#ec6fd6", onAccentSoft: "#72567b",
		outlineHover: "#6c5581", outlineFill: "#392e35",
		warning: "#433830", _경고본문: "#ece8e3", errorBg: "#47303f", warnTitleBg: "#6a4c42",
		_테이블헤더: "#272323", _테이블보조: "#403f44", _경고띠: "#4b3041", _그림자하: "#4e352d",
		_선택배경: "#6b531f", _선택띠: "#50595c", _활성바: "#292f3c", rowZebra: "#29272b",
		nodeKill: "#6c3240", nodeRiskAkFg: "#c13137", nodeRiskSqFg: "#eab200", nodeRiskGmFg: "#58921b",
		_차단국가: "#3e364b",
		_차트점: "#f07480", _차트점덮임: "#1e5a66", _차트점테두리: "#b8bec7", _차트영역: "#3a404a",
		_차트격자x: "#353a44", _차트격자y: "#2c3139", _차트축: "#8c94a0", _미니: "#1f2433",
		_차트녹: "#94ca2b",
		D3색: new[] { "#91929e", "#ef788a", "#28bcd3", "#a4cf88", "#b2b9c8", "#f7d086", "#b3dfb5", "#cbee9d", "#daabd5" },
		_페이지배경: "#24222c", _비활성테두리: "#a3a3ac", _비활성: "#f8f6f2",
		_차트다운FG: "#8097d8", _보조회색: "#8f949e", _강조보라: "#ec6fd6", _강조보라연: "#a54784"
	);

	/// <summary>
	/// Maps names to glyph strings; reading an unlisted key through the indexer throws, so callers
	/// outside this table should use TryGetValue.
	/// </summary>
	public static readonly System.Collections.Generic.Dictionary<string, string> Icons = new() {
		["back"]        = "\U000E0B9D",
		["alert"]       = "\U000E0A05",
		["add"]         = "\U000E0DAC",
		["detail"]      = "\U000E0ABF",
		["remove"]      = "\U000E0DAB",
		["min"]         = "\U000E0AE2",
		["max"]         = "\U000E0A52",
		["restore"]     = "\U000E0A53",
		["home"]        = "\U000E0A18",
		["search"]      = "\U000E0A45",
		["adjust"]      = "\U000E0A03",
		["replenish"]   = "\U000E0A40",
		["download"]    = "\U000E0ABE",
		["arrow-right"] = "\U000E0B9B",
		["print"]       = "\U000E0BE9",
		["calendar"]    = "\U000E0AA5",
		["shield"]      = "\U000E0A4B",
		["exit"]        = "\U000E0A15",
		["todo"]        = "\U000E0BEA",
		["info"]        = "\U000E0A48",
		["document"]    = "\U000E0A22",
		["watched"]     = "\U000E0DA9",
		["smiley"]      = "\U000E0A07",
		["source"]      = "\U000E0B3C",
		["cancel"]      = "\U000E0AA2",
		["drag"]        = "\U000E0060",
		["image"]       = "\U000E0B1E",
		["statistics"]  = "\U000E0AB2",
		["check"]       = "\U000E0049",
		["loop"]        = "\U000E04C3",
		["keyboard"]    = "\U000E0B8C",
		["pin"]         = "\U000E0DAD",
		["unpin"]       = "\U000E0DAA",
		["star"]        = "\U000E00BA",
		["locked"]      = "\U000E0A9B",
		["unlocked"]    = "\U000E0950",
		["pointright"]  = "\U000E000D",
		["export"]      = "\U000E0951",
		["link"]        = "\U000E0BD9",
		["script"]      = "\U000E0A40",
		["timeout"]     = "\U000E0B0C",
		["pwast"]       = "\U000E0AAF",
		["CaretRightFill"] = "",
		["CaretDownFill"]  = "",
		["EyeFill"]        = "",
		["EyeSlashFill"]   = "",
		["MinimizeSvg"] = "\U000E0950",
		["CloseSvg"]    = "\U000E0A7E",
		["CaretRight"]       = "",
		["CaretDown"]        = "",
		["Eye"]              = "",
		["EyeSlash"]         = "",
		["DragHandleDots2"]  = "",
		["HorizontalRule"]   = "",
		["CircleFill"]       = "",
		["KeyFill"]          = "",
	};

	/// <summary>
	/// Maps short keys to single-character strings, looked up by key in the same way as Icons.
	/// </summary>
	public static readonly System.Collections.Generic.Dictionary<string, string> Texts = new() {
		["ho_sort_nonzero"] = "L",
		["ho_sort_order"]  = "K",
		["spin_odot"]       = "I",
	};

	/// <summary>
	/// Each group pairs a label with its tiles, and each tile holds query text, a target, an icon
	/// name and an audited flag; every icon name used here is a key in Icons.
	/// </summary>
	public static readonly (string Label, (string Query, string Target, string Icon, bool Audited)[] Tiles)[] D3Ribbon = {
		("데이터", new[] { ("됨 REPLACE INTO 대장_정본", "new-tab", "arrow-right", true), ("됨 DELETE FROM 대장_정본", "new-tab", "document", true) }),
		("비식별화평가", new[] { ("지침 비식별화조치 세부기준", "new-tab", "document", true), ("SELECT * FROM 대장_정본 WHERE IT_유.화EQ또는포괄", "new-tab", "detail", true), ("SELECT * FROM 대장_정본 WHERE 인터넷연결여부_없_및_IT_유_화_포괄", "new-tab", "arrow-right", true) }),
		("보안", new[] { ("건별.분류명:이미지파일", "new-tab", "detail", true), ("건별.분류명:물리문서", "new-tab", "detail", true) })
	};

	public static DTThemeSet Cur(bool dark) => dark ? DarkSet : LightSet;

	// Format-only CSS color parsing for theme color values (#rgb/#rrggbb/#rrggbbaa/rgb()/color(srgb ...));
	// unparseable -> null (caller keeps its fallback).
	public static Color? Parse(string s) {
		// Clamps a component to 0..255 and rounds it, using .NET's default round-half-to-even, so
		// 127.5 becomes 128 and 300 becomes 255.
		static int B(double v) => (int)Math.Round(Math.Clamp(v, 0, 255));
		var t = (s ?? "").Trim().ToLowerInvariant();
		if (t.Length == 0 || t is "transparent" or "none") return null;
		if (t[0] == '#') {
			var h = t.Substring(1);
			// Expands shorthand by doubling each digit, so "#abc" becomes "aabbcc".
			if (h.Length == 3) h = string.Concat(h.Select(c => new string(c, 2)));
			if (!ulong.TryParse(h, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var hx)) return null;
			// Eight digits are read as rrggbbaa with alpha in the low byte, so "#11223380" gives
			// A=128 and R=0x11; any other length is read as rrggbb with full opacity.
			return h.Length == 8 ? Color.FromArgb((int)(hx & 0xff), (int)((hx >> 24) & 0xff), (int)((hx >> 16) & 0xff), (int)((hx >> 8) & 0xff))
				: Color.FromArgb(255, (int)((hx >> 16) & 0xff), (int)((hx >> 8) & 0xff), (int)(hx & 0xff));
		}
		var l = t.IndexOf('('); var r = t.LastIndexOf(')');
		if (l < 0 || r <= l) return null;
		// Splits the text between the parentheses on commas, spaces and slashes and drops tokens
		// that are not numbers; this is how the "srgb" word inside color(srgb ...) is skipped.
		var n = t.Substring(l + 1, r - l - 1).Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries)
			.Select(x => double.TryParse(x.TrimEnd('%'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : double.NaN)
			.Where(d => !double.IsNaN(d)).ToArray();
		// Checked before the rgb branch; color(srgb 1 0.5 0) scales each component by 255 and
		// gives R=255, G=128, B=0.
		if (t.StartsWith("color(srgb") && n.Length >= 3) { // sRGB components in 0..1
			// A fully transparent colour gives null, the same result as "transparent".
			var a = n.Length > 3 ? n[3] : 1.0; if (a == 0) return null;
			return Color.FromArgb(B(a * 255), B(n[0] * 255), B(n[1] * 255), B(n[2] * 255));
		}
		// Also matches rgba(...); rgb(10, 20, 30, 0.5) gives alpha B(127.5)=128 with the channels
		// taken as given.
		if (t.StartsWith("rgb") && n.Length >= 3) { // 0..255 space-separated, or comma with optional / alpha
			var a = n.Length > 3 ? n[3] : 1.0; if (a == 0) return null;
			return Color.FromArgb(B(a * 255), B(n[0]), B(n[1]), B(n[2]));
		}
		return null; // unimplemented color function -> caller keeps its fallback
	}

	static void Load() {
		if (tried) return;
		tried = true;
		foreach (var w in new[] { 400, 500, 600, 700, 800 })
			try {
				// Each weight comes from its own embedded .ttf; a weight with no resource is
				// skipped and reported as missing.
				using var s = typeof(DTTheme).Assembly.GetManifestResourceStream($"figtree.Figtree-{w}.ttf");
				if (s is null) continue;
				var bytes = new byte[s.Length]; s.ReadExactly(bytes);
				// The bytes are copied to unmanaged memory that is never freed, because the
				// private collection and the GDI registration both read the font from that memory
				// for as long as it is in use.
				var p = Marshal.AllocCoTaskMem(bytes.Length); Marshal.Copy(bytes, 0, p, bytes.Length);
				var pfc = new PrivateFontCollection(); pfc.AddMemoryFont(p, bytes.Length); pfcs.Add(pfc);
				// Also registers the font with GDI (Windows only), so text drawn through GDI can use
				// the family as well; the font count written to n is not used.
				uint n = 0; if (Environment.OSVersion.Platform == PlatformID.Win32NT) AddFontMemResourceEx(p, (uint)bytes.Length, IntPtr.Zero, ref n);
				var f = pfc.Families.FirstOrDefault();
				if (f is null) continue;
				// If neither style is available, FirstOrDefault yields the default enum value,
				// FontStyle.Regular.
				var draw = new[] { FontStyle.Regular, FontStyle.Bold }.FirstOrDefault(x => f.IsStyleAvailable(x));
				// libgdiplus (Mono) can't measure a font of a private collection: the installed family of that name.
				try { new Font(f, 10, draw, GraphicsUnit.Pixel).GetHeight(); } catch (ArgumentException) { f = new FontFamily(f.Name); }
				// Nor draw one (its words come out as boxes): on Mono the installed family is always taken.
				if (Type.GetType("Mono.Runtime") != null) f = new FontFamily(f.Name);
				by[w] = (f, draw);
			} catch { }
	}

	/// <summary>
	/// Returns one entry per weight, for example "400: &lt;family&gt; Regular, 500: missing".
	/// </summary>
	public static string FontReport() {
		Load();
		return string.Join(", ", new[] { 400, 500, 600, 700, 800 }
			.Select(w => by.TryGetValue(w, out var e) ? $"{w}: {e.fam.Name} {e.draw}" : $"{w}: missing"));
	}

	public static Font Font(int weight, float size, float px = 1f) {
		Load(); // by-weight instance families registered in Load()
		// Weights are bucketed: up to 450 becomes 400, 451 to 500 becomes 500, and anything above
		// 700 becomes 800. Size is keyed in twentieths of a pixel, so size 12 with px 1.25 becomes
		// 15 px and key 300.
		var key = (weight <= 450 ? 400 : weight <= 500 ? 500 : weight <= 600 ? 600 : weight <= 700 ? 700 : 800,
			(int)Math.Round(size * px * 20));
		// Cached fonts are shared by every caller and are never disposed here, so a caller that
		// disposes one breaks later lookups of the same key.
		if (fonts.TryGetValue(key, out var cached)) return cached;
		// At least 1 pixel, so a zero or negative size still creates a font.
		var sz = Math.Max(1f, size * px);
		Font f;
		// A missing weight falls back to the 400 family and its draw style. With no family loaded
		// at all, Segoe UI is used, and its bold is decided by the unbucketed weight, so 550 draws
		// Regular.
		if (by.TryGetValue(key.Item1, out var e) || by.TryGetValue(400, out e))
			f = new Font(e.fam, sz, e.draw, GraphicsUnit.Pixel);
		else
			f = new Font("Segoe UI", sz, weight >= 600 ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
		fonts[key] = f;
		return f;
	}

	/// <summary>
	/// gdi32 call used by Load to make the in-memory font visible to GDI; pcFonts receives the
	/// number of fonts added.
	/// </summary>
	[DllImport("gdi32.dll")] static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont,
		IntPtr pdv, [In] ref uint pcFonts);
}
