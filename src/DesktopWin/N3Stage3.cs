/*
 * Holds the 3D viewer's manipulation state and turns it into geometry: a closed circle around
 * RingC in the plane across a chosen axis, and an axis triad at MvO sized in proportion to its
 * depth along the view direction. SegD measures pointer-to-segment distance on screen for
 * hit-testing. Ring returns an empty list until RingC is set, and TriadAt returns null until MvO
 * is set.
 */
using System.Text.Json.Nodes;
namespace DesktopWin;

// Stage 3: Contents (3D viewer). Rotation ring and axis triad geometry.
sealed class N3Stage3 {
  public V3? RingC;         // ring centre
  public V3? MvO;           // objtoview origin
  public V3? Pa, Pb;        // point-to-point pick A/B
  public double RingR;
  public V3 Off;            // drag offset ring centre - hit
  public Action<JsonObject, bool>? Ask;
  public string Tool = "select";
  public string Ptr = "";
  public int RingHot = -1;
  public static readonly V3[] Axes = [new V3(1, 0, 0), new V3(0, 1, 0), new V3(0, 0, 1)];
  // Ring colours per axis (x/y/z).
  public static readonly float[][] RingCol = [
    [0.86f, 0.22f, 0.2f, 1f], [0.2f, 0.62f, 0.26f, 1f], [0.18f, 0.42f, 0.86f, 1f]];
  // Triad colours per axis (x/y/z).
  public static readonly float[][] TriCol = [
    [0.8509804f, 0.21960784f, 0.18431373f, 1f],
    [0.18431373f, 0.61960787f, 0.26666668f, 1f],
    [0.18431373f, 0.43529412f, 0.8509804f, 1f]];
  // Ring a circle of radius RingR about RingC (axis k): 72 segments.
  public List<V3> Ring(int k) {
    var pts = new List<V3>();
    if (RingC is not V3 c) return pts;
    // The circle lies in the plane of the other two axes; for example k=0 (x) gives e2 = y and e3
    // = z.
    V3 e2 = Axes[(k + 1) % 3], e3 = Axes[(k + 2) % 3];
    // i runs to 72 inclusive, so the last point repeats the first and the polyline closes.
    for (int i = 0; i <= 72; i++) {
      double a = i / 72.0 * Math.PI * 2;
      pts.Add(c + e2 * (Math.Cos(a) * RingR) + e3 * (Math.Sin(a) * RingR));
    }
    return pts;
  }
  // Triad at the object-to-view origin: x/y/z arrows (0.2–1.0 of L), L
  // planes (0.3–0.5 square) and arcs (25–65° @0.74L). Returns null if absent.
  public Triad? TriadAt(N3Cam cam, double h) {
    if (MvO is not V3 o) return null;
    V3 fw = cam.Frame.Item1;
    // Depth along the camera's forward vector is clamped to at least 1, so a point at or behind
    // the eye still gets a positive size.
    double d = Math.Max(1, V3.Dot(o - cam.Eye, fw));
    // L grows linearly with depth; for example d=10, Half=0.5 and h=960 give L = 10*1/960*96 = 1.
    double L = d * cam.Half * 2 / h * 96;
    var t = new Triad { O = o, L = L };
    for (int k = 0; k < 3; k++) {
      t.Arrows.Add((k, o + Axes[k] * (L * 0.2), o + Axes[k] * L));
      V3 e2 = Axes[(k + 1) % 3], e3 = Axes[(k + 2) % 3];
      V3 P(double u, double v) => o + e2 * (u * L) + e3 * (v * L);
      t.Planes.Add((k, [P(0.3, 0.3), P(0.5, 0.3), P(0.5, 0.5), P(0.3, 0.5)]));
      var arc = new List<V3>();
      for (int a = 0; a <= 12; a++) {
        // Thirteen angles spaced evenly from 25° to 65°, each step (65-25)/12 ≈ 3.33°.
        double ang = (25 + a * (65 - 25) / 12.0) * Math.PI / 180;
        arc.Add(o + e2 * (Math.Cos(ang) * 0.74 * L) + e3 * (Math.Sin(ang) * 0.74 * L));
      }
      t.Arcs.Add((k, arc));
    }
    return t;
  }
  public sealed class Triad {
    public V3 O; public double L;
    public List<(int ax, V3 a, V3 b)> Arrows = new();
    public List<(int ax, V3[] pts)> Planes = new();
    public List<(int ax, List<V3> pts)> Arcs = new();
  }
  // Screen-space distance (CSS px) from (x,y) to segment a–b (infinite if none).
  public static double SegD(double x, double y, (double, double)? a, (double, double)? b) {
    if (!a.HasValue || !b.HasValue) return double.PositiveInfinity;
    var A = a.Value; var B = b.Value;
    double vx = B.Item1 - A.Item1, vy = B.Item2 - A.Item2;
    double l2 = vx * vx + vy * vy;
    // The projection parameter is clamped to 0..1 so the nearest point stays on the segment; a
    // zero-length segment uses t=0, which gives the distance to A.
    double t = l2 > 0 ? Math.Max(0, Math.Min(1, ((x - A.Item1) * vx + (y - A.Item2) * vy) / l2)) : 0;
    return Math.Sqrt(Math.Pow(x - A.Item1 - vx * t, 2) + Math.Pow(y - A.Item2 - vy * t, 2));
  }
}
