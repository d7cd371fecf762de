/*
 * Plain data holders for rendering: pills, cells, columns, actions, rows, items, shapes, hit
 * regions and NRBlock, which groups them. Color is a struct with no null, so each Has flag records
 * whether its color was actually set.
 */
namespace DesktopWin;

public sealed class NRPill { public string T = ""; public string Tt = ""; public Color Bg; public Color Fg; public bool HasBg, HasFg; }
public sealed class NRCell { public string T = ""; public string S = ""; public Color Bg; public bool HasBg; public List<NRPill> P = new(); }
public sealed class NRCol { public bool Num; public string Label = ""; }
public sealed class NRAct { public string K = ""; public string Label = ""; public bool On, HasOn, Check, Dis, Sel; public string Value = ""; public List<string[]> Opts = new(); }
public sealed class NRRow { public string Id = ""; public bool Open, M; public Color Bg; public bool HasBg; public NRCell[] Cells = Array.Empty<NRCell>(); }
/// <summary>
/// W defaults to -1 rather than 0.
/// </summary>
public sealed class NRItem { public string Key = "", Label = "", N = "", S = "", V = "", T = ""; public bool On; public Color C, Bg, Fg; public bool HasC, HasBg, HasFg; public double W = -1; }
/// <summary>
/// A defaults to 's', and Dash is null unless given.
/// </summary>
public sealed class NRShape { public char E; public string T = ""; public float X, Y, W, H, Rx; public float X2, Y2; public float R, Fs, Sw; public float[] Pts = Array.Empty<float>(); public float[]? Dash; public char A = 's'; public Color F, S; public bool HasF, HasS; public bool Close, Bold; }
public sealed class NRHit { public RectangleF R; public string K = ""; public bool On; public string T = ""; }
/// <summary>
/// Every list starts empty, so readers can iterate without null checks; Foot is the only optional
/// member and may be null.
/// </summary>
public sealed class NRBlock { public string Kind = ""; public int N; public bool M, B; public string T = "", S = "", K = ""; public string Empty = ""; public string Label = ""; public int Cd = -1, Lv = 3; public float VW, VH; public List<NRAct> Acts = new(); public List<NRItem> Items = new(); public List<NRShape> Sh = new(); public List<NRHit> Hits = new(); public List<NRCol> Cols = new(); public List<NRRow> Rows = new(); public NRCell[]? Foot; }
