// Connects to Lanravik's native host (Bridge.Host) and answers each request {id, op, until, ...}
// with {id, result} or {id, error}. Results are text: structured ones go as JSON.
const host = 'com.lanravik.chrome';

// Runs in the page: the same visible controls, indexes and limits as Lanravik's own browser.
function page(a) {
  const els = [...document.querySelectorAll('a[href],button,input:not([type=password]),textarea,select,[role=button]')].filter(e => e.getClientRects().length);
  if (a.op === 'read') return document.body.innerText.slice(0, 32000);
  if (a.op === 'inspect') return els.slice(0, 300).map((e, i) => [i, e.tagName, (e.innerText || e.placeholder || e.getAttribute('aria-label') || '').slice(0, 100)]);
  if (a.op === 'scroll') { scrollBy(0, Number(a.dy) || innerHeight * 0.8); return scrollY; }
  if (a.op === 'pressKey') {
    const t = document.activeElement || document.body;
    for (const type of ['keydown', 'keyup']) t.dispatchEvent(new KeyboardEvent(type, { key: a.key, bubbles: true }));
    if (a.key === 'Enter' && t.form) t.form.requestSubmit();
    return true;
  }
  const e = els[Number(a.control)];
  // An error thrown here would not reach the worker, so it comes back as {error}.
  if (!e) return { error: '控件不存在' };
  if (a.op === 'click') e.click();
  else if (a.op === 'fill' && e.matches('input,textarea')) { e.value = a.text; e.dispatchEvent(new Event('input', { bubbles: true })); }
  else if (a.op === 'select' && e.matches('select')) { e.value = a.value; e.dispatchEvent(new Event('change', { bubbles: true })); }
  else return false;
  return true;
}

async function run(m) {
  const [tab] = await chrome.tabs.query({ active: true, lastFocusedWindow: true });
  switch (m.op) {
    case 'ping': return 'ready';
    case 'tabs': return (await chrome.tabs.query({})).map(t => ({ id: t.id, title: t.title, url: t.url, active: t.active }));
    case 'switchTab': await chrome.tabs.update(Number(m.tab), { active: true }); return true;
    case 'status': case 'panelSync': return tab ? { id: tab.id, title: tab.title, url: tab.url, status: tab.status } : null;
    case 'navigate':
      if (!/^https?:\/\//i.test(m.url || '')) throw Error('请输入 HTTP 或 HTTPS 地址');
      await chrome.tabs.update(tab.id, { url: m.url }); return m.url;
    case 'screenshot': return await chrome.tabs.captureVisibleTab(tab.windowId, { format: 'png' });
    // Nothing is attached to the tab beyond these scripts, so there is nothing to let go of.
    case 'detach': return true;
  }
  if (!tab) throw Error('没有活动标签页');
  const [r] = await chrome.scripting.executeScript({ target: { tabId: tab.id }, func: page, args: [m] });
  if (r.result && r.result.error) throw Error(r.result.error);
  return r.result;
}

function connect() {
  const port = chrome.runtime.connectNative(host);
  port.onMessage.addListener(async m => {
    // The host's first frame, {ready: true}, carries no id.
    if (!m.id) return;
    try {
      if (Date.now() > m.until) throw Error('请求已超时');
      const r = await run(m);
      port.postMessage({ id: m.id, result: typeof r === 'string' ? r : JSON.stringify(r) });
    } catch (e) { port.postMessage({ id: m.id, error: String(e && e.message || e) }); }
  });
  // The host ends when Lanravik's request times out or the browser restarts it; connect again.
  port.onDisconnect.addListener(() => setTimeout(connect, 1000));
}
connect();
