/*
 * One part of a 3D scene: what the page says about it (id, name, group, kind, flags, colours and
 * the stage-2 fields: label, section, thickness, size, fixed, see) and where its mesh lies in the
 * scene's shared streams (corners, triangle indices and edge indices). A shaped part reuses a
 * shape's mesh and is placed by its matrix M (16 numbers, column-major, translation in 12..14).
 */
using System.Text.Json.Nodes;

namespace DesktopWin;

public sealed class N3Part
{
    public string Id = "", Name = "", Grp = "", Kind = "";
    public bool Hidden, Tool, Ghost, Sel, Keep;
    public float[] Col = { 0.56f, 0.62f, 0.67f }, SelCol = { 0.22f, 0.71f, 0.29f };
    public float A = 1f;
    /// <summary>The part's box in model millimetres.</summary>
    public V3 Lo, Hi;
    /// <summary>The part's corners, triangle indices and edge indices in the scene's streams.</summary>
    public int VStart, Nv, IStart, Ni, EStart, Ne;
    /// <summary>The shape it is drawn from (0: its own mesh) and its placement.</summary>
    public int Sid;
    public float[]? M;
    // stage 2
    public string Label = "", Sec = "", Size = "", See = "";
    public double T;
    public bool Fixed;

    /// <summary>Drawn parts are shown and count for the model box: not hidden, not a tool, with triangles.</summary>
    public bool Drawn => !Hidden && !Tool && Ni > 0;

    /// <summary>A corner of the part's mesh in model space: through M when it has one.</summary>
    public V3 W(V3 v)
    {
        if (M == null) return v;
        var m = M;
        return new V3(m[0] * v.X + m[4] * v.Y + m[8] * v.Z + m[12],
                      m[1] * v.X + m[5] * v.Y + m[9] * v.Z + m[13],
                      m[2] * v.X + m[6] * v.Y + m[10] * v.Z + m[14]);
    }

    /// <summary>The stage-2 fields from the part's entry; a field the entry leaves out keeps its value.</summary>
    public void Stage2(JsonNode? p)
    {
        if (p == null) return;
        Label = p["label"].Str() ?? Label;
        Sec = p["sec"].Str() ?? Sec;
        Size = p["size"].Str() ?? Size;
        See = p["see"].Str() ?? See;
        T = p["t"].Num() ?? T;
        Fixed = p["fixed"].Bool() ?? Fixed;
    }
}
