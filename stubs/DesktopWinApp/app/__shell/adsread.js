// Stand-in for the web app's ads reader (__shell/adsread.js), which is not in the repository. The
// shell runs it in its hidden browser on an ad library page and then calls window.__dtAdsRead():
// it waits up to ten seconds for ad cards to appear, then reads each card's advertiser, text,
// start date and link, and the result count the page states. A page that asks to sign in or to
// prove a human is reading it is reported as blocked.
(function () {
  function text(el) { return (el && (el.innerText || el.textContent) || '').replace(/\s+/g, ' ').trim(); }
  window.__dtAdsRead = function () {
    return new Promise(function (ok) {
      var tries = 0;
      (function look() {
        var body = text(document.body);
        var cards = Array.prototype.slice.call(document.querySelectorAll('[data-ad], [role=article], creative-preview'));
        if (!cards.length && /log ?in|sign ?in|captcha|unusual traffic|not a robot/i.test(body))
          return ok({ blocked: 'the page asks to sign in' });
        if (!cards.length && ++tries < 20) return setTimeout(look, 500);
        var m = body.match(/~?\s*([\d.,]+)\s+(results|ads)\b/i);
        ok({
          total: m ? Number(m[1].replace(/[.,]/g, '')) : cards.length,
          ads: cards.map(function (c) {
            var a = c.querySelector('a[href]'), d = text(c).match(/(?:started running on|first shown:?)\s*([^·|]+?\d{4})/i);
            var who = c.querySelector('[data-advertiser], strong, h3, h4');
            return { id: c.getAttribute('data-ad') || '', who: text(who), text: text(c).slice(0, 500),
                     since: d ? d[1].trim() : '', url: a ? a.href : '' };
          })
        });
      })();
    });
  };
})();
