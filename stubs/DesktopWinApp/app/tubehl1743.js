/*
 * STAND-IN for the web app's tubehl1743.js (the tube designer's rule gate), which is not in the
 * repository. Its head runs before the page's rules core and app (index.html), its tail after
 * them; the tail's TUBEHL keeps the functions the desktop's TubeRulesWin/TubeScreenWin call and
 * works everything out from the job it is opened with: each part's hollow section as a mesh, its
 * weight, the editor's cards and fields, and the cutting of all pieces from stock lengths.
 * job: { name, stock, parts: [{ id, mark, profile: "SHS 50x50x3" | "RHS 100x50x3" | "CHS 60.3x3.6", len, qty, mat,
 *        cuts: [{ end: "a" | "b", angle }], holes: [{ at, dia }] }] }
 */
var TUBEHL = null;
/*@@RULES@@*/
TUBEHL = (function () {
  var J = null, sel = 0, tool = "select", undoS = [], redoS = [], edits = 0, last = null;
  var PROFILES = ["SHS 50x50x3", "SHS 75x75x4", "SHS 100x100x4", "RHS 100x50x3", "RHS 150x100x5"];
  function num(v, d) { return RC.num(v, d); }
  function sec(p) { var m = /^(\w+)\s+([\d.]+)x([\d.]+)(?:x([\d.]+))?/.exec(p.profile || ""); if (!m) return { a: 50, b: 50, t: 3 }; return m[4] ? { a: +m[2], b: +m[3], t: +m[4] } : { a: +m[2], b: +m[2], t: +m[3], round: m[1] === "CHS" }; }
  function kg(p) { var s = sec(p); return num(p.len) * (s.a * s.b - (s.a - 2 * s.t) * (s.b - 2 * s.t)) * (s.round ? Math.PI / 4 : 1) * 7.85e-6; }
  function save() { undoS.push(JSON.stringify(J)); redoS = []; edits++; }
  function fmt(v) { return Math.round(v).toString().replace(/\B(?=(\d{3})+(?!\d))/g, ","); }
  /* The hollow section along x: outer and inner walls as triangles, the outer edges as lines; a
     round one (CHS) in 24 facets, its outer end circles as lines. */
  function mesh(p) {
    var s = sec(p), L = num(p.len), pos = [], nor = [], lines = [];
    function quad(a, b, c, d, n) { [a, b, c, a, c, d].forEach(function (q) { pos.push(q[0], q[1], q[2]); nor.push(n[0], n[1], n[2]); }); }
    function at(r, k) { return [Math.cos(k * Math.PI / 12) * r, Math.sin(k * Math.PI / 12) * r]; }
    if (s.round) for (var k = 0; k < 24; k++) {
      [[s.a / 2, 1], [s.a / 2 - s.t, -1]].forEach(function (w) {
        var c = at(w[0], k), n = at(w[0], k + 1), m = at(w[1], k + 0.5);
        quad([0, c[0], c[1]], [L, c[0], c[1]], [L, n[0], n[1]], [0, n[0], n[1]], [0, m[0], m[1]]);
      });
      var c = at(s.a / 2, k), n = at(s.a / 2, k + 1);
      lines.push(0, c[0], c[1], 0, n[0], n[1], L, c[0], c[1], L, n[0], n[1]);
    }
    if (!s.round) [[s.a / 2, s.b / 2, 1], [s.a / 2 - s.t, s.b / 2 - s.t, -1]].forEach(function (w) {
      var y = w[0], z = w[1], k = w[2];
      quad([0, -y, -z], [L, -y, -z], [L, y, -z], [0, y, -z], [0, 0, -k]);
      quad([0, -y, z], [L, -y, z], [L, y, z], [0, y, z], [0, 0, k]);
      quad([0, -y, -z], [L, -y, -z], [L, -y, z], [0, -y, z], [0, -k, 0]);
      quad([0, y, -z], [L, y, -z], [L, y, z], [0, y, z], [0, k, 0]);
    });
    var y0 = s.a / 2, z0 = s.b / 2;
    if (!s.round) [[-y0, -z0], [y0, -z0], [y0, z0], [-y0, z0]].forEach(function (c, i, all) {
      var n = all[(i + 1) % 4];
      lines.push(0, c[0], c[1], L, c[0], c[1]);
      lines.push(0, c[0], c[1], 0, n[0], n[1], L, c[0], c[1], L, n[0], n[1]);
    });
    return { pos: RC.f32(pos), nor: RC.f32(nor), lines: RC.f32(lines), ctr: [L / 2, 0, 0], col: [160, 170, 180], span: Math.max(L, s.a, s.b), n: pos.length / 9, nl: lines.length / 6, home: { yaw: -0.6, pitch: 0.5, zoom: 0.8 } };
  }
  /* Every piece cut from stock lengths: longest first, into the first bar it still fits. */
  function bars() {
    var stock = num(J.stock, 6000), kerf = 3, out = [];
    var pcs = [];
    J.parts.forEach(function (p) { for (var k = 0; k < num(p.qty, 1); k++) pcs.push({ p: p, l: num(p.len) }); });
    pcs.sort(function (a, b) { return b.l - a.l; });
    pcs.forEach(function (pc) {
      var b = out.filter(function (x) { return x.profile === pc.p.profile && x.used + pc.l <= stock; })[0];
      if (!b) { b = { profile: pc.p.profile, used: 0, rects: [] }; out.push(b); }
      b.rects.push({ x: b.used, w: pc.l, c: J.parts.indexOf(pc.p) === sel ? "me" : "", mark: pc.p.mark });
      b.used += pc.l + kerf;
    });
    return out.map(function (b, i) {
      var off = Math.max(0, stock - b.used);
      b.rects.push({ x: b.used, w: off, c: "oc" });
      return { label: b.profile + " · bar " + (i + 1), w: 100, W: stock, rects: b.rects, pct: Math.round((stock - off) / stock * 100) + "%", aria: b.rects.map(function (r) { return r.mark || "offcut"; }).join(", ") };
    });
  }
  function view() {
    var p = J.parts[sel], pieces = 0, total = 0;
    J.parts.forEach(function (q) { pieces += num(q.qty, 1); total += kg(q) * num(q.qty, 1); });
    var B = bars();
    var v = { name: J.name || "Tubes", undo: undoS.length, redo: redoS.length, sel: sel, tool: tool, pieces: pieces,
      parts: J.parts.map(function (q, i) { return { id: q.id || ("t" + i), i: i, mark: q.mark, sub: q.profile + " · " + fmt(num(q.len)) + " mm · " + num(q.qty, 1) + " off", status: num(q.len) > num(J.stock, 6000) ? { c: "w", t: "Longer than a stock length" } : { c: "", t: "" } }; }),
      centre: { tabs: [["3d", "3D", true]], view: "3d", tools: [["select", "Select", tool === "select"], ["measure", "Measure", tool === "measure"]] },
      bottom: { bars: B, empty: "Add a part to start.", tot: [[String(B.length), "stock lengths"], [RC.round(total, 1) + " kg", "steel"], [String(pieces), "pieces"], [String(J.parts.reduce(function (a, q) { return a + (q.cuts || []).length * num(q.qty, 1); }, 0)), "mitre cuts"]] } };
    if (p) {
      v.mesh = mesh(p);
      if (tool === "measure") v.centre.measure = [fmt(num(p.len)) + " mm long", p.profile];
      var cuts = (p.cuts || []).map(function (c, k) { return { t: "grid", fields: [{ k: "cut" + k + ".end", label: "Cut " + (k + 1) + " end", kind: "select", value: c.end, options: [["a", "Start"], ["b", "End"]] }, { k: "cut" + k + ".angle", label: "Angle °", value: String(c.angle) }] }; });
      v.panel = { title: p.mark + " · " + p.profile, opts: PROFILES, cards: [
        { k: "Part", items: [{ t: "grid", fields: [{ k: "mark", label: "Mark", value: p.mark }, { k: "qty", label: "Quantity", value: String(num(p.qty, 1)) },
          { k: "profile", label: "Section", kind: "select", value: p.profile, options: PROFILES.map(function (x) { return [x, x]; }) }, { k: "len", label: "Length mm", value: String(num(p.len)) }] },
          { t: "row", a: "Weight each", b: RC.round(kg(p), 2) + " kg" }] },
        { k: "Cuts", items: cuts.length ? cuts : [{ t: "note", text: "Square cuts at both ends." }] },
        { k: "Holes", items: (p.holes || []).map(function (h) { return { t: "row", a: "Ø" + h.dia, b: "at " + h.at + " mm" }; }).concat([{ t: "btn", text: "Measure", as: "t:measure" }]) }] };
    }
    return JSON.stringify(v);
  }
  return {
    open: function (state, flags) { J = JSON.parse(state || "{}"); J.parts = J.parts || []; sel = 0; tool = "select"; undoS = []; redoS = []; edits = 0; return view(); },
    view: view,
    tick: function () { return 0; },
    pick: function (i) { sel = Math.max(0, Math.min(J.parts.length - 1, num(i))); return view(); },
    tab: function () { return view(); },
    tool: function (t) { tool = t; return view(); },
    edit: function (i, k, v) {
      var p = J.parts[i]; if (!p) return view();
      save();
      var m = /^cut(\d+)\.(end|angle)$/.exec(k);
      if (m) { var c = (p.cuts || [])[+m[1]]; if (c) c[m[2]] = m[2] === "angle" ? num(v, c.angle) : String(v); }
      else if (k === "len" || k === "qty") { var n = Number(String(v).replace(/,/g, "")); if (isFinite(n) && n > 0) p[k] = n; }
      else p[k] = String(v);
      return view();
    },
    add: function () { save(); J.parts.push({ id: "t" + (J.parts.length + 1), mark: "T" + (J.parts.length + 1), profile: PROFILES[0], len: 1000, qty: 1, cuts: [], holes: [] }); sel = J.parts.length - 1; return view(); },
    undo: function () { if (undoS.length) { redoS.push(JSON.stringify(J)); J = JSON.parse(undoS.pop()); edits++; } return view(); },
    redo: function () { if (redoS.length) { undoS.push(JSON.stringify(J)); J = JSON.parse(redoS.pop()); edits++; } return view(); },
    changes: function () { var n = edits; edits = 0; return JSON.stringify({ n: n, parts: J.parts }); },
    figures: function () { return JSON.stringify(JSON.parse(view()).bottom.tot); },
    op: function (o) { last = { did: { ok: false, msg: "" } }; },
    opResult: function () { return JSON.stringify(last); }
  };
})();
