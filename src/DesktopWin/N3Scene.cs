/*
 * Turns a design's JSON description and its binary buffer into flat arrays the view can draw from:
 * corners, normals, triangle indices, outlines and guide lines. The main build runs in two passes.
 * It first checks and sizes every block, so a bad block throws before anything is allocated. It
 * then copies shared shapes to the front of the arrays and each part's own mesh after them,
 * recording every part's start and count. A change is built as its own scene, then merged with
 * this window's scene part by part, each mesh taken from whichever side owns it. BatchFrom runs
 * last in every build because it reads the finished part spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace DesktopWin;

/// <summary>What one Design window has - its parts, lined up end to end, and the lines.</summary>
internal sealed class N3Scene
{
	/// <summary>The file this is.</summary>
	public readonly string Design;

	/// <summary>The design's name.</summary>
	public readonly string Name;

	/// <summary>Every part, in order.</summary>
	public readonly List<N3Part> Parts = new();

	/// <summary>Every part's corners, end to end.</summary>
	public float[] Pos = Array.Empty<float>();

	/// <summary>Every part's normals, end to end.</summary>
	public float[] Nor = Array.Empty<float>();

	/// <summary>Every part's outline, end to end.</summary>
	public float[] Edge = Array.Empty<float>();

	/// <summary>The lines, end to end - two ends each.</summary>
	public float[] Grid = Array.Empty<float>();

	/// <summary>Every triangle's three corners, one part after the next.</summary>
	public uint[] Idx = Array.Empty<uint>();

	/// <summary>Every kind of line there is.</summary>
	public readonly List<N3Lines> Lines = new();

	/// <summary>The low corner of the model's box.</summary>
	public V3 Lo = V3.Inf;

	/// <summary>The high corner of the model's box.</summary>
	public V3 Hi = V3.NegInf;

	/// <summary>
	/// The batch's triangle list. Empty unless <see cref="Batch"/> is on.
	/// </summary>
	public uint[] GIdx = Array.Empty<uint>();

	/// <summary>How many triangles it draws (not counting hidden parts and the tools).</summary>
	public int Tris;

	/// <summary>
	/// The parts are drawn together through <see cref="GIdx"/>
	/// rather than each by its own place in the stream.
	/// </summary>
	public bool Batch;

	/// <summary>Any part is one of a burst of copies that share one shape.</summary>
	public bool Shaped;

	/// <summary>
	/// Those shapes - id → where in <see cref="Pos"/>, <see cref="Idx"/> and <see
	/// cref="Edge"/> the shape is.
	/// </summary>
	public readonly Dictionary<int, (int V, int N, int I, int Ni2, int E, int Ne)> Shapes = new();

	/// <summary>
	/// Reads a placement of exactly 16 numbers; any wrong count, missing entry or non-finite value
	/// gives null rather than a partial matrix.
	/// </summary>
	private static float[]? Mat(JsonNode? m)
	{
		if (m is not JsonArray a || a.Count != 16) return null;
		var o = new float[16];
		for (var i = 0; i < 16; i++)
		{
			var n = N3J.Num(a[i]);
			if (n is null || !double.IsFinite(n.Value)) return null;
			o[i] = (float)n.Value;
		}

		return o;
	}

	/// <summary>
	/// Indices in Idx count from each part's own first corner, so the batch list adds the part's
	/// VStart to turn them into positions in the whole Pos stream. For example, index 2 of a part
	/// at VStart 100 becomes 102.
	/// </summary>
	private void BatchFrom(JsonObject? meta)
	{
		Batch = N3J.Bool(meta?["batch"]) ?? false;
		if (!Batch) return;
		// Slots no part covers stay 0, and the bound check keeps a span running past Idx from
		// indexing out of range.
		GIdx = new uint[Idx.Length];
		foreach (var pp in Parts)
			for (var k = pp.IStart; k < pp.IStart + pp.Ni && k < Idx.Length; k++)
				GIdx[k] = Idx[k] + (uint)pp.VStart;
	}

	/// <summary>
	///     Each group's triangles (as <paramref name="edges"/> false) or lines, end to end - a run is one run in
	///     memory, so one draw call.
	/// </summary>
	public static List<(int Start, int N)> Runs(IList<N3Part> parts, Func<N3Part, string?> key, bool edges)
	{
		// Joins neighbouring parts with the same key into one run only when the next part starts
		// exactly where the run ends. For example, parts (key x, start 0, count 6), (x, 6, 3) and
		// (y, 9, 3) give runs (0, 9) and (9, 3). A part with a null key or no count is passed over
		// without closing the current run.
		var r = new List<(int, int)>();
		string? cur = null;
		int start = 0, n = 0;
		foreach (var p in parts)
		{
			var k = key(p);
			var start2 = edges ? p.EStart : p.IStart;
			var n2 = edges ? p.Ne : p.Ni;
			if (k is null || n2 <= 0) continue;
			if (cur is not null && k == cur && start2 == start + n)
				n += n2;
			else
			{
				if (cur is not null) r.Add((start, n));
				(cur, start, n) = (k, start2, n2);
			}
		}

		// The run still open when the loop ends is added here; with no keyed part at all the list
		// is empty.
		if (cur is not null) r.Add((start, n));
		return r;
	}

	/// <summary>
	/// A design without separate bytes takes its mesh from the base64 pieces under "bin".
	/// </summary>
	public N3Scene(JsonNode o) : this(o, null) { }

	/// <summary>
	/// A whole design - its mesh from <paramref name="bytes"/>, or from the description's own pieces
	/// when none are given.
	/// </summary>
	public N3Scene(JsonNode o, byte[]? bytes) : this(o, bytes, false) { }

	/// <summary>
	/// partOfChange lets a part name a shape the description lacks, since the merging build can
	/// find it in the window's scene.
	/// </summary>
	private N3Scene(JsonNode o, byte[]? bytes, bool partOfChange)
	{
		var meta = o?["meta"] as JsonObject ?? throw new N3Error("no parts");
		if (meta["parts"] is not JsonArray parts) throw new N3Error("no parts");
		Design = N3J.Str(meta["design"]) ?? "";
		Name = N3J.Str(meta["name"]) ?? N3J.Str(o!["name"]) ?? "Design";
		var raw = bytes;
		if (raw is null)
		{
			var bigs = new List<byte[]>();
			long total = 0;
			if (o!["bin"] is JsonArray list)
				foreach (var item in list)
				{
					byte[] big;
					// A piece that is missing or not base64 stops the whole build; no partial
					// model is kept.
					try { big = Convert.FromBase64String(N3J.Str(item) ?? ""); }
					catch { throw new N3Error("a piece of the model didn't decode"); }

					bigs.Add(big);
					total += big.Length;
				}

			// The joined buffer must fit one array, so the long total is checked before
			// allocating.
			if (total > int.MaxValue) throw new N3Error("the model is too big");
			raw = new byte[total];
			long at = 0;
			foreach (var big in bigs)
			{
				Buffer.BlockCopy(big, 0, raw, (int)at, big.Length);
				at += big.Length;
			}

			bigs.Clear();
		}

		// Each part's counts, and the sizes of everything to hold.
		var each = new List<(JsonNode? Part, int V, int N, int E)>();
		// Sizes are summed as longs in float or index units so that a huge count can't wrap before
		// the check against int.MaxValue.
		long pos = 0, idx = 0, edge = 0, grid = 0;
		foreach (var part in parts)
		{
			var nv = (int?)Num(part?["nv"]) ?? 0;
			var ni = (int?)Num(part?["ni"]) ?? 0;
			var ne = (int?)Num(part?["ne"]) ?? 0;
			// Outlines are pairs of ends, so an odd count drops its last corner; 7 becomes 6,
			// which is 18 floats.
			ne -= ne % 2;
			if (nv > 0 && ni > 0)
			{
				// Only a part with both corners and indices is checked and counted, and each block
				// must lie inside the buffer before any copy uses its offset.
				Off(part!["pos"], nv * 3L, "a block is outside the model");
				Off(part!["nor"], nv * 3L, "a block is outside the model");
				Off(part!["idx"], ni, "indices outside the model");
				if (ne > 0) Off(part!["edge"], ne * 3L, "a block is outside the model");
				pos += nv * 3L;
				idx += ni;
				edge += ne * 3L;
			}

			each.Add((part, nv, ni, ne));
		}

		// And the bursts' shared mesh, once each.
		var shapes = meta["shapes"] as JsonArray ?? new JsonArray();
		foreach (var s in shapes)
		{
			var nv = (int?)Num(s?["nv"]) ?? 0;
			var ni = (int?)Num(s?["ni"]) ?? 0;
			var ne = (int?)Num(s?["ne"]) ?? 0;
			ne -= ne % 2;
			if (nv > 0 && ni > 0)
			{
				Off(s!["pos"], nv * 3L, "a block is outside the model");
				Off(s!["nor"], nv * 3L, "a block is outside the model");
				Off(s!["idx"], ni, "indices outside the model");
				if (ne > 0) Off(s!["edge"], ne * 3L, "a block is outside the model");
				pos += nv * 3L;
				idx += ni;
				edge += ne * 3L;
			}
		}

		var lns = meta["lines"] as JsonArray ?? new JsonArray();
		foreach (var g in lns)
		{
			var n = (int?)Num(g?["n"]) ?? 0;
			if (n >= 2)
			{
				// Lines are pairs of ends as well, so 5 ends become 4, that is 12 floats in Grid.
				n -= n % 2;
				Off(g!["off"], n * 3L, "a block is outside the model");
				grid += n * 3L;
			}
		}

		if (pos > int.MaxValue || idx > int.MaxValue || edge > int.MaxValue)
			throw new N3Error("the model is too big");
		Pos = new float[pos];
		Nor = new float[pos];
		Idx = new uint[idx];
		Edge = new float[edge];
		Grid = new float[grid];
		// Write cursors in floats (w, we, wg) and in indices (wi); spans are stored in corners,
		// hence the divisions by 3.
		var w = 0;
		var wi = 0;
		var we = 0;
		var wg = 0;
		foreach (var s in shapes)
		{
			var nv2 = (int?)Num(s?["nv"]) ?? 0;
			var ni2 = (int?)Num(s?["ni"]) ?? 0;
			var ne2 = (int?)Num(s?["ne"]) ?? 0;
			ne2 -= ne2 % 2;
			// Same skip rule as the sizing pass, so the cursors here match the sizes allocated
			// above.
			if (nv2 <= 0 || ni2 <= 0) continue;
			Buffer.BlockCopy(raw, Off(s!["pos"], nv2 * 3L, ""), Pos, w * 4, nv2 * 12);
			Buffer.BlockCopy(raw, Off(s!["nor"], nv2 * 3L, ""), Nor, w * 4, nv2 * 12);
			Buffer.BlockCopy(raw, Off(s!["idx"], ni2, ""), Idx, wi * 4, ni2 * 4);
			// An index past the shape's corners is set to 0, its first corner, so a triangle never
			// reaches into a neighbour's mesh.
			for (var k = wi; k < wi + ni2; k++)
				if (Idx[k] >= nv2) Idx[k] = 0;
			if (ne2 > 0) Buffer.BlockCopy(raw, Off(s!["edge"], ne2 * 3L, ""), Edge, we * 4, ne2 * 12);
			// The stored index count is trimmed to whole triangles while wi still moves by the
			// full count. A missing sid is keyed as 0, and a repeated sid replaces the earlier
			// entry.
			Shapes[(int)(Num(s?["sid"]) ?? 0)] = (w / 3, nv2, wi, ni2 - ni2 % 3, we / 3, ne2);
			w += nv2 * 3;
			wi += ni2;
			we += ne2 * 3;
		}

		// The parts, each with its own mesh or its shape's, and their box.
		foreach (var (part, nv, ni, ne) in each)
		{
			var p = part;
			var r = new N3Part
			{
				Id = N3J.Str(p?["id"]) ?? "",
				Name = N3J.Str(p?["name"]) ?? "",
				Grp = N3J.Str(p?["grp"]) ?? "",
				Hidden = N3J.Bool(p?["hidden"]) ?? false,
				Tool = N3J.Bool(p?["tool"]) ?? false,
				Col = N3J.Col3(p?["col"], new[] { 0.56f, 0.62f, 0.67f }),
				SelCol = N3J.Col3(p?["selCol"], new[] { 0.22f, 0.71f, 0.29f }),
				A = (float?)Num(p?["a"]) ?? 1f,
				Ghost = N3J.Bool(p?["ghost"]) ?? false,
				Sel = N3J.Bool(p?["sel"]) ?? false,
				Kind = N3J.Str(p?["kind"]) ?? ""
			};
			// Stage2 gets the same description node after the plain fields are set, and keep is
			// read after it.
			r.Stage2(p);
			r.Keep = N3J.Bool(p?["keep"]) ?? false;
			// A shaped part is placed by its matrix, and its box comes from the description rather
			// than from corners.
			if (Num(p?["shape"]) is { } sidv)
			{
				r.Sid = (int)sidv;
				// A part wouldn't be one without its place.
				r.M = Mat(p!["m"]) ?? throw new N3Error("a part's placement is missing");
				Shaped = true;
				var lo = N3J.Vec(p["lo"]);
				if (lo is null) throw new N3Error("a part's box is missing");
				r.Lo = lo.Value;
				var hi = N3J.Vec(p["hi"]);
				if (hi is null) throw new N3Error("a part's box is missing");
				r.Hi = hi.Value;
				// In a change, a shape found only in the window leaves the part's counts at zero
				// until the merging build fills them in.
				if (Shapes.TryGetValue(r.Sid, out var span))
				{
					r.VStart = span.V;
					r.Nv = span.N;
					r.IStart = span.I;
					r.Ni = span.Ni2;
					r.EStart = span.E;
					r.Ne = span.Ne;
				}
				else if (!partOfChange)
					throw new N3Error("a part's shape is missing");

				// Hidden parts and tools count toward neither the triangle total nor the model
				// box.
				if (r.Ni > 0 && !r.Hidden && !r.Tool)
				{
					Tris += r.Ni / 3;
					Lo = V3.Min(Lo, r.Lo);
					Hi = V3.Max(Hi, r.Hi);
				}
			}
			else if (nv > 0 && ni > 0)
			{
				r.VStart = w / 3;
				r.Nv = nv;
				r.IStart = wi;
				// Ni is trimmed to whole triangles, for example 8 to 6, yet wi advances by all 8
				// so the stream matches the sizing pass.
				r.Ni = ni - ni % 3;
				Buffer.BlockCopy(raw, Off(p!["pos"], nv * 3L, ""), Pos, w * 4, nv * 12);
				Buffer.BlockCopy(raw, Off(p["nor"], nv * 3L, ""), Nor, w * 4, nv * 12);
				Buffer.BlockCopy(raw, Off(p["idx"], ni, ""), Idx, wi * 4, ni * 4);
				for (var k = wi; k < wi + ni; k++)
					if (Idx[k] >= nv) Idx[k] = 0;
				r.EStart = we / 3;
				r.Ne = ne;
				if (ne > 0) Buffer.BlockCopy(raw, Off(p["edge"], ne * 3L, ""), Edge, we * 4, ne * 12);
				// The box is worked out from the part's own corners, already copied into Pos at w.
				var lo = V3.Inf;
				var hi = V3.NegInf;
				for (var k = 0; k < nv; k++)
				{
					var b = w + k * 3;
					var q = new V3(Pos[b], Pos[b + 1], Pos[b + 2]);
					lo = V3.Min(lo, q);
					hi = V3.Max(hi, q);
				}

				r.Lo = lo;
				r.Hi = hi;
				if (!r.Hidden && !r.Tool)
				{
					Tris += r.Ni / 3;
					Lo = V3.Min(Lo, lo);
					Hi = V3.Max(Hi, hi);
				}

				w += nv * 3;
				wi += ni;
				we += ne * 3;
			}

			Parts.Add(r);
		}

		// The lines.
		foreach (var g in lns)
		{
			var n = (int?)Num(g?["n"]) ?? 0;
			if (n < 2) continue;
			n -= n % 2;
			var cl = g!["col"] as JsonArray;
			// Only numeric colour entries are kept; fewer than four fall back to the default, and
			// extras beyond four are dropped.
			var col = (cl?.Select(Num).Where(v => v.HasValue).Select(v => (float)v!.Value).ToArray()
			           ?? Array.Empty<float>());
			var off = Off(g!["off"], n * 3L, "");
			Buffer.BlockCopy(raw, off, Grid, wg * 4, n * 12);
			Lines.Add(new N3Lines
			{
				Start = wg / 3, N = n,
				Col = col.Length >= 4 ? col.Take(4).ToArray() : new[] { 0.35f, 0.42f, 0.48f, 0.30f }
			});
			wg += n * 3;
		}

		// Runs after Parts is full, since the batch list reads each part's span.
		BatchFrom(meta);

		// A block of n floats at the given byte offset, inside the model - or none.
		int Off(JsonNode? off, long n, string what)
		{
			var v = Num(off);
			if (v is null || v.Value < 0 || v.Value % 4 != 0 || v.Value + n * 4 > raw!.Length)
				throw new N3Error(what);
			return (int)v.Value;
		}
	}

	/// <summary>
	///     This window's build of a design, out of a part's change - everything the change doesn't
	///     name is passed on; a part it leaves open is the part as it is here.
	/// </summary>
	public N3Scene(N3Scene b, JsonNode o) : this(b, o, null) { }

	/// <summary>Builds the design anew from this window's parts and the parts a change names.</summary>
	public N3Scene(N3Scene b, JsonNode o, byte[]? bytes)
	{
		// The same description shape as a whole design, plus optional "order" and "n" that say
		// which parts the result has.
		var meta = o?["meta"] as JsonObject;
		if (meta?["parts"] is not JsonArray)
			throw new N3Error("no parts");
		Design = b.Design;
		Name = N3J.Str(meta["name"]) ?? b.Name;
		// The change's own parts and shapes, built leniently so they may name shapes only this
		// window has.
		var cut = new N3Scene(o!, bytes, true);
		var was = new Dictionary<string, int>();
		// Lookups from part id to position, in the change and here; with a repeated id the later
		// part wins.
		for (var j = 0; j < cut.Parts.Count; j++) was[cut.Parts[j].Id] = j;
		var has = new Dictionary<string, int>();
		for (var j = 0; j < b.Parts.Count; j++) has[b.Parts[j].Id] = j;
		var order = meta["order"] as JsonArray;
		// Without an order the window's part list is kept, so a change part not already here is
		// dropped.
		var list = order is { }
			? order.Select(x => N3J.Str(x) ?? "").ToList()
			: b.Parts.Select(x => x.Id).ToList();
		if (N3J.Num(meta["n"]) is { } n && (int)n != list.Count) throw new N3Error("the parts don't add up");
		// Where each part comes from, and the sizes, worked out before anything is copied.
		var gone = new List<(N3Scene Src, N3Part Part, N3Part Image)>();
		long tv = 0, ti = 0, te = 0;
		var shapeAt = new Dictionary<int, (N3Scene, (int V, int N, int I, int Ni2, int E, int Ne))>();
		foreach (var id in list)
		{
			N3Scene src;
			N3Part part, image;
			// A changed part takes its look from the change. With keep set its mesh and box stay
			// this window's, and it must exist here.
			if (was.TryGetValue(id, out var xi))
			{
				var c = cut.Parts[xi];
				if (c.Keep)
				{
					// The mesh stays this window's own.
					if (!has.TryGetValue(id, out var xj))
						throw new N3Error("a kept part this window doesn't have");
					src = b;
					part = b.Parts[xj];
					image = c;
				}
				else
				{
					src = cut;
					part = c;
					image = c;
				}
			}
			else if (has.TryGetValue(id, out var xl))
			{
				src = b;
				part = b.Parts[xl];
				image = b.Parts[xl];
			}
			else
				throw new N3Error("a part this window doesn't have");

			// A shape is gathered once however many parts use it, taken from the change when it
			// has that id and from this window otherwise.
			if (part.M is not null)
			{
				if (!shapeAt.ContainsKey(part.Sid))
				{
					var ss = cut.Shapes.ContainsKey(part.Sid)
						? cut
						: b.Shapes.ContainsKey(part.Sid) ? b : throw new N3Error("a part's shape this window doesn't have");
					var sh = ss.Shapes[part.Sid];
					shapeAt[part.Sid] = (ss, sh);
					tv += sh.N * 3L;
					ti += sh.Ni2;
					te += sh.Ne * 3L;
				}
			}
			else if (part.Nv > 0 && part.Ni > 0)
			{
				tv += part.Nv * 3L;
				ti += part.Ni;
				te += part.Ne * 3L;
			}

			gone.Add((src, part, image));
		}

		// Everything is sized and every source found before copying, so a missing part or shape
		// throws with nothing half built.
		if (tv > int.MaxValue || ti > int.MaxValue || te > int.MaxValue)
			throw new N3Error("the model is too big");
		Pos = new float[tv];
		Nor = new float[tv];
		Idx = new uint[ti];
		Edge = new float[te];
		var cv = 0;
		var cI = 0;
		var cE = 0;
		// Shapes go first, in the dictionary's order, with their spans rewritten to where they now
		// sit.
		foreach (var (shapeId, t) in shapeAt)
		{
			var (ss, sh) = t;
			Array.Copy(ss.Pos, sh.V * 3, Pos, cv, sh.N * 3);
			Array.Copy(ss.Nor, sh.V * 3, Nor, cv, sh.N * 3);
			Array.Copy(ss.Idx, sh.I, Idx, cI, sh.Ni2);
			if (sh.Ne > 0) Array.Copy(ss.Edge, sh.E * 3, Edge, cE, sh.Ne * 3);
			Shapes[shapeId] = (cv / 3, sh.N, cI, sh.Ni2, cE / 3, sh.Ne);
			cv += sh.N * 3;
			cI += sh.Ni2;
			cE += sh.Ne * 3;
		}

		// The box comes from the mesh source and the rest from the image, which differ only for
		// kept parts.
		foreach (var (src, part, image) in gone)
		{
			var p = new N3Part
			{
				Id = image.Id, Name = image.Name, Grp = image.Grp, Kind = image.Kind,
				Hidden = image.Hidden, Tool = image.Tool, Ghost = image.Ghost, Sel = image.Sel,
				Col = image.Col, SelCol = image.SelCol, A = image.A,
				Lo = part.Lo, Hi = part.Hi,
				Label = image.Label, Sec = image.Sec, T = image.T, Fixed = image.Fixed,
				See = image.See, Size = image.Size
			};
			if (part.M is not null)
			{
				var sh = Shapes[part.Sid];
				p.Sid = part.Sid;
				p.M = part.M;
				Shaped = true;
				p.VStart = sh.V;
				p.Nv = sh.N;
				p.IStart = sh.I;
				p.Ni = sh.Ni2;
				p.EStart = sh.E;
				p.Ne = sh.Ne;
				if (!p.Hidden && !p.Tool)
				{
					Tris += p.Ni / 3;
					Lo = V3.Min(Lo, p.Lo);
					Hi = V3.Max(Hi, p.Hi);
				}
			}
			else if (part.Nv > 0 && part.Ni > 0)
			{
				// Own meshes follow the shapes in list order; indices stay local to each part, so
				// they copy as they are.
				p.VStart = cv / 3;
				p.Nv = part.Nv;
				p.IStart = cI;
				p.Ni = part.Ni;
				p.EStart = cE / 3;
				p.Ne = part.Ne;
				Array.Copy(src.Pos, part.VStart * 3, Pos, cv, part.Nv * 3);
				Array.Copy(src.Nor, part.VStart * 3, Nor, cv, part.Nv * 3);
				Array.Copy(src.Idx, part.IStart, Idx, cI, part.Ni);
				if (part.Ne > 0) Array.Copy(src.Edge, part.EStart * 3, Edge, cE, part.Ne * 3);
				if (!p.Hidden && !p.Tool)
				{
					Tris += p.Ni / 3;
					Lo = V3.Min(Lo, p.Lo);
					Hi = V3.Max(Hi, p.Hi);
				}

				cv += part.Nv * 3;
				cI += part.Ni;
				cE += part.Ne * 3;
			}

			Parts.Add(p);
		}

		// The guide lines are taken from the change, so this window's old lines are not carried
		// over.
		Grid = cut.Grid;
		Lines.AddRange(cut.Lines);
		BatchFrom(meta);
	}

	/// <summary>
	///     The box a Fit means - the drawn parts bar references; with none of those, every drawn
	///     part; null when nothing is drawn.
	/// </summary>
	public (V3 Lo, V3 Hi)? FitBox()
	{
		// A first pass skips parts of kind "ref", so those shape the fit only when nothing else is
		// drawn.
		var lo = V3.Inf;
		var hi = V3.NegInf;
		foreach (var p in Parts)
			if (p.Drawn && p.Kind != "ref")
			{
				lo = V3.Min(lo, p.Lo);
				hi = V3.Max(hi, p.Hi);
			}

		// lo.X stays non-finite only when no part was taken, which sends the search to the wider
		// pass and finally to null.
		if (!double.IsFinite(lo.X))
			foreach (var p in Parts)
				if (p.Drawn)
				{
					lo = V3.Min(lo, p.Lo);
					hi = V3.Max(hi, p.Hi);
				}

		return double.IsFinite(lo.X) ? (lo, hi) : null;
	}

	/// <summary>
	/// Forwards to N3J.Num, so the parsing code and the method group passed to Select share one
	/// reading of numbers.
	/// </summary>
	internal static double? Num(JsonNode? x)
	{
		return N3J.Num(x);
	}
}
