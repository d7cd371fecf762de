/*
 * STAND-IN for the web app's foldhl1743.js (the sheet-metal fold designer's rule gate), which is
 * not in the repository. Its head runs before the page's rules core and app (index.html), its tail
 * after them; the tail's FOLDHL keeps the functions the desktop's FoldRulesWin/FoldScreenWin call
 * and works everything out from the job it is opened with: each part's profile (flanges and the
 * bends between them), its section with dimensions and angles, a 3D view of it, the flat blank
 * (girth less the bend deductions, K = 0.33), its weight, and the edits (undo, redo, changes).
 * job: { name, parts: [{ mark, mat: "mild" | "stainless" | "alu", thk, grade, len, qty, ri,
 *        dims: "out" | "in", fl: [flange lengths], fa: [bend angles], up: [bend directions] }] }
 */
var FOLDHL = null;
/*@@RULES@@*/
FOLDHL = (function () {
  var J = null, open = 0, view = "both", v3 = { view: "iso", yaw: -0.6, pitch: 0.5, zoom: 1 }, d3 = [400, 300], flatW = 281;
  var undoS = [], redoS = [], edits = 0, focus = -1, keypad = false, snapA = 15, snapL = 5, approved = [];
  var MATS = [["mild", "Mild steel"], ["stainless", "Stainless"], ["alu", "Aluminium"]];
  var PRESETS = {
    "Angle": [[50, 50], [90], [1]], "Channel": [[30, 60, 30], [90, 90], [1, 1]], "Zed": [[30, 60, 30], [90, 90], [1, 0]],
    "Top hat": [[20, 30, 40, 30, 20], [90, 90, 90, 90], [0, 1, 1, 0]], "Capping": [[15, 100, 15], [90, 90], [1, 1]],
    "Tray": [[20, 150, 20], [45, 45], [1, 1]]
  };
  function num(v, d) { return RC.num(v, d); }
  function P() { return J.parts[open]; }
  function fix(p) {
    p.fl = (p.fl || []).map(function (v) { return num(v); }); p.fa = (p.fa || []).map(function (v) { return num(v, 90); });
    p.up = (p.up || []).map(function (v) { return !!v; });
    while (p.fa.length < p.fl.length - 1) p.fa.push(90);
    while (p.up.length < p.fa.length) p.up.push(true);
    p.thk = num(p.thk, 1); p.ri = num(p.ri, p.thk); p.len = num(p.len, 1000); p.qty = num(p.qty, 1);
    p.mat = p.mat || "mild"; p.dims = p.dims || "out";
    return p;
  }
  function save() { undoS.push(JSON.stringify(J.parts)); redoS = []; edits++; }
  function fmt(v) { return String(RC.round(v, 1)); }
  /* The profile's corner points: from (0,0) along +x, turning left (up) or right (down) at each bend. */
  function pts(p) {
    var x = 0, y = 0, h = 0, o = [[0, 0]];
    p.fl.forEach(function (l, i) {
      if (i > 0) h += (p.up[i - 1] ? 1 : -1) * p.fa[i - 1] * Math.PI / 180;
      x += l * Math.cos(h); y += l * Math.sin(h); o.push([RC.round(x, 3), RC.round(y, 3)]);
    });
    return p.fl.length ? o : [];
  }
  /* The blank: outside sizes less each bend's deduction, inside sizes plus each bend's allowance. */
  function girth(p) {
    var s = p.fl.reduce(function (a, b) { return a + b; }, 0), t = p.thk, r = p.ri;
    p.fa.forEach(function (a) {
      var ba = a * Math.PI / 180 * (r + 0.33 * t);
      s += p.dims === "in" ? ba : ba - 2 * (r + t) * Math.tan(a * Math.PI / 360);
    });
    return s;
  }
  function kg(p) { return girth(p) * p.len * p.thk * (RA.DENS[p.mat] || RA.DENS.mild); }
  /* The bend lines' places on the blank, from end A: each in the middle of its bend's allowance. */
  function bendsAt(p) {
    var o = [], s = 0, t = p.thk, r = p.ri;
    for (var i = 0; i < p.fa.length; i++) {
      var a = p.fa[i], ba = a * Math.PI / 180 * (r + 0.33 * t), bd = 2 * (r + t) * Math.tan(a * Math.PI / 360);
      s += p.fl[i];
      o.push(p.dims === "in" ? s + ba / 2 : s - bd / 2);
      s += p.dims === "in" ? ba : -bd;
    }
    return o;
  }
  /* The profile drawn along its length, turned by yaw and pitch, faces painted back to front. */
  function shapes3d(p) {
    var q = pts(p); if (q.length < 2) return [];
    var cy = Math.cos(v3.yaw), sy = Math.sin(v3.yaw), cp = Math.cos(v3.pitch), sp = Math.sin(v3.pitch);
    if (v3.view === "front") { cy = 1; sy = 0; cp = 1; sp = 0; } else if (v3.view === "end") { cy = 0; sy = 1; cp = 1; sp = 0; }
    var L = p.len, all = [];
    function pr(x, y, z) { var X = x * cy - z * sy, Z = x * sy + z * cy; return [X, y * cp - Z * sp, y * sp + Z * cp]; }
    for (var i = 0; i + 1 < q.length; i++) {
      var f = [pr(q[i][0], q[i][1], 0), pr(q[i + 1][0], q[i + 1][1], 0), pr(q[i + 1][0], q[i + 1][1], L), pr(q[i][0], q[i][1], L)];
      all.push(f);
    }
    var xs = [], ys = [];
    all.forEach(function (f) { f.forEach(function (c) { xs.push(c[0]); ys.push(c[1]); }); });
    var x0 = Math.min.apply(null, xs), x1 = Math.max.apply(null, xs), y0 = Math.min.apply(null, ys), y1 = Math.max.apply(null, ys);
    var k = Math.min((d3[0] - 60) / Math.max(1, x1 - x0), (d3[1] - 80) / Math.max(1, y1 - y0)) * v3.zoom;
    var ox = d3[0] / 2 - (x0 + x1) / 2 * k, oy = d3[1] / 2 + 10 + (y0 + y1) / 2 * k;
    all.sort(function (a, b) { return (b[0][2] + b[2][2]) - (a[0][2] + a[2][2]); });
    return all.map(function (f) { return { t: "poly", c: "fx3f", op: 0.9, p: f.map(function (c) { return [RC.round(ox + c[0] * k, 2), RC.round(oy - c[1] * k, 2)]; }) }; });
  }
  function flat(p) {
    var g = girth(p), w = flatW, k = (w - 8) / Math.max(1, g), sh = [{ t: "rect", p: [[4, 4], [w - 8, 56]] }];
    bendsAt(p).forEach(function (b, i) { var x = RC.round(4 + b * k, 2); sh.push({ t: "line", c: p.up[i] ? "up" : "dn", p: [[x, 4], [x, 60]] }); });
    return { h: "Flat blank " + fmt(g) + " × " + fmt(p.len), shapes: sh, w: w, L: [fmt(g) + " wide", fmt(p.len) + " long", p.fa.length + " bends"] };
  }
  function letter(i) { return String.fromCharCode(65 + i); }
  function viewObj() {
    var p = P(), q = pts(p), g = girth(p), parts = J.parts;
    var rows = p.fl.map(function (l, i) {
      return i === 0 ? { i: 0, name: letter(0), fl: fmt(l), end: "End A" }
        : { i: i, name: letter(i), fl: fmt(l), fa: fmt(p.fa[i - 1]), up: p.up[i - 1], down: !p.up[i - 1] };
    });
    var tot = 0, wt = 0; parts.forEach(function (x) { tot += x.qty; wt += kg(x) * x.qty; });
    return {
      name: J.name || "", open: open,
      parts: { rows: parts.map(function (x, i) { return { i: i, pts: pts(x) }; }), add: ["+ Add a folded part"] },
      ux: {
        ver: "stand-in rules", nav: "Part " + (open + 1) + " of " + parts.length + " · " + (p.mark || ""), prev: open > 0, next: open < parts.length - 1,
        steps: [["draw", "Draw", true, false, false], ["holes", "Holes", false, false, false], ["check", "Check", false, approved.length === parts.length, false]],
        lh: ["Folded parts", String(parts.length)],
        rows: parts.map(function (x, i) { return [x.mark || "Part " + (i + 1), fmt(x.thk) + " mm " + x.mat + " · " + fmt(girth(x)) + " girth", "×" + x.qty, i === open]; }),
        part: {
          phB: p.mark || "Part " + (open + 1), phS: p.fa.length + " bends",
          f: [["mark", p.mark || "", "Mark"], ["mat", p.mat], ["thk", fmt(p.thk)], ["grade", p.grade || ""], ["len", fmt(p.len)], ["qty", String(p.qty)], ["ri", fmt(p.ri)]],
          mats: MATS, dims: p.dims, holes: [], link: (J.name || "Job") + " (folded parts)",
          kv: [["Girth", fmt(g) + " mm"], ["Weight each", RC.round(kg(p), 2) + " kg"]],
          warn: p.fl.some(function (l) { return l > 0 && l < 3 * p.thk; }) ? ["A flange is shorter than three thicknesses"] : []
        },
        chips: Object.keys(PRESETS).map(function (k) { return [k, false]; }), view: view,
        d3: { shapes: shapes3d(p), size: d3, empty: "Draw the section to see it in 3D", lab: fmt(p.len) + " long", v: v3.view, v3: { view: v3.view, yaw: v3.yaw, pitch: v3.pitch } },
        flat: flat(p), girth: "Girth " + fmt(g) + " mm", keypad: keypad,
        foot: ["Cancel", "Save part", "✓ Approve and next part ▶"],
        totP: [[["Parts ", 0], [String(tot), 1]], [["", 2]], [["Weight ", 0], [RC.round(wt, 1) + " kg", 1]]]
      },
      ed: {
        step: "draw",
        pad: {
          pts: q, sel: focus, snapA: snapA, snapL: snapL, empty: "Start blank: type the first flange",
          labs: p.fl.map(function (l, i) { return { text: fmt(l), on: i === focus }; }),
          angs: p.fa.map(function (a, i) { return { text: fmt(a) + "°", on: i + 1 === focus }; }),
          readB: "Girth", read: "Girth " + fmt(g) + " mm · " + p.fa.length + " bends"
        },
        prog: {
          title: "Bends", rows: rows, heads: ["", "Flange", "Angle", "Direction"], inp: { fl: [], fa: [] },
          add: "+ Add a bend", del: p.fa.length ? "Remove the last" : null, keys: ["1", "2", "3", "4", "5", "6", "7", "8", "9", "0", ".", "⌫", "−", "next"],
          lead: "Type the first flange's length and press Start.", first: { ph: "mm", start: "Start" }
        }
      }
    };
  }
  function setHead(p, f, v) {
    if (f === "mat") { p.mat = v; return true; }
    var n = Number(v); if (!(n > 0)) return false;
    p[f] = f === "qty" ? Math.round(n) : n; return true;
  }
  var OPS = {
    pick: function (o) { if (o.i >= 0 && o.i < J.parts.length) { open = o.i; focus = -1; } return false; },
    next: function () { if (open < J.parts.length - 1) { open++; focus = -1; } return false; },
    add: function () { save(); J.parts.push(fix({ mark: "P" + (J.parts.length + 1), thk: 1.2, len: 1000, qty: 1, fl: [50, 50], fa: [90], up: [true] })); open = J.parts.length - 1; return true; },
    mark: function (o) { save(); P().mark = String(o.v); return true; },
    head: function (o) { var p = P(), s = JSON.stringify(J.parts); if (!setHead(p, o.f, o.v)) return false; undoS.push(s); redoS = []; edits++; return true; },
    part: function (o) {
      var p = P();
      if (o.f === "dims") { if (o.v !== "in" && o.v !== "out") return false; save(); p.dims = o.v; return true; }
      if (o.f === "grade") { save(); p.grade = String(o.v); return true; }
      if (o.f === "ri") { var n = Number(o.v); if (!(n >= 0)) return false; save(); p.ri = n; return true; }
      return false;
    },
    preset: function (o) { var s = PRESETS[o.v]; if (!s) return false; save(); var p = P(); p.fl = s[0].slice(); p.fa = s[1].slice(); p.up = s[2].map(Boolean); return true; },
    uxview: function (o) { view = o.v; return false; },
    v3view: function (o) { v3.view = o.v; return false; },
    v3zoom: function (o) { v3.zoom = Math.max(0.3, Math.min(5, v3.zoom * (o.v ? 1.2 : 1 / 1.2))); return false; },
    v3turn: function (o) { v3.yaw = num(o.yaw); v3.pitch = Math.max(-1.5, Math.min(1.5, num(o.pitch))); v3.view = "iso"; return false; },
    size: function (o) { if (o.d3) d3 = [num(o.d3[0], 400), num(o.d3[1], 300)]; if (o.flat) flatW = num(o.flat[0], 281); return false; },
    undo: function () { if (!undoS.length) return false; redoS.push(JSON.stringify(J.parts)); J.parts = JSON.parse(undoS.pop()); open = Math.min(open, J.parts.length - 1); edits++; return true; },
    redo: function () { if (!redoS.length) return false; undoS.push(JSON.stringify(J.parts)); J.parts = JSON.parse(redoS.pop()); edits++; return true; },
    clear: function () { save(); var p = P(); p.fl = []; p.fa = []; p.up = []; return true; },
    fromEnd: function () { var p = P(); if (p.fl.length < 2) return false; save(); p.fl.reverse(); p.fa.reverse(); p.up = p.up.reverse(); return true; },
    delCorner: function () { var p = P(); if (!p.fa.length) return false; save(); var l = p.fl.pop(); p.fl[p.fl.length - 1] += l; p.fa.pop(); p.up.pop(); return true; },
    snapA: function (o) { snapA = num(o.v, 15); return false; },
    snapL: function (o) { snapL = num(o.v, 5); return false; },
    first: function (o) { var n = Number(o.v); if (!(n > 0)) return false; save(); var p = P(); p.fl = [n]; p.fa = []; p.up = []; return true; },
    addfl: function () { save(); var p = P(); if (p.fl.length) { p.fa.push(90); p.up.push(true); } p.fl.push(25); return true; },
    delfl: function () { var p = P(); if (!p.fa.length) return false; save(); p.fl.pop(); p.fa.pop(); p.up.pop(); return true; },
    focus: function (o) { focus = num(o.i, -1); return false; },
    keypad: function () { keypad = !keypad; return false; },
    /* A bend cell: a flange's length (over 0) or a bend's angle (over 0, under 180). */
    prog: function (o) {
      var p = P(), i = num(o.i, -1), n = Number(o.v);
      if (o.f === "fl") { if (!(i >= 0 && i < p.fl.length && n > 0) || p.fl[i] === n) return false; save(); p.fl[i] = n; return true; }
      if (o.f === "fa") { if (!(i >= 1 && i <= p.fa.length && n > 0 && n < 180) || p.fa[i - 1] === n) return false; save(); p.fa[i - 1] = n; return true; }
      return false;
    },
    ud: function (o) { var p = P(), i = num(o.i); if (!(i >= 1 && i <= p.up.length) || p.up[i - 1] === (o.v > 0)) return false; save(); p.up[i - 1] = o.v > 0; return true; },
    save: function () { edits++; return true; },
    approve: function () { if (approved.indexOf(open) < 0) approved.push(open); if (open < J.parts.length - 1) open++; edits++; return true; }
  };
  var last = null;
  return {
    open: function (state, flags, ff) {
      J = JSON.parse(state || "{}"); J.parts = (J.parts || []).map(fix);
      if (!J.parts.length) J.parts.push(fix({ mark: "P1", fl: [], fa: [], up: [] }));
      var fo = JSON.parse(flags || "{}") || {}, fr = JSON.parse(ff || "null");
      open = Math.max(0, Math.min(J.parts.length - 1, num(fo.sel)));
      approved = fr && fr.approved ? fr.approved.slice() : [];
      undoS = []; redoS = []; edits = 0; focus = -1;
      return JSON.stringify(viewObj());
    },
    op: function (s) {
      var o = JSON.parse(s), f = OPS[o.k];
      last = { ok: f ? !!f(o) : false };
      return JSON.stringify(last);
    },
    view: function () { return JSON.stringify(viewObj()); },
    figures: function () { var p = P(); return JSON.stringify({ girth: RC.round(girth(p), 2), kg: RC.round(kg(p), 3), bends: p.fa.length }); },
    changes: function () { return JSON.stringify({ n: edits, parts: J.parts, approved: approved }); },
    ff: function () { return JSON.stringify({ approved: approved }); },
    tick: function () { return 0; }
  };
})();
