/**
 * The bridge to the launcher (src/Bridge/BridgeHost.cs). Out: {id, cmd, args}; in: {id, ok, data|error}
 * answers and {evt, data} events. Bridge.call(cmd, args) resolves with data or rejects with the error
 * object {code, message, retryAfterSec, attemptsLeft, serverMessage}; Bridge.on(evt, fn) subscribes.
 */
(function () {
  const wv = window.chrome && window.chrome.webview;
  const pending = new Map();
  const subs = {};
  let next = 1;

  if (wv) wv.addEventListener('message', (e) => {
    const m = e.data;
    if (!m || typeof m !== 'object') return;
    if (m.evt) {
      (subs[m.evt] || []).forEach((fn) => { try { fn(m.data); } catch (x) { console.error(x); } });
      return;
    }
    const p = pending.get(m.id);
    if (!p) return;
    pending.delete(m.id);
    if (m.ok) p.resolve(m.data);
    else p.reject(m.error || { code: 'unknown' });
  });

  window.Bridge = {
    call(cmd, args) {
      if (!wv) return Promise.reject({ code: 'unknown_command', message: 'No bridge' });
      const id = next++;
      return new Promise((resolve, reject) => {
        pending.set(id, { resolve, reject });
        wv.postMessage({ id, cmd, args: args || {} });
      });
    },
    on(evt, fn) { (subs[evt] = subs[evt] || []).push(fn); },
    /** A string message for the window itself, e.g. {type: 'accel', key: 'T'}. */
    post(msg) { if (wv) wv.postMessage(JSON.stringify(msg)); },
  };
})();
