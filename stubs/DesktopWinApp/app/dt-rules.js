// Stand-in for the web app's rule script dt-rules.js, which is not in the repository. It is the
// plainest DTPDF the native PDF screen (Pdf1745Rules) calls: it keeps the screen's state as the
// page sets it (mode, tool, sheet, ui, ...), offers the tool groups the page's own editor has,
// picks a sheet of the set by its id, finds words in the texts it is handed, and leaves the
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
      for (var i = 0; i < all.length; i++) if (String(all[i].id) === id) { st.sheet = all[i]; return all[i]; }
      return st.sheet && String(st.sheet.id) === id ? st.sheet : null;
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
