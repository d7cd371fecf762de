// Stand-in for the web app's rule script dt-rules.js, which is not in the repository. It is the
// plainest DTPDF the native PDF screen (Pdf1745Rules) calls: it keeps the screen's state as the
// page sets it (mode, tool, sheet, ui, ...), offers the tool groups the page's own editor has,
// picks a sheet of the set by its id (the view with it), finds words in the texts it is handed, and leaves the
// measurement words and the cloud outlines to the native canvas (an empty answer).
var DTPDF = (function () {
  var st = { mode: 'review', tool: 'select' };
  var groups = [
    { g: 'pick', label: 'Pick', where: 'left', tools: [
      { k: 'select', label: 'Select' }, { k: 'pan', label: 'Pan' }, { k: 'lasso', label: 'Lasso' }] },
    { g: 'markup', label: 'Markup', where: 'left', tools: [
      { k: 'pen', label: 'Pen' }, { k: 'line', label: 'Line' }, { k: 'arrow', label: 'Arrow' },
      { k: 'rect', label: 'Rectangle' }, { k: 'cloud', label: 'Cloud' }, { k: 'text', label: 'Text' },
      { k: 'callout', label: 'Callout' }] },
    { g: 'measure', label: 'Measure', where: 'left', tools: [
      { k: 'cal', label: 'Calibrate' }, { k: 'len', label: 'Length' }, { k: 'poly', label: 'Polylength' },
      { k: 'area', label: 'Area' }, { k: 'count', label: 'Count' }] }];
  function sheets() { return (st.beam && st.beam.sheets) || []; }
  function view() {
    return { mode: st.mode, tool: st.tool, sheet: st.sheet || null, sheets: sheets(), ui: st.ui || {}, groups: groups };
  }
  return {
    load: function (o) { o = o || {}; for (var k in o) st[k] = o[k]; return view(); },
    view: view,
    chrome: function () { return {}; },
    meas: function () { return {}; },
    scale: function () { return {}; },
    pick: function (id) {
      var all = sheets();
      for (var i = 0; i < all.length; i++) if (String(all[i].id) === id) { st.sheet = all[i]; return view(); }
      return st.sheet && String(st.sheet.id) === id ? view() : null;
    },
    find: function (q, texts, at) {
      var hits = [], want = String(q || '').toLowerCase();
      for (var k in texts || {}) if (want && String(texts[k]).toLowerCase().indexOf(want) >= 0) hits.push(k);
      return { q: q, n: hits.length, at: hits.length ? Math.max(0, Math.min(at, hits.length - 1)) : -1, hits: hits };
    },
    keys: function () { return {}; },
    cloud: function () { return ''; },
    text: function () { return ''; }
  };
})();

// The worklist's rules (DTH, which the native worklist HLRulesWin calls): boot reads the
// workspace's records through the host's HL_FETCH and keeps them; jobs, orgs and people filter,
// sort and count them into table rows; head gives each page's heading, stats, sort and buttons;
// can gives the signed-in user's access to a page.
var DTH = (function () {
  var me = {}, recs = { jobs: [], orgs: [], people: [] }, jobSort = { k: 'no', d: -1 };
  var stages = [['draft', 'Draft'], ['sent', 'Sent'], ['won', 'Won'], ['lost', 'Lost']];
  function money(n) { return '$' + Math.round(Number(n) || 0).toString().replace(/\B(?=(\d{3})+(?!\d))/g, ','); }
  function has(r, q, keys) {
    q = String(q || '').toLowerCase();
    return !q || keys.some(function (k) { return String(r[k] || '').toLowerCase().indexOf(q) >= 0; });
  }
  function by(k, d) {
    return function (a, b) { var x = a[k], y = b[k]; return (x < y ? -1 : x > y ? 1 : 0) * (d || 1); };
  }
  function jobsIn(st) { return recs.jobs.filter(function (j) { return j.st === st; }); }
  return {
    boot: function (o) {
      me = (o && o.profile) || {};
      return HL_FETCH('/api/hl/records?ws=' + encodeURIComponent(o.ws || ''))
        .then(function (d) { recs = { jobs: d.jobs || [], orgs: d.orgs || [], people: d.people || [] }; });
    },
    can: function (page) { return me.role === 'viewer' ? 'view' : 'edit'; },
    jobs: function (a) {
      if (a.sort) jobSort = a.sort;
      var rows = jobsIn(a.st).filter(function (j) { return has(j, a.q, ['no', 'name', 'client']); });
      rows.sort(by(jobSort.k, jobSort.d));
      return {
        cols: [{ label: 'Job' }, { label: 'Client' }, { label: 'Value', num: true }],
        rows: rows.map(function (j) {
          return { id: j.id, acts: ['Duplicate', 'Archive'], cells: [
            { t: j.no, s: j.name, p: j.rush ? [{ t: 'Rush', cls: 'xprtag1600' }] : [] },
            { t: j.client }, { t: money(j.value) }] };
        }),
        tabs: stages.map(function (s) { return { k: s[0], label: s[1], n: jobsIn(s[0]).length }; })
      };
    },
    orgs: function (a) {
      var f = a.f || {};
      var rows = recs.orgs.filter(function (o) {
        return has(o, a.q, ['name', 'abn', 'phone']) && (!f.co || o.co === f.co)
          && (!f.jobs || (f.jobs === 'with') === (o.jobs > 0)) && (!f.won || (f.won === 'won') === (o.won > 0))
          && (!f.missing || !o.phone || !o.email) && (!f.noAcc || !o.acc);
      });
      if (f.sort) rows.sort(f.sort === 'won' || f.sort === 'jobs' ? by(f.sort, -1) : by(f.sort));
      else rows.sort(by('name'));
      var cos = [['', 'All']];
      recs.orgs.forEach(function (o) { if (o.co && !cos.some(function (c) { return c[0] === o.co; })) cos.push([o.co, o.co]); });
      return {
        n: recs.orgs.length, filters: { co: cos },
        cols: [{ label: 'Organisation' }, { label: 'Phone' }, { label: 'Jobs', num: true }, { label: 'Won', num: true }],
        rows: rows.map(function (o) {
          return { id: o.id, acts: ['Add contact'], cells: [
            { t: o.name, s: o.email || '', p: !o.phone || !o.email ? [{ t: 'Missing details', cls: 'ogflag', sub: true }] : [] },
            { t: o.phone || '' }, { t: String(o.jobs || 0) }, { t: money(o.won) }] };
        })
      };
    },
    people: function (a) {
      var rows = recs.people.filter(function (p) { return has(p, a.q, ['name', 'email', 'phone', 'org']); }).sort(by('name'));
      return {
        n: recs.people.length,
        cols: [{ label: 'Name' }, { label: 'Organisation' }, { label: 'Phone' }],
        rows: rows.map(function (p) { return { id: p.id, cells: [{ t: p.name, s: p.email || '' }, { t: p.org || '' }, { t: p.phone || '' }] }; })
      };
    },
    head: function (page, q) {
      if (page === 'orgs' || page === 'people') {
        var n = page === 'orgs' ? recs.orgs.length : recs.people.length;
        return { title: page === 'orgs' ? 'Organisations' : 'Contacts', sub: n + (page === 'orgs' ? ' organisations' : ' contacts'),
          btns: [{ id: 'new', label: page === 'orgs' ? 'New organisation' : 'New contact', go: true }] };
      }
      var list = jobsIn(page), sum = list.reduce(function (s, j) { return s + (Number(j.value) || 0); }, 0);
      return {
        title: 'Jobs', sub: (me.name ? me.name + ' · ' : '') + recs.jobs.length + ' jobs in all',
        stats: [{ b: String(list.length), l: 'Jobs' }, { b: money(sum), l: 'Value' }, { b: money(list.length ? sum / list.length : 0), l: 'Average' }],
        exp: { xls: me.role !== 'viewer' },
        hint: q ? 'Showing jobs that match "' + q + '".' : '',
        sort: { opts: [{ k: 'no', l: 'Job no.' }, { k: 'client', l: 'Client' }, { k: 'value', l: 'Value' }], cur: jobSort }
      };
    }
  };
})();

/*
 * STAND-IN for the app's CAD rules (DrivenCAD), which are not in the repository: the engine the
 * desktop's generation-2 CAD screen runs (CadRulesWin, Cad1745Model). It keeps the drawing it is
 * opened with and works everything out from it: the view (world = view + (pointer - size/2) / s,
 * y up), pointer, wheel and keys, the commands line, polyline, circle, rectangle, move, erase,
 * offset, fillet and layer (a sheet), object snap (end, mid, centre, quadrant) and ortho, the
 * selection with its grips and properties, layers on/off/current, undo and redo, the state the
 * screen paints from and the scene (the drawing as NativeCadDrawing reads it).
 * The page's drawing: { id, name, cur, layers: [{ id, n, c: "#rrggbb", on }],
 *   ents: [{ id, L, t: "line", a: [x,y], b } | { t: "circle", c, r } | { t: "arc", c, r, a0, a1 }
 *          | { t: "pline", pts: [[x,y],...], closed } | { t: "text", p, h, s }] }
 * Its gate: open(json, opts, w, h), do(name, argsJson), call(name, argsJson) -> JSON text,
 * json("d" | "prefs") -> JSON text, tick() -> pending work (none: everything is done at once).
 */
var DrivenCAD = (function () {
  var D = null, W = 800, H = 600, view = { x: 0, y: 0, s: 1 }, prefs = { snap: true, ortho: false, grid: false };
  var undoS = [], redoS = [], saved = 0, nextN = 1, cmd = null, sel = [], hov = "", hist = [], aside = [], sheet = null;
  var m = null, wp = null, snap = null, pan = null;
  var TOOLS = [["Draw", [["line", "Line", "L"], ["pline", "Polyline", "PL"], ["circle", "Circle", "C"], ["rect", "Rectangle", "REC"]]],
    ["Modify", [["move", "Move", "M"], ["erase", "Erase", "E"], ["offset", "Offset", "O"], ["fillet", "Fillet", "F"]]]];
  var ALIAS = { l: "line", pl: "pline", c: "circle", rec: "rect", m: "move", e: "erase", o: "offset", f: "fillet", la: "layer", u: "undo" };
  var KIND = { line: "Line", pline: "Polyline", circle: "Circle", arc: "Arc", text: "Text" };

  function fmt(v) { var x = Math.round(v * 100) / 100; return String(x === 0 ? 0 : x); }
  function r6(v) { return Math.round(v * 1e6) / 1e6; }
  function P(x, y) { return [r6(x), r6(y)]; }
  function dist(a, b) { return Math.hypot(a[0] - b[0], a[1] - b[1]); }
  function world(px, py) { return [view.x + (px - W / 2) / view.s, view.y - (py - H / 2) / view.s]; }
  function layer(id) { for (var i = 0; i < D.layers.length; i++) if (D.layers[i].id === id) return D.layers[i]; return null; }
  function shown(e) { var l = layer(e.L); return !l || l.on !== false; }
  function byN(n) { for (var i = 0; i < D.ents.length; i++) if (String(D.ents[i].n) === String(n)) return D.ents[i]; return null; }
  function say(s) { hist.push(s); if (hist.length > 50) hist.shift(); }

  // ---- edits: each one is undoable and bumps the saved counter ----
  function snapshot() { return JSON.stringify({ ents: D.ents, layers: D.layers, cur: D.cur }); }
  function edit(f) { undoS.push(snapshot()); redoS = []; f(); saved++; }
  function restore(s) { var o = JSON.parse(s); D.ents = o.ents; D.layers = o.layers; D.cur = o.cur; sel = sel.filter(byN); }
  function add(e) { e.n = nextN++; e.id = e.id || "e" + e.n; e.L = e.L || D.cur; D.ents.push(e); return e; }

  // ---- geometry ----
  function segs(e) {
    if (e.t === "line") return [[e.a, e.b]];
    if (e.t !== "pline") return [];
    var o = [], p = e.pts;
    for (var i = 0; i + 1 < p.length; i++) o.push([p[i], p[i + 1]]);
    if (e.closed && p.length > 2) o.push([p[p.length - 1], p[0]]);
    return o;
  }
  function segNear(a, b, q) {
    var dx = b[0] - a[0], dy = b[1] - a[1], l = dx * dx + dy * dy;
    var t = l > 0 ? Math.max(0, Math.min(1, ((q[0] - a[0]) * dx + (q[1] - a[1]) * dy) / l)) : 0;
    return dist(q, [a[0] + t * dx, a[1] + t * dy]);
  }
  function ang(c, q) { var a = Math.atan2(q[1] - c[1], q[0] - c[0]) * 180 / Math.PI; return a < 0 ? a + 360 : a; }
  function inArc(e, a) { var s = (e.a1 - e.a0 + 360) % 360, d = (a - e.a0 + 360) % 360; return d <= s + 1e-9; }
  function hitDist(e, q) {
    if (e.t === "circle") return Math.abs(dist(e.c, q) - e.r);
    if (e.t === "arc") return inArc(e, ang(e.c, q)) ? Math.abs(dist(e.c, q) - e.r) : Infinity;
    if (e.t === "text") return dist(e.p, q) < e.h * 2 ? 0 : Infinity;
    return segs(e).reduce(function (m, s) { return Math.min(m, segNear(s[0], s[1], q)); }, Infinity);
  }
  function hit(q) {
    var best = null, bd = 6 / view.s;
    D.ents.forEach(function (e) { if (!shown(e)) return; var d = hitDist(e, q); if (d <= bd) { bd = d; best = e; } });
    return best;
  }
  function snapPts(e) {
    var o = [];
    segs(e).forEach(function (s) { o.push([s[0], "end"], [s[1], "end"], [[(s[0][0] + s[1][0]) / 2, (s[0][1] + s[1][1]) / 2], "mid"]); });
    if (e.t === "circle" || e.t === "arc") {
      o.push([e.c, "cen"]);
      [0, 90, 180, 270].forEach(function (a) { if (e.t === "circle" || inArc(e, a)) o.push([[e.c[0] + e.r * Math.cos(a * Math.PI / 180), e.c[1] + e.r * Math.sin(a * Math.PI / 180)], "qua"]); });
      if (e.t === "arc") [e.a0, e.a1].forEach(function (a) { o.push([[e.c[0] + e.r * Math.cos(a * Math.PI / 180), e.c[1] + e.r * Math.sin(a * Math.PI / 180)], "end"]); });
    }
    return o;
  }
  function findSnap(q) {
    var best = null, bd = 10 / view.s;
    D.ents.forEach(function (e) { if (shown(e)) snapPts(e).forEach(function (s) { var d = dist(s[0], q); if (d < bd) { bd = d; best = { p: s[0], k: s[1] }; } }); });
    return best;
  }
  /* The point a click gives: the snap when one is near, else ortho from the command's last point. */
  function point(q) {
    snap = prefs.snap && cmd && cmd.ask === "pt" ? findSnap(q) : null;
    if (snap) return snap.p.slice();
    var b = cmd && cmd.pts && cmd.pts.length ? cmd.pts[cmd.pts.length - 1] : null;
    if (prefs.ortho && b && cmd.ask === "pt") return Math.abs(q[0] - b[0]) >= Math.abs(q[1] - b[1]) ? [q[0], b[1]] : [b[0], q[1]];
    return q;
  }
  function moved(e, dx, dy) {
    var c = JSON.parse(JSON.stringify(e)), f = function (p) { return P(p[0] + dx, p[1] + dy); };
    ["a", "b", "c", "p"].forEach(function (k) { if (c[k]) c[k] = f(c[k]); });
    if (c.pts) c.pts = c.pts.map(f);
    return c;
  }
  function lineX(a1, a2, b1, b2) {
    var d1 = [a2[0] - a1[0], a2[1] - a1[1]], d2 = [b2[0] - b1[0], b2[1] - b1[1]], den = d1[0] * d2[1] - d1[1] * d2[0];
    if (Math.abs(den) < 1e-12) return null;
    var t = ((b1[0] - a1[0]) * d2[1] - (b1[1] - a1[1]) * d2[0]) / den;
    return [a1[0] + t * d1[0], a1[1] + t * d1[1]];
  }
  function side(a, b, q) { return (b[0] - a[0]) * (q[1] - a[1]) - (b[1] - a[1]) * (q[0] - a[0]) >= 0 ? 1 : -1; }
  function shift(a, b, d) { var l = dist(a, b), nx = -(b[1] - a[1]) / l * d, ny = (b[0] - a[0]) / l * d; return [P(a[0] + nx, a[1] + ny), P(b[0] + nx, b[1] + ny)]; }
  /* The offset of e by d towards q (lines, polylines mitred at their corners, circles, arcs). */
  function offset(e, d, q) {
    if (e.t === "circle" || e.t === "arc") {
      var r = dist(e.c, q) > e.r ? e.r + d : e.r - d;
      if (r <= 0) return null;
      var o = JSON.parse(JSON.stringify(e)); o.r = r6(r); delete o.n; delete o.id; return o;
    }
    var ss = segs(e); if (!ss.length) return null;
    var near = ss.reduce(function (m, s) { return segNear(s[0], s[1], q) < segNear(m[0], m[1], q) ? s : m; });
    var k = side(near[0], near[1], q) * d;
    var off = ss.map(function (s) { return shift(s[0], s[1], k); });
    if (e.t === "line") return { t: "line", a: off[0][0], b: off[0][1], L: e.L };
    var pts = [], n = off.length;
    for (var i = 0; i < n; i++) {
      if (i === 0 && !e.closed) { pts.push(off[0][0]); continue; }
      var pr = off[(i - 1 + n) % n], x = lineX(pr[0], pr[1], off[i][0], off[i][1]);
      pts.push(x ? P(x[0], x[1]) : off[i][0]);
    }
    if (!e.closed) pts.push(off[n - 1][1]);
    return { t: "pline", pts: pts, closed: !!e.closed, L: e.L };
  }
  /* The fillet of two lines picked at q1 and q2: both trimmed (or extended) to the arc of radius r. */
  function fillet(e1, q1, e2, q2, r) {
    var X = lineX(e1.a, e1.b, e2.a, e2.b);
    if (!X) return "The lines are parallel";
    function keep(e, q) { var far = dist(e.a, X) > dist(e.b, X) ? e.a : e.b, l = dist(far, X), u = [(far[0] - X[0]) / l, (far[1] - X[1]) / l]; if ((q[0] - X[0]) * u[0] + (q[1] - X[1]) * u[1] < 0) u = [-u[0], -u[1]]; return u; }
    var u1 = keep(e1, q1), u2 = keep(e2, q2), th = Math.acos(Math.max(-1, Math.min(1, u1[0] * u2[0] + u1[1] * u2[1])));
    var t = r > 0 ? r / Math.tan(th / 2) : 0, T1 = P(X[0] + u1[0] * t, X[1] + u1[1] * t), T2 = P(X[0] + u2[0] * t, X[1] + u2[1] * t);
    function trim(e, T) { var c = JSON.parse(JSON.stringify(e)); if (dist(c.a, X) < dist(c.b, X)) c.a = T; else c.b = T; return c; }
    var o = { l1: trim(e1, T1), l2: trim(e2, T2), arc: null };
    if (r > 0) {
      var bl = Math.hypot(u1[0] + u2[0], u1[1] + u2[1]), h = r / Math.sin(th / 2), C = P(X[0] + (u1[0] + u2[0]) / bl * h, X[1] + (u1[1] + u2[1]) / bl * h);
      var a1 = r6(ang(C, T1)), a2 = r6(ang(C, T2));
      o.arc = (a2 - a1 + 360) % 360 <= 180 ? { t: "arc", c: C, r: r, a0: a1, a1: a2, L: e1.L } : { t: "arc", c: C, r: r, a0: a2, a1: a1, L: e1.L };
    }
    return o;
  }

  // ---- commands ----
  function num(t) { return /^-?\d+(\.\d+)?$/.test(t) ? parseFloat(t) : NaN; }
  function xy(t) { var s = t.split(","); return s.length === 2 && !isNaN(num(s[0].trim())) && !isNaN(num(s[1].trim())) ? [num(s[0].trim()), num(s[1].trim())] : null; }
  var last = { off: 10, fil: 0 };
  function start(k) {
    k = ALIAS[k] || k;
    if (k === "undo") return undo();
    cmd = null; snap = null;
    var C = { k: k, pts: [] };
    if (k === "line" || k === "pline" || k === "circle" || k === "rect") { C.ask = "pt"; C.prompt = "Specify first point:"; if (k === "circle") C.prompt = "Specify center point:"; }
    else if (k === "move" || k === "erase") {
      if (sel.length && k === "erase") { eraseSel(); say("Command: ERASE"); return; }
      if (sel.length) { C.ask = "pt"; C.prompt = "Specify base point:"; } else { C.ask = "sel"; C.prompt = "Select objects:"; }
    }
    else if (k === "offset") { C.ask = "num"; C.prompt = "Specify offset distance <" + fmt(last.off) + ">:"; }
    else if (k === "fillet") { C.ask = "num"; C.prompt = "Specify fillet radius <" + fmt(last.fil) + ">:"; }
    else if (k === "layer") { sheet = { title: "New layer", groups: [{ legend: "Layer", fields: [{ k: "n", l: "Name", t: "txt", v: "Layer" + D.layers.length }, { k: "c", l: "Colour", t: "txt", v: "#f0a030" }] }], ok: "Add" }; say("Command: LAYER"); return; }
    else { say("Unknown command \"" + k.toUpperCase() + "\""); return; }
    if (k !== "erase" && k !== "move") sel = [];
    say("Command: " + k.toUpperCase());
    cmd = C;
  }
  function eraseSel() { var s = sel.slice(); edit(function () { D.ents = D.ents.filter(function (e) { return s.indexOf(String(e.n)) < 0; }); }); sel = []; }
  function end() { if (cmd && cmd.k === "pline" && cmd.pts.length > 1) { var pts = cmd.pts; edit(function () { add({ t: "pline", pts: pts, closed: false }); }); } cmd = null; snap = null; }
  function onPoint(q) {
    var C = cmd, p = C.pts, k = C.k;
    p.push(P(q[0], q[1]));
    if (k === "line" && p.length > 1) edit(function () { add({ t: "line", a: p[p.length - 2], b: p[p.length - 1] }); });
    if (k === "line" || k === "pline") { C.prompt = "Specify next point or [" + (k === "pline" && p.length > 2 ? "Close/" : "") + "Undo]:"; return; }
    if (k === "circle") { if (p.length === 1) { C.prompt = "Specify radius:"; return; } edit(function () { add({ t: "circle", c: p[0], r: r6(dist(p[0], p[1])) }); }); return end(); }
    if (k === "rect") { if (p.length === 1) { C.prompt = "Specify other corner point:"; return; } var a = p[0], b = p[1]; edit(function () { add({ t: "pline", pts: [a, [b[0], a[1]], b, [a[0], b[1]]], closed: true }); }); return end(); }
    if (k === "move") {
      if (p.length === 1) { C.prompt = "Specify second point:"; return; }
      var dx = p[1][0] - p[0][0], dy = p[1][1] - p[0][1], s = sel.slice();
      edit(function () { D.ents = D.ents.map(function (e) { return s.indexOf(String(e.n)) >= 0 ? moved(e, dx, dy) : e; }); });
      say("Moved " + s.length + " object(s)"); sel = []; return end();
    }
    if (k === "offset") {
      var o = offset(C.obj, last.off, q);
      if (o) edit(function () { add(o); }); else say("Cannot offset that object");
      C.obj = null; C.ask = "pick"; C.prompt = "Select object to offset or [Exit]:"; C.pts = [];
    }
  }
  function onPick(e, q) {
    var C = cmd;
    if (C.ask === "sel") { if (e && sel.indexOf(String(e.n)) < 0) sel.push(String(e.n)); C.prompt = "Select objects: " + sel.length + " found"; return; }
    if (!e) return;
    if (C.k === "offset") { if (e.t === "text") return say("Cannot offset that object"); C.obj = e; C.ask = "pt"; C.prompt = "Specify point on side to offset:"; return; }
    if (C.k === "fillet") {
      if (e.t !== "line") return say("Select a line");
      if (!C.first) { C.first = [e, q]; C.prompt = "Select second object:"; return; }
      if (e === C.first[0]) return;
      var f = fillet(C.first[0], C.first[1], e, q, last.fil);
      if (typeof f === "string") { say(f); return end(); }
      var a = C.first[0];
      edit(function () {
        D.ents = D.ents.map(function (x) { return x === a ? f.l1 : x === e ? f.l2 : x; });
        if (f.arc) add(f.arc);
      });
      return end();
    }
  }
  function onText(t) {
    var C = cmd;
    if (!C) { if (t.length) start(t.toLowerCase()); return; }
    var v = num(t), kw = t.toLowerCase();
    if (C.ask === "num") {
      if (t.length && !(v >= 0)) return say("Requires a distance");
      if (C.k === "offset") { if (t.length) last.off = v; C.ask = "pick"; C.prompt = "Select object to offset or [Exit]:"; }
      else { if (t.length) last.fil = v; C.ask = "pick"; C.prompt = "Select first object:"; }
      return;
    }
    if (!t.length) {
      if (C.ask === "sel") { if (!sel.length) return end(); if (C.k === "erase") { eraseSel(); return end(); } C.ask = "pt"; C.prompt = "Specify base point:"; return; }
      return end();
    }
    if ((C.k === "line" || C.k === "pline") && (kw === "u" || kw === "undo") && C.pts.length) { C.pts.pop(); if (C.k === "line" && C.pts.length) undo(); return; }
    if (C.k === "pline" && (kw === "c" || kw === "close") && C.pts.length > 2) { var pts = C.pts; edit(function () { add({ t: "pline", pts: pts, closed: true }); }); cmd = null; return; }
    if (C.k === "offset" && (kw === "e" || kw === "exit")) return end();
    if (C.k === "circle" && C.pts.length === 1 && v > 0) return onPoint([C.pts[0][0] + v, C.pts[0][1]]);
    var q = xy(t);
    if (q && C.ask === "pt") return onPoint(q);
    if (!isNaN(v) && C.ask === "pt" && C.pts.length && wp) {   // a distance along the pointer's direction
      var b = C.pts[C.pts.length - 1], l = dist(b, wp) || 1;
      return onPoint([b[0] + (wp[0] - b[0]) / l * v, b[1] + (wp[1] - b[1]) / l * v]);
    }
    say("Invalid input");
  }
  function undo() { if (!undoS.length) return; redoS.push(snapshot()); restore(undoS.pop()); saved++; say("Undo"); }
  function redo() { if (!redoS.length) return; undoS.push(snapshot()); restore(redoS.pop()); saved++; say("Redo"); }
  function extents() {
    var x0 = Infinity, y0 = Infinity, x1 = -Infinity, y1 = -Infinity;
    function inc(p, r) { r = r || 0; x0 = Math.min(x0, p[0] - r); y0 = Math.min(y0, p[1] - r); x1 = Math.max(x1, p[0] + r); y1 = Math.max(y1, p[1] + r); }
    D.ents.forEach(function (e) { if (!shown(e)) return; if (e.c) inc(e.c, e.r); if (e.a) { inc(e.a); inc(e.b); } if (e.p) inc(e.p, e.h); (e.pts || []).forEach(function (p) { inc(p); }); });
    if (x0 > x1) { x0 = 0; y0 = 0; x1 = 400; y1 = 250; }
    var w = Math.max(10, x1 - x0), h = Math.max(10, y1 - y0);
    view = { x: (x0 + x1) / 2, y: (y0 + y1) / 2, s: Math.min(W / (w * 1.1), H / (h * 1.1)) };
  }

  // ---- what the screen reads ----
  function ent(e) {
    var l = 0; D.layers.forEach(function (x, i) { if (x.id === e.L) l = i; });
    var o = { id: e.n, l: l };
    if (e.t === "line") { o.t = 1; o.v = [e.a[0], e.a[1], e.b[0], e.b[1]]; }
    else if (e.t === "circle") { o.t = 2; o.v = [e.c[0], e.c[1], e.r]; }
    else if (e.t === "arc") { o.t = 3; o.v = [e.c[0], e.c[1], e.r, e.a0, e.a1]; }
    else if (e.t === "pline") { o.t = 4; o.v = []; e.pts.forEach(function (p) { o.v.push(p[0], p[1], 0); }); o.closed = !!e.closed; }
    else if (e.t === "text") { o.t = 5; o.v = [e.p[0], e.p[1], e.h, 0, 1]; o.s = e.s || ""; o.just = ""; }
    return o;
  }
  function meta() {
    var cur = 0; D.layers.forEach(function (x, i) { if (x.id === D.cur) cur = i; });
    return { id: D.id, name: D.name, edit: true, dark: true, cur: cur, layers: D.layers.map(function (l) { return { id: l.id, name: l.n, color: l.c, on: l.on !== false }; }) };
  }
  function scene(ents) { return { meta: meta(), chunks: [{ ents: ents.map(ent) }] }; }
  function rub() {
    var C = cmd; if (!C || !wp) return null;
    var p = C.pts, b = p.length ? p[p.length - 1] : null, q = snap ? snap.p : wp, o = [];
    if ((C.k === "line" || C.k === "pline") && b) { if (C.k === "pline") for (var i = 0; i + 1 < p.length; i++) o.push({ t: "line", a: p[i], b: p[i + 1] }); o.push({ t: "line", a: b, b: q }); }
    if (C.k === "circle" && b) o.push({ t: "circle", c: b, r: dist(b, q) });
    if (C.k === "rect" && b) o.push({ t: "pline", pts: [b, [q[0], b[1]], q, [b[0], q[1]]], closed: true });
    if (C.k === "move" && b) sel.forEach(function (n) { var e = byN(n); if (e) o.push(moved(e, q[0] - b[0], q[1] - b[1])); });
    if (C.k === "offset" && C.obj) { var f = offset(C.obj, last.off, wp); if (f) o.push(f); }
    return o.length ? scene(o.map(function (e, i) { e.n = -1 - i; return e; })) : null;
  }
  function props() {
    var es = sel.map(byN).filter(Boolean); if (!es.length) return null;
    if (es.length > 1) return { objects: es.length, layer: es.every(function (e) { return e.L === es[0].L; }) ? es[0].L : "*varies*" };
    var e = es[0], o = { type: KIND[e.t] || e.t, layer: e.L };
    if (e.t === "line") { o.length = r6(dist(e.a, e.b)); o.angle = r6(ang(e.a, e.b)); }
    if (e.c) { o.center = fmt(e.c[0]) + ", " + fmt(e.c[1]); o.radius = e.r; }
    if (e.t === "pline") { o.vertices = e.pts.length; o.closed = !!e.closed; }
    return o;
  }
  function state() {
    var C = cmd, grips = [];
    if (!C) sel.forEach(function (n) { var e = byN(n); if (e) snapPts(e).forEach(function (s) { if (s[1] !== "qua") grips.push({ p: s[0] }); }); });
    var kws = [];
    if (C && (C.k === "line" || C.k === "pline") && C.pts.length) { if (C.k === "pline" && C.pts.length > 2) kws.push(["c", "Close"]); kws.push(["u", "Undo"]); }
    if (C && C.k === "offset" && C.ask === "pick") kws.push(["e", "Exit"]);
    return {
      name: D.name, prompt: C ? C.prompt : "Command:", ask: C ? C.ask : "", toolOn: C ? C.k : "", hov: hov, dark: true,
      saved: saved, undo: undoS.length, redo: redoS.length, n: D.ents.length, xy: wp ? fmt(wp[0]) + ", " + fmt(wp[1]) : "",
      tg: { snap: prefs.snap, ortho: prefs.ortho, grid: prefs.grid, lwt: false }, bar2: {}, kws: kws, hist: hist.slice(-20), sel: sel.slice(),
      layers: D.layers.map(function (l) { return { id: l.id, n: l.n, c: l.c, on: l.on !== false, cur: l.id === D.cur }; }),
      props: props(), sheet: sheet, pick: null, view: view, aside: aside, pal: {}, grips: grips, rub: rub(),
      p: wp, snap: snap ? { p: snap.p, k: snap.k } : null, m: m
    };
  }

  var DO = {
    close: function () { D = null; },
    esc: function () { if (cmd) { say("*Cancel*"); cmd = null; } else sel = []; snap = null; },
    typed: function () { },
    cmd: function (t) { onText(String(t || "").trim()); },
    tool: function (k) { start(k); },
    tg: function (k) { prefs[k] = !prefs[k]; if (k !== "grid") say((k === "snap" ? "<Osnap " : "<Ortho ") + (prefs[k] ? "on>" : "off>")); },
    lay: function (op, id, v) {
      var l = layer(id); if (!l) return;
      edit(function () {
        if (op === "on") l.on = v === null || v === undefined ? l.on === false : !!v;
        else if (op === "cur") { D.cur = id; l.on = true; }
        else if (op === "color") l.c = String(v);
      });
      if (op === "on" && !l.on) sel = sel.filter(function (n) { var e = byN(n); return e && shown(e); });
    },
    prop: function (k, v) { var s = sel.slice(); if (k === "layer" && layer(v)) edit(function () { D.ents.forEach(function (e) { if (s.indexOf(String(e.n)) >= 0) e.L = v; }); }); },
    undo: undo, redo: redo,
    zoomExt: extents,
    view: function (v) { if (v) view = { x: +v.x, y: +v.y, s: Math.max(0.002, +v.s) }; },
    size: function (w, h) { view.x += 0; W = w; H = h; },
    move: function (x, y, md) {
      m = [x, y];
      if (pan) { view.x = pan[2] - (x - pan[0]) / view.s; view.y = pan[3] + (y - pan[1]) / view.s; wp = world(x, y); return; }
      wp = world(x, y);
      var q = point(wp);
      var e = !cmd || cmd.ask !== "pt" ? hit(wp) : null;
      hov = e ? String(e.n) : "";
      if (!snap && q !== wp) wp = q;
    },
    down: function (x, y, md) {
      md = md || {}; m = [x, y]; wp = world(x, y);
      if (md.button === 1) { pan = [x, y, view.x, view.y]; return; }
      if (md.button === 2) { if (md.detail !== 2) onText(""); return; }
      if (md.detail === 2) return;
      if (cmd && cmd.ask === "pt") return onPoint(point(wp));
      var e = hit(wp);
      if (cmd && (cmd.ask === "sel" || cmd.ask === "pick")) return onPick(e, wp);
      if (cmd) return;
      if (!e) { sel = []; return; }
      var i = sel.indexOf(String(e.n));
      if (i >= 0 && md.shift) sel.splice(i, 1); else if (i < 0) sel.push(String(e.n));
    },
    up: function () { pan = null; },
    dbl: function () { },
    leave: function () { m = null; hov = ""; snap = null; },
    wheel: function (x, y, dy) {
      var q = world(x, y), s = Math.max(0.002, Math.min(800, view.s * (dy < 0 ? 1.2 : 1 / 1.2)));
      view = { x: q[0] - (x - W / 2) / s, y: q[1] + (y - H / 2) / s, s: s };
    },
    key: function (k, md) {
      md = md || {};
      if (k === "Delete" && sel.length && !cmd) { eraseSel(); say("Command: ERASE"); }
      if (k === "a" && md.ctrl && !cmd) sel = D.ents.filter(shown).map(function (e) { return String(e.n); });
    },
    sheetAns: function (o) {
      var s = sheet; sheet = null;
      if (!s || !o) return;
      var n = String(o.n || "").trim(); if (!n || layer(n)) return say("That layer name is taken or empty");
      edit(function () { D.layers.push({ id: n, n: n, c: /^#[0-9a-f]{6}$/i.test(o.c) ? o.c : "#ffffff", on: true }); D.cur = n; });
      say("Layer " + n + " added");
    },
    pickAns: function () { }
  };
  var CALL = {
    tools: function () { return { tools: TOOLS, icons: {} }; },
    layout: function () { return {}; },
    sheet: function () { return sheet; },
    state: state,
    scene: function () { return scene(D.ents); }
  };

  return {
    open: function (json, opts, w, h) {
      var d = JSON.parse(json || "{}"), o = JSON.parse(opts || "{}");
      W = +w || 800; H = +h || 600;
      nextN = 1; undoS = []; redoS = []; saved = 0; cmd = null; sel = []; hov = ""; hist = []; aside = []; sheet = null; m = wp = snap = pan = null;
      var layers = (d.layers || []).map(function (l) { return { id: String(l.id), n: String(l.n || l.name || l.id), c: l.c || l.color || "#ffffff", on: l.on !== false }; });
      if (!layers.length) layers.push({ id: "0", n: "0", c: "#ffffff", on: true });
      D = { id: d.id || "", name: d.name || "Drawing", layers: layers, cur: d.cur || layers[0].id, ents: [] };
      (d.ents || []).forEach(function (e) { e = JSON.parse(JSON.stringify(e)); e.n = nextN++; e.L = e.L || D.cur; D.ents.push(e); });
      if (o.prefs) for (var k in o.prefs) prefs[k] = o.prefs[k];
      if (o.view && o.view.s > 0) view = { x: +o.view.x, y: +o.view.y, s: +o.view.s }; else extents();
    },
    do: function (name, args) { if (D && DO[name]) DO[name].apply(null, JSON.parse(args || "[]")); },
    call: function (name, args) { if (!D || !CALL[name]) return null; return JSON.stringify(CALL[name].apply(null, JSON.parse(args || "[]"))); },
    json: function (k) {
      if (k === "prefs") return JSON.stringify(prefs);
      if (k !== "d" || !D) return null;
      return JSON.stringify({ id: D.id, name: D.name, cur: D.cur, layers: D.layers, ents: D.ents.map(function (e) { var o = {}; for (var x in e) if (x !== "n") o[x] = e[x]; return o; }) });
    },
    tick: function () { return 0; }
  };
})();
