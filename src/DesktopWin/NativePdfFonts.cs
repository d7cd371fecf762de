// The chrome's own face — Figtree, embedded at weights 400–800 and loaded
// from the assembly's resources. When a weight is missing, Arial (or the
// generic sans-serif) stands in, bold from 600 up.
using System.Drawing;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DesktopWin;

internal static class NativePdfFonts
{
  static PrivateFontCollection pfc;
  static bool tried;
  static FontFamily arial;
  /// <summary>
  /// Maps each loaded weight to its family and the style to draw it with.
  /// </summary>
  static readonly Dictionary<int, (FontFamily f, FontStyle s)> by = new();
  /// <summary>
  /// Runs once, and tried is set first so a failure is not retried. An exception leaves whatever
  /// was loaded, and Of falls back for the rest.
  /// </summary>
  static void Load()
  {
    if (tried) return; tried = true;
    try
    {
      pfc = new PrivateFontCollection();
      var asm = typeof(NativePdfFonts).Assembly;
      foreach (var wt in new[]{400,500,600,700,800})
        using (var s = asm.GetManifestResourceStream($"figtree.Figtree-{wt}.ttf"))
        {
          if (s == null) continue;
          var b = new byte[s.Length]; s.ReadExactly(b);
          // AddMemoryFont takes a pointer, so the resource bytes are copied into unmanaged memory.
          var m = Marshal.AllocCoTaskMem(b.Length); Marshal.Copy(b,0,m,b.Length);
          pfc.AddMemoryFont(m, b.Length);
        }
      foreach (var wt in new[]{400,500,600,700,800})
      {
        // 700 looks up the base "Figtree" family, like 400, and is told apart only by choosing
        // Bold.
        var f = pfc.Families.FirstOrDefault(x => x.Name == asz(wt)); if (f == null) continue;
        var st = wt==700 ? (f.IsStyleAvailable(FontStyle.Bold)?FontStyle.Bold:FontStyle.Regular)
                         : (f.IsStyleAvailable(FontStyle.Regular)?FontStyle.Regular:FontStyle.Bold);
        by[wt] = (f, st);
      }
    } catch {}
  }
  public static (FontFamily f, FontStyle s) Of(int weight)
  {
    Load();
    // Example: 450 becomes 400 when 400 is loaded and 500 otherwise, 550 becomes 600, and 900
    // becomes 800.
    var w = weight <= 450 && by.ContainsKey(400) ? 400 : weight <= 500 ? 500 : weight <= 600 ? 600 : weight <= 700 ? 700 : 800;
    if (by.TryGetValue(w, out var t)) return t;
    // Uses Arial, or the generic sans-serif if Arial cannot be created.
    try { arial ??= new FontFamily("Arial"); } catch { arial = FontFamily.GenericSansSerif; }
    return (arial, weight >= 600 ? FontStyle.Bold : FontStyle.Regular);
  }
  public static bool Figtree { get { Load(); return by.Count > 0; } }
  public static Font Font(int weight, double px)
  {
    var (family, style) = Of(weight);
    // Size is clamped to at least 0.1 px, because Font rejects sizes of zero or less.
    return new Font(family, (float)Math.Max(0.1, px), style, GraphicsUnit.Pixel);
  }
  internal static string asz(int w) => w switch { 800 => "Figtree ExtraBold", 600 => "Figtree SemiBold", 500 => "Figtree Medium", _ => "Figtree" };
}
