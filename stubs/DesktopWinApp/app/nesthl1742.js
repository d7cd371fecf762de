/*
 * STAND-IN for the web app's nesthl1742.js (the nest designer's rule gate), which is not in the
 * repository. Its head runs before the page's rules core and app (index.html, the ranges
 * nesthl1742.json names), its tail after them; the tail's NESTHL keeps the functions the desktop's
 * NestRulesWin/NestScreenWin call and works everything out from the job it is opened with: the
 * plates' weights, their nest on the stock sheets (RA.nest), the sheet count, use and totals.
 * job: { name, stock: { w, l }, gap, plates: [{ mark, desc, qty, mat, grade, thk, w, l, holes: [[x, y, dia]] }] }
 */
var NESTHL = null;
/*@@RULES@@*/
NESTHL = (function () {
  var J = null, undoS = [], redoS = [], edits = 0, last = null, groups = [];
  function num(v, d) { return RC.num(v, d); }
  function holesText(h) { return (h || []).map(function (a) { return "Ø" + a[2] + "@" + a[0] + "," + a[1]; }).join("; "); }
  function parseHoles(s) {
    return String(s || "").split(";").map(function (x) { return x.trim(); }).filter(Boolean).map(function (x) {
      var m = /^Ø?\s*([\d.]+)\s*@\s*([-\d.]+)\s*,\s*([-\d.]+)$/.exec(x);
      return m ? [Number(m[2]), Number(m[3]), Number(m[1])] : null;
    }).filter(Boolean);
  }
  function renest() { groups = RA.nest(J.plates, J.stock || {}, num(J.gap, 10)); }
  function save() { undoS.push(JSON.stringify(J)); redoS = []; edits++; }
  function view() {
    var sheets = 0, pieces = 0, kg = 0, area = 0, used = 0;
    groups.forEach(function (g) { sheets += g.sheets.length; g.sheets.forEach(function (s) { area += s.w * s.l; used += s.util * s.w * s.l; pieces += s.placements.length; }); });
    var plates = J.plates.map(function (p) {
      var each = RA.kg(p), W = num((J.stock || {}).w, 3000) - 2 * num(J.gap, 10), L = num((J.stock || {}).l, 1500) - 2 * num(J.gap, 10);
      var fits = num(p.w) <= W && num(p.l) <= L || num(p.l) <= W && num(p.w) <= L;
      kg += each * num(p.qty, 1);
      return { mark: p.mark, desc: p.desc || "", qty: num(p.qty, 1), mat: p.mat || "mild", grade: p.grade || "", thk: num(p.thk), w: num(p.w), l: num(p.l),
        holes: p.holes || [], holesText: holesText(p.holes), kg: RC.round(each, 2),
        sub: num(p.thk) + " mm " + (p.grade || p.mat || "") + " · " + num(p.w) + " × " + num(p.l) + " · " + RC.round(each, 1) + " kg",
        status: fits ? { c: "", t: "" } : { c: "w", t: "Larger than the stock sheet" } };
    });
    var sheetKg = groups.reduce(function (a, g) { return a + g.sheets.length * g.thk * num((J.stock || {}).w, 3000) * num((J.stock || {}).l, 1500) * (RA.DENS[g.mat] || RA.DENS.mild); }, 0);
    return JSON.stringify({ name: J.name || "Nest", undo: undoS.length, redo: redoS.length, nb: { on: false }, plates: plates,
      groups: groups.map(function (g) { return { thk: g.thk, mat: g.mat, util: g.util, sheets: g.sheets }; }),
      figures: { sheets: sheets, pieces: pieces, parts: plates.length,
        words: { kg: RC.round(sheetKg, 0) + " kg", used: (area ? Math.round(used / area * 100) : 0) + "% used", hrs: RC.round(pieces * 0.05, 2) + " h" } } });
  }
  /* The sheets for the native sheet view (NativeNestData's shape). */
  function sheets() {
    var out = [], all = [];
    groups.forEach(function (g) { g.sheets.forEach(function (s) { all.push({ g: g, s: s }); }); });
    all.forEach(function (x, i) {
      var g = x.g, s = x.s, pts = [];
      var parts = s.placements.map(function (q, k) {
        pts.push(1, k, 4, q.x, q.y, q.x + q.w, q.y, q.x + q.w, q.y + q.l, q.x, q.y + q.l);
        return { mark: q.mark, id: q.mark, qty: q.qty, k: q.k, w: q.w, l: q.l, x: q.x, y: q.y, rot: q.rot ? 90 : 0 };
      });
      out.push({ w: s.w, l: s.l, thk: g.thk, mat: g.mat, label: "Sheet " + (i + 1) + " · " + g.thk + " mm " + g.mat, util: s.util, of: all.length, n: i + 1, last: i === all.length - 1, parts: parts, g: RC.f64(pts) });
    });
    var v = JSON.parse(view());
    return JSON.stringify({ meta: { name: J.name || "Nest", sheets: out.length, totals: { sheets: v.figures.sheets, pieces: v.figures.pieces, util: out.length ? RC.round(out.reduce(function (a, s) { return a + s.util; }, 0) / out.length * 100, 1) : 0 } }, sheets: out });
  }
  return {
    open: function (state, flags) { J = JSON.parse(state || "{}"); J.plates = J.plates || []; undoS = []; redoS = []; edits = 0; renest(); return view(); },
    view: view,
    tick: function () { return 0; },
    plates: function () { return JSON.stringify(J.plates); },
    edit: function (sel, k, v) {
      var p = J.plates[sel]; if (!p) return view();
      save();
      if (k === "holes") p.holes = parseHoles(v);
      else if (k === "grade" || k === "mark" || k === "desc" || k === "mat") p[k] = String(v);
      else { var n = Number(String(v).replace(/,/g, "")); if (isFinite(n) && n >= 0) p[k] = n; }
      renest(); return view();
    },
    add: function () { save(); J.plates.push({ mark: "P" + (J.plates.length + 1), qty: 1, mat: "mild", thk: (J.plates[0] || {}).thk || 6, w: 300, l: 200, holes: [] }); renest(); return view(); },
    undo: function () { if (!undoS.length) return view(); redoS.push(JSON.stringify(J)); J = JSON.parse(undoS.pop()); edits++; renest(); return view(); },
    redo: function () { if (!redoS.length) return view(); undoS.push(JSON.stringify(J)); J = JSON.parse(redoS.pop()); edits++; renest(); return view(); },
    /* What changed since last asked: the job's plates, for the page to save. */
    changes: function () { var n = edits; edits = 0; return JSON.stringify({ n: n, plates: J.plates }); },
    sheets: function () { return sheets(); },
    /* A move on a sheet: the placement goes where it was dropped. */
    op: function (o) {
      o = JSON.parse(o); var ok = false, i = 0;
      groups.forEach(function (g) { g.sheets.forEach(function (s) { if (i++ === o.sheet && o.op === "move" && s.placements[o.part]) { s.placements[o.part].x = num(o.x); s.placements[o.part].y = num(o.y); ok = true; } }); });
      last = { did: { ok: ok, changed: ok, msg: ok ? "Moved." : "" }, sheets: JSON.parse(sheets()) };
    },
    opResult: function () { return JSON.stringify(last); }
  };
})();
