// Stand-in for the web app's job rules (jobrules1742.js), which are not in the repository. It is
// the plainest DTJobRules the native job page (JobRulesWin) calls: price(data) works out each
// quote line (quantity times its rate, or times materials plus labour), the subtotal, the GST at
// 10% and the total from the job's own lines, and says whether the job may still be changed.
var DTJobRules = (function () {
  var labels = { draft: 'Draft', sent: 'Sent', won: 'Won', lost: 'Lost' };
  function money(n) {
    var s = (Math.round(n * 100) / 100).toFixed(2).split('.');
    return (n < 0 ? '-$' : '$') + s[0].replace('-', '').replace(/\B(?=(\d{3})+(?!\d))/g, ',') + '.' + s[1];
  }
  function num(v) { return Number(v) || 0; }
  return {
    price: function (d) {
      var S = d && d.S, job = S && S.job;
      if (!job) return { ok: false, why: 'the data holds no job' };
      var lf = d.lf || [], mat = 0, lab = 0, sub = 0;
      var lines = (S.mlines || []).map(function (l, i) {
        var f = lf[i] || ['rate'], q = num(l.qty);
        var rate = f.indexOf('rate') >= 0 ? num(l.rate) : f.reduce(function (s, k) { return s + num(l[k]); }, 0);
        if (f.indexOf('rate') >= 0) mat += q * rate; else { mat += q * num(l.mat); lab += q * num(l.lab); }
        sub += q * rate;
        return { id: l.id, desc: l.desc || '', money: money(q * rate), rateMoney: money(rate) };
      });
      var gst = sub * 0.1, tot = sub + gst, st = job.status || 'draft';
      function pct(v) { return sub > 0 ? Math.round(v / sub * 100) : 0; }
      return {
        ok: true, can: st === 'draft', line: true,
        name: job.name || '', no: job.no || '', client: job.client || '',
        status: st, statusLabel: labels[st] || st, typeLabel: 'Quote', taxWord: 'GST', gstPct: 10,
        barValue: money(tot),
        money: { sub: money(sub), gst: money(gst), tot: money(tot), ex: money(sub), inc: money(tot) },
        lines: lines, extra: [],
        tiles: [['Lines', String(lines.length)], ['Status', labels[st] || st]],
        brk: [{ label: 'Materials', money: money(mat), pct: pct(mat) }, { label: 'Labour', money: money(lab), pct: pct(lab) }]
      };
    }
  };
})();
