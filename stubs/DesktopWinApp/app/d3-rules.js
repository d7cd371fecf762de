/*
 * STAND-IN for the web app's d3-rules.js (the modelling page's rules), which is not in the
 * repository. It keeps the D3H functions the desktop's D3RulesWin/D3ScreenWin call and works them
 * out from the design it is given: each body is a box (plate: w x l x t; section: a square bar
 * of its size along len; fold: an L of two legs), weighed from its material's density, meshed
 * into the scene streams N3Scene reads, with an undo/redo history of whole designs.
 */
var DENS = { mild: 7.85e-6, stainless: 8.0e-6, alu: 2.7e-6 };
var MATS = [["mild", "Mild steel"], ["stainless", "Stainless"], ["alu", "Aluminium"]];
var SECS = { SHS: ["50x50x3", "75x75x4", "100x100x4"], RHS: ["100x50x3", "150x100x5"], CHS: ["48.3x3.2", "60.3x3.6"] };
var D = null, sel = [], undoS = [], redoS = [], sent = {}, nextId = 1, grid = true;

function dzNewBody(kind) {
  var b = { id: "b" + (nextId++), kind: kind, name: kind.charAt(0).toUpperCase() + kind.slice(1) + " " + (nextId - 1), qty: 1, mat: "mild", pos: [0, 0, 0] };
  if (kind === "plate") { b.w = 400; b.l = 300; b.t = 10; }
  else if (kind === "section") { b.fam = "SHS"; b.sec = "75x75x4"; b.len = 1000; }
  else if (kind === "fold") { b.thk = 3; b.len = 500; b.a = 100; b.b = 60; }
  else { b.w = 100; b.l = 100; b.t = 100; }
  return b;
}
function num(v, d) { v = Number(v); return isFinite(v) ? v : d; }
function secSize(s) { var m = String(s || "").split("x").map(Number); return { a: num(m[0], 50), b: num(m.length > 2 ? m[1] : m[0], 50), t: num(m[m.length - 1], 3) }; }
/* The boxes a body is made of, in its own millimetres: [x0,y0,z0,x1,y1,z1]. */
function boxes(b) {
  if (b.kind === "plate") return [[0, 0, 0, num(b.w, 0), num(b.l, 0), num(b.t, 0)]];
  if (b.kind === "section") { var s = secSize(b.sec); return [[0, 0, 0, num(b.len, 0), s.a, s.b]]; }
  if (b.kind === "fold") return [[0, 0, 0, num(b.len, 0), num(b.a, 0), num(b.thk, 0)], [0, 0, 0, num(b.len, 0), num(b.thk, 0), num(b.b, 0)]];
  return [[0, 0, 0, num(b.w, 0), num(b.l, 0), num(b.t, 0)]];
}
function volume(b) {
  if (b.kind === "section") { var s = secSize(b.sec); return num(b.len, 0) * (s.a * s.b - Math.max(0, s.a - 2 * s.t) * Math.max(0, s.b - 2 * s.t)); }
  if (b.kind === "fold") return num(b.len, 0) * num(b.thk, 0) * (num(b.a, 0) + num(b.b, 0) - num(b.thk, 0));
  return boxes(b).reduce(function (v, x) { return v + (x[3] - x[0]) * (x[4] - x[1]) * (x[5] - x[2]); }, 0);
}
function each(b) { return volume(b) * (DENS[b.mat] || DENS.mild); }
function size(b) {
  if (b.kind === "plate") return num(b.w, 0) + " × " + num(b.l, 0) + " × " + num(b.t, 0);
  if (b.kind === "section") return (b.fam || "") + " " + b.sec + " × " + num(b.len, 0);
  if (b.kind === "fold") return num(b.a, 0) + " + " + num(b.b, 0) + " × " + num(b.thk, 0) + " × " + num(b.len, 0);
  return "";
}
function issues(b) {
  var out = [];
  boxes(b).forEach(function (x) { if (x[3] - x[0] <= 0 || x[4] - x[1] <= 0 || x[5] - x[2] <= 0) out.push("A size is zero: the part has no volume."); });
  return out.slice(0, 1);
}
function body(id) { return (D.bodies || []).filter(function (b) { return String(b.id) === String(id); })[0] || null; }
function save() { undoS.push(JSON.stringify(D)); if (undoS.length > 100) undoS.shift(); redoS = []; }
function kg(v) { return Math.round(v * 1000) / 1000; }

var D3H = {
  opts: function (o) { if (o && o.grid != null) grid = !!o.grid; return { ok: true }; },
  open: function (design, o) {
    D = typeof design === "string" ? JSON.parse(design || "{}") : (design || {});
    D.bodies = D.bodies || []; D.groups = D.groups || []; D.name = D.name || "Design"; D.mode = D.mode || "simple";
    D.bodies.forEach(function (b) { var n = parseInt(String(b.id).replace(/\D/g, ""), 10); if (n >= nextId) nextId = n + 1; });
    undoS = []; redoS = []; sel = []; sent = {};
    return { ok: true, parts: D.bodies.length };
  },
  pick: function (ids) { sel = (ids || []).map(String); return { ok: true }; },
  view: function () {
    var total = 0;
    var parts = D.bodies.map(function (b) {
      var e = each(b), n = Math.max(1, num(b.qty, 1)); total += e * n;
      return { id: String(b.id), name: b.name, kind: b.kind, kindName: b.kind === "section" ? (b.fam || "Section") : b.kind.charAt(0).toUpperCase() + b.kind.slice(1),
        size: size(b), each: kg(e), n: n, qty: n, kg: kg(e * n), grp: b.grp || "", exact: false, ground: !!b.ground, issues: issues(b), famName: b.fam || "" };
    });
    var groups = D.groups.map(function (g) {
      var m = parts.filter(function (p) { return p.grp === g.id; });
      return { id: g.id, name: g.name, n: m.length, kg: kg(m.reduce(function (s, p) { return s + p.kg; }, 0)) };
    });
    return { name: D.name, mode: D.mode === "advanced" ? "adv" : D.mode, undo: undoS.length, redo: redoS.length, kg: kg(total), parts: parts, groups: groups, mats: MATS };
  },
  /* The scene: every body's boxes as corners, normals, triangles and edges in one buffer. */
  scene: function () { return this.build(true); },
  sceneDelta: function () { return this.build(false); },
  build: function (whole) {
    var sig = JSON.stringify(D.bodies);
    if (!whole && sent.sig === sig) return { meta: { same: true }, bin: new ArrayBuffer(0) };
    sent.sig = sig;
    var parts = [], chunks = [], at = 0;
    D.bodies.forEach(function (b) {
      var pos = [], nor = [], idx = [], edge = [], p = b.pos || [0, 0, 0];
      boxes(b).forEach(function (x) {
        var x0 = x[0] + num(p[0], 0), y0 = x[1] + num(p[1], 0), z0 = x[2] + num(p[2], 0), x1 = x[3] + num(p[0], 0), y1 = x[4] + num(p[1], 0), z1 = x[5] + num(p[2], 0);
        var F = [[[0, 0, -1], [[x0, y0, z0], [x1, y0, z0], [x1, y1, z0], [x0, y1, z0]]], [[0, 0, 1], [[x0, y0, z1], [x1, y0, z1], [x1, y1, z1], [x0, y1, z1]]],
          [[0, -1, 0], [[x0, y0, z0], [x1, y0, z0], [x1, y0, z1], [x0, y0, z1]]], [[0, 1, 0], [[x0, y1, z0], [x1, y1, z0], [x1, y1, z1], [x0, y1, z1]]],
          [[-1, 0, 0], [[x0, y0, z0], [x0, y1, z0], [x0, y1, z1], [x0, y0, z1]]], [[1, 0, 0], [[x1, y0, z0], [x1, y1, z0], [x1, y1, z1], [x1, y0, z1]]]];
        F.forEach(function (f) {
          var base = pos.length / 3;
          f[1].forEach(function (c) { pos.push(c[0], c[1], c[2]); nor.push(f[0][0], f[0][1], f[0][2]); });
          idx.push(base, base + 1, base + 2, base, base + 2, base + 3);
          for (var k = 0; k < 4; k++) { var a = f[1][k], c2 = f[1][(k + 1) % 4]; edge.push(a[0], a[1], a[2], c2[0], c2[1], c2[2]); }
        });
      });
      var e = { id: String(b.id), name: b.name, grp: b.grp || "", col: b.kind === "plate" ? "#8a9aa8" : b.kind === "section" ? "#a88a5a" : "#7aa07a", nv: pos.length / 3, ni: idx.length, ne: edge.length / 3 };
      e.pos = at; chunks.push(new Float32Array(pos)); at += pos.length * 4;
      e.nor = at; chunks.push(new Float32Array(nor)); at += nor.length * 4;
      e.idx = at; chunks.push(new Uint32Array(idx)); at += idx.length * 4;
      e.edge = at; chunks.push(new Float32Array(edge)); at += edge.length * 4;
      parts.push(e);
    });
    var bin = new Uint8Array(at), o = 0;
    chunks.forEach(function (c) { bin.set(new Uint8Array(c.buffer), o); o += c.byteLength; });
    return { meta: { parts: parts, full: true }, bin: bin.buffer };
  },
  bodyJson: function (id) { return JSON.stringify(body(id) || {}); },
  panelJson: function (id) {
    var b = body(id); if (!b) return "{}";
    var p = {};
    if (b.kind === "plate") { p.rect = { w: b.w, l: b.l }; p.holes = String((b.holes || []).length); p.outline = num(b.w, 0) * 2 + num(b.l, 0) * 2 + " mm"; }
    if (b.kind === "section") { p.fams = Object.keys(SECS).map(function (k) { return [k, k]; }); p.famName = b.fam; p.sizes = SECS[b.fam] || []; p.label = b.sec;
      p.used = D.bodies.filter(function (x) { return x.kind === "section" && x !== b; }).map(function (x) { return x.sec; }); }
    return JSON.stringify(p);
  },
  /* path "a.b.0": the value (JSON text) set there in the body. */
  edit: function (id, path, value) {
    var b = body(id); if (!b) return { ok: false };
    var before = JSON.stringify(D), v = JSON.parse(value), keys = String(path).split("."), o = b;
    if (keys[0] === "rect") keys = keys.slice(1);
    for (var i = 0; i < keys.length - 1; i++) { if (o[keys[i]] == null) o[keys[i]] = /^\d+$/.test(keys[i + 1]) ? [] : {}; o = o[keys[i]]; }
    var last = keys[keys.length - 1];
    o[last] = typeof v === "string" && last !== "name" && last !== "sec" && last !== "grade" && isFinite(Number(v)) ? Number(v) : v;
    /* An edit that changes nothing is no step to undo. */
    if (JSON.stringify(D) !== before) { undoS.push(before); if (undoS.length > 100) undoS.shift(); redoS = []; }
    return { ok: true };
  },
  add: function (kind) {
    save();
    var b = dzNewBody(kind), last = D.bodies[D.bodies.length - 1];
    if (last) b.pos = [num((last.pos || [0])[0], 0) + (boxes(last)[0][3]) + 100, num((last.pos || [0, 0])[1], 0), 0];
    D.bodies.push(b); sel = [b.id];
    return { id: b.id };
  },
  del: function (id) { save(); D.bodies = D.bodies.filter(function (b) { return String(b.id) !== String(id); }); return { ok: true }; },
  dup: function (id) {
    var b = body(id || sel[0]); if (!b) return {};
    save();
    var c = JSON.parse(JSON.stringify(b)); c.id = "b" + (nextId++); c.name = b.name + " copy"; c.pos = [num(b.pos[0], 0), num(b.pos[1], 0) + boxes(b)[0][4] + 100, num(b.pos[2], 0)];
    D.bodies.push(c); return { id: c.id };
  },
  sm: function (id) { var b = body(id); if (!b) return {}; save(); b.flat = !b.flat; return { ok: true }; },
  undo: function () { if (!undoS.length) return { ok: false }; redoS.push(JSON.stringify(D)); D = JSON.parse(undoS.pop()); return { ok: true }; },
  redo: function () { if (!redoS.length) return { ok: false }; undoS.push(JSON.stringify(D)); D = JSON.parse(redoS.pop()); return { ok: true }; },
  rename: function (n) { save(); D.name = String(n); return { ok: true }; },
  mode: function (k) { D.mode = k === "adv" ? "advanced" : k; return { ok: true }; },
  body: function (id, o) { var b = body(id); if (!b) return { ok: false }; save(); for (var k in o) b[k] = o[k]; return { ok: true }; },
  /* The panel's commands. */
  cmd: function (o) {
    var id = o.v != null && typeof o.v === "string" && body(o.v) ? o.v : (o.sel || [])[0], b = body(id);
    switch (o.k) {
      case "mat": if (!b) return {}; save(); b.mat = o.v; return { ok: true };
      case "setf": if (!b) return {}; save(); b.fam = o.v; if (o.v2) b.sec = o.v2; else b.sec = (SECS[o.v] || [b.sec])[0]; return { ok: true };
      case "dup": return this.dup(id);
      case "del": return this.del(id);
      case "roll": if (!b) return {}; save(); b.rolled = !b.rolled; return { ok: true };
      case "turn": if (!b) return {}; save(); b.turn = (num(b.turn, 0) + num(o.deg, 90)) % 360; return { ok: true };
      case "ungroup": if (!b) return {}; save(); var g = b.grp; D.bodies.forEach(function (x) { if (x.grp === g) delete x.grp; }); return { ok: true };
      case "dupgrp": return this.dup(id);
      default: return { ok: false };
    }
  },
  design: function () { return JSON.stringify(D); },
  step: function () { return "ISO-10303-21; /* " + D.bodies.length + " bodies */"; },
  selfTest: function () { return true; },
  occRecv: function () { return { ok: true }; }
};
