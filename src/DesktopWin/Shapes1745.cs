/*
 * Checks that the D3RulesWin scene built with shapes on, where parts are drawn from shared shape
 * meshes, matches the scene built with shapes off. Parity switches the "shapes" option and takes
 * both scenes, then compares them part by part with ShFidelity. It then moves and copies a shaped
 * part, checks that neither change sends a shape again, and undoes both. The finally block always
 * leaves shapes off, so the renderer's option is the same afterwards whether or not a check threw.
 * Each check adds a pass flag with a message.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace DesktopWin;

// Checks one mesh per shape against the scene with whole-solid meshes: every
// corner, normal and edge, <=0.01.
public static class Shapes1745 {
    public static System.Collections.Generic.List<(bool Ok, string Msg)> Parity(D3RulesWin R, string name) {
        // Whole takes Scene(true) and wraps its meta under a "meta" key, which is the form N3Scene
        // is given here.
        N3Scene Whole(D3RulesWin r) { var (m, bin) = r.Scene(true); return new N3Scene(new JsonObject { ["meta"] = m }, bin); }
        var res = new System.Collections.Generic.List<(bool, string)>();
        R.Call("opts", new JsonObject { ["shapes"] = false });
        var whole = Whole(R);
        R.Call("opts", new JsonObject { ["shapes"] = true });
        try {
            var (m, bin) = R.Scene(false);
            var shaped = new N3Scene(new JsonObject { ["meta"] = m }, bin);
            var best = ShFidelity(whole, shaped);
            int sent = (m["shapes"] as JsonArray)?.Count ?? 0;
            // OffBytes switches shapes off and on again, so after it shapes are on and a fresh
            // Scene(false) has been taken.
            long len = bin.LongLength, offLen = OffBytes(R).Bytes;
            // Sizes are shown in whole KB by integer division, so 5000 bytes shows as 4.
            res.Add((best.Ok, $"Driven3D {name}: one mesh per shape: {best.N} of {shaped.Parts.Count(p => p.Drawn)} parts drawn from {shaped.Shapes.Count} shapes ({sent} sent), every corner, normal and edge placed by its matrix as its own mesh (worst {best.Worst:0.0000} mm); {len / 1024} KB against {offLen / 1024} KB{best.Off}"));

            // A shaped part moved, then copied: both are changes to the open model,
            // so no shape is sent again.
            if (shaped.Parts.FirstOrDefault(p => p.M != null) is { } sp) {
                R.Call("place", sp.Id, "move", "[25,-10,5]"); R.View();
                var (m5, b5) = R.Scene(false);
                // a is built on shaped and c is built on a, so each scene is passed the one taken
                // before it.
                var a = new N3Scene(shaped, new JsonObject { ["meta"] = m5 }, b5);
                R.Call("dup", sp.Id); R.View();
                var (m6, b6) = R.Scene(false);
                var c = new N3Scene(a, new JsonObject { ["meta"] = m6 }, b6);
                R.Call("opts", new JsonObject { ["shapes"] = false });
                var wide = Whole(R);
                R.Call("opts", new JsonObject { ["shapes"] = true });
                R.Scene(false);
                var mv = ShFidelity(wide, c);
                int s1 = (m5["shapes"] as JsonArray)?.Count ?? 0, s2 = (m6["shapes"] as JsonArray)?.Count ?? 0;
                // A pass needs every part to match, no shapes in either step's meta, and exactly
                // one more part than before the copy.
                res.Add((mv.Ok && s1 == 0 && s2 == 0 && c.Parts.Count == shaped.Parts.Count + 1,
                    $"Driven3D {name}: a shaped part moved, then copied, as changes to the open model: no shape sent again ({s1}, {s2}), {b5.Length + b6.Length} bytes, every corner, normal and edge as the parts' own meshes (worst {mv.Worst:0.0000} mm){mv.Off}"));
                // The two undos reverse the copy and then the move.
                R.Call("undo"); R.Call("undo"); R.View();
            }
        } finally {
            R.Call("opts", new JsonObject { ["shapes"] = false }); R.Scene(false);
        }
        return res;
    }
    private static (JsonObject M, long Bytes) OffBytes(D3RulesWin R) {
        R.Call("opts", new JsonObject { ["shapes"] = false });
        var (m, b) = R.Scene(true); R.Call("opts", new JsonObject { ["shapes"] = true }); R.Scene(false);
        return (m, b.LongLength);
    }
    private static (bool Ok, double Worst, int N, string Off) ShFidelity(N3Scene A, N3Scene S) {
        var am = A.Parts.ToDictionary(p => p.Id); var bad = new System.Collections.Generic.List<string>(); double w = 0; int n = 0;
        V3 Pt(float[] e, int q) => new V3(e[q], e[q + 1], e[q + 2]);
        // A count mismatch is recorded, but parts are still compared by Id.
        if (A.Parts.Count != S.Parts.Count) bad.Add($"{S.Parts.Count} parts against {A.Parts.Count}");
        foreach (var p in S.Parts) {
            if (!am.TryGetValue(p.Id, out var q)) { bad.Add(p.Id + " missing"); continue; }
            // When the drawn flag or a count differs, the part's remaining checks are skipped.
            if (p.Drawn != q.Drawn || (p.Drawn && (p.Nv != q.Nv || p.Ni != q.Ni || p.Ne != q.Ne)))
                { bad.Add($"{p.Id}: {p.Nv}/{p.Ni}/{p.Ne} against {q.Nv}/{q.Ni}/{q.Ne}"); continue; }
            if (!p.Drawn) continue;
            if (p.M != null) n++;                      // Drawn from its shape's mesh through its own matrix.
            double off = 0;                            // Every corner, normal and edge mapped through this part's matrix.
            for (int i = 0; i < p.Nv; i++) {
                off = Math.Max(off, (p.W(Pt(S.Pos, (p.VStart + i) * 3)) - Pt(A.Pos, (q.VStart + i) * 3)).Length);
                var gn = Pt(S.Nor, (p.VStart + i) * 3);
                var wn = p.M == null ? gn : (p.W(gn) - p.W(new V3(0, 0, 0)));   // A normal carries no translation.
                off = Math.Max(off, (wn - Pt(A.Nor, (q.VStart + i) * 3)).Length);
            }
            // One differing index sets off to infinity, so the part fails and the worst value w
            // becomes infinite.
            for (int i = 0; i < p.Ni; i++) if (S.Idx[p.IStart + i] != A.Idx[q.IStart + i]) { off = double.PositiveInfinity; break; }
            for (int i = 0; i < p.Ne; i++)
                off = Math.Max(off, (p.W(Pt(S.Edge, (p.EStart + i) * 3)) - Pt(A.Edge, (q.EStart + i) * 3)).Length);
            // Bounds are compared directly, without p.W.
            off = Math.Max(off, Math.Max((p.Lo - q.Lo).Length, (p.Hi - q.Hi).Length));
            w = Math.Max(w, off);
            // Written as a negation so that NaN also fails; 0.012 fails and 0.01 passes.
            if (!(off <= 0.01)) bad.Add($"{p.Id} off by {off:0.####}");
        }
        if (S.Tris != A.Tris) bad.Add($"{S.Tris} triangles against {A.Tris}");
        // The message lists at most the first four problems.
        return (bad.Count == 0, w, n, bad.Count == 0 ? "" : " (" + string.Join("; ", bad.Take(4)) + ")");
    }
}
