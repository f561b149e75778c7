// Runs in the trusted TALRATEC canvas page: hands the materials panel's online area to the native browser.
(() => {
  if (window.__talratecPinterestDock) { window.__talratecDockReport(true); return; }
  const post = message => window.chrome.webview.postMessage(message);
  const covered = [];
  let last, theme;
  const release = () => {
    document.querySelectorAll('[data-native-materials-covered],[data-native-pinterest]').forEach(element => {
      element.removeAttribute('data-native-materials-covered');
      element.removeAttribute('data-native-pinterest');
    });
    for (const element of covered.splice(0)) element.style.visibility = '';
  };
  const report = force => {
    const root = document.documentElement;
    const next = root.dataset.uiTheme === 'dark' || root.classList.contains('dark') ? 'dark' : 'light';
    if (force || next !== theme) post('materials-theme:' + (theme = next));
    const panel = document.querySelector('aside');
    const chrome = panel && panel.querySelector('#web-chrome'), feed = panel && panel.querySelector('#web-feed');
    let message = 'pinterest-slot:';
    if (chrome && feed && chrome.getClientRects().length && feed.getClientRects().length) {
      if (!panel.hasAttribute('data-native-materials-covered')) panel.setAttribute('data-native-materials-covered', '');
      if (!feed.hasAttribute('data-native-pinterest')) feed.setAttribute('data-native-pinterest', '');
      for (const element of [chrome, feed])
        if (element.style.visibility !== 'hidden') { element.style.visibility = 'hidden'; covered.push(element); }
      const area = panel.getBoundingClientRect(), top = chrome.getBoundingClientRect().top;
      message += [area.left, top, area.width, area.bottom - top, innerWidth, innerHeight].map(Math.round).join(',');
    } else if (covered.length || document.querySelector('[data-native-materials-covered],[data-native-pinterest]')) release();
    if (force || message !== last) post(last = message);
  };
  window.__talratecDockReport = report;
  new MutationObserver(() => report(false)).observe(document.documentElement, { attributes: true, childList: true, subtree: true });
  addEventListener('resize', () => report(false));
  window.__talratecPinterestDock = true;
  report(true);
})();
