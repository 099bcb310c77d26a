/* Troubleshooting panel (#ts-overlay): a problem and its steps, the diagnostics, the Microsoft installers,
   the administrator restart, the antivirus advice and the support report. Also defines Overlay, the small
   DOM helpers that bugreport.js and install.js (loaded after this file) use too. */
window.Overlay = {
  /** h('li.ts-step#id', {attr|prop|onevent}, ...children): an element; null/false attrs and children are left out. */
  h(tag, attrs, ...kids) {
    const [name, ...rest] = tag.split(/(?=[.#])/), el = document.createElement(name);
    rest.forEach((s) => (s[0] === '#' ? (el.id = s.slice(1)) : el.classList.add(s.slice(1))));
    for (const [k, v] of Object.entries(attrs || {})) {
      if (v == null || v === false) continue;
      if (k.startsWith('on')) el.addEventListener(k.slice(2), v);
      else if (k === 'text') el.textContent = v;
      else if (k in el) el[k] = v;
      else el.setAttribute(k, v);
    }
    el.append(...kids.flat(Infinity).filter((c) => c != null && c !== false));
    return el;
  },
  /** Shows or hides an overlay: the hidden attribute and app.css's .hidden class together. */
  toggle(el, on) { el.hidden = !on; el.classList.toggle('hidden', !on); },
  /** Bytes in words: 1536 -> "1.5 KB". */
  size(n) {
    const u = I18n.t('ts.units').split(',');
    let i = 0;
    for (; n >= 1024 && i < 3; i++) n /= 1024;
    return (i ? n.toFixed(1) : n) + ' ' + u[i];
  },
  /** The panel's head with its title and close button, the body, and a foot with a back link when there is one. */
  panel(root, cls, view, title, body, close, back) {
    const { h } = Overlay;
    root.replaceChildren(h('div.' + cls + '-panel', { 'data-view': view },
      h('div.ov-head', {}, h('h2', { text: title }),
        close && h('button.' + cls + '-close', { type: 'button', text: '×', title: I18n.t('ts.close'), onclick: close })),
      h('div.ov-body', {}, body),
      back && h('div.' + cls + '-foot', {}, h('button.link', { type: 'button', text: I18n.t('ts.back'), onclick: back }))));
    Overlay.toggle(root, true);
  },
};

(() => {
  const { h, size } = Overlay;
  const t = (k, v) => I18n.t(k, v);
  const root = document.getElementById('ts-overlay');
  let draw = null;      // renders the current view again (after an answer, an event or a language switch)
  let progress = null;  // ids reported by diag.progress while the diagnostics run

  const redraw = () => draw && draw();
  const open = (fn) => { draw = fn; fn(); };
  /** A back link to the view shown now. */
  const here = () => { const prev = draw; return () => open(prev); };
  const close = () => { draw = null; Overlay.toggle(root, false); };
  const panel = (view, title, body, back) => Overlay.panel(root, 'ts', view, title, body, close, back);
  const loading = () => h('p.ts-text', { text: t('ts.loading') });
  const btn = (text, onclick, disabled) => h('button.btn', { type: 'button', text, onclick, disabled });
  const fact = (k, v) => (k === 'free' ? size(v) : v === true ? t('ts.yes') : String(v));
  /** The facts worth showing: unknown (null) and false ones are left out. */
  const facts = (f) => Object.entries(f || {}).filter(([, v]) => v != null && v !== false);
  /** The words for a problem code: its ts.p.* text, else the error text of the same code. */
  const words = (code) => { const k = 'ts.p.' + code, s = t(k); return s === k ? I18n.err({ code }) : s; };

  // The steps that fit each problem; any other code gets the default.
  const STEPS = {
    client_dll_missing: ['directx', 'vcredist', 'antivirus', 'diag', 'report'],
    client_crashed: ['directx', 'vcredist', 'antivirus', 'run_admin', 'report'],
    client_removed: ['antivirus', 'diag', 'report'],
    dx9_missing: ['directx', 'diag', 'report'],
    vc_runtime_missing: ['vcredist', 'diag', 'report'],
    ucrt_missing: ['vcredist', 'diag', 'report'],
    update_dir_no_access: ['run_admin', 'antivirus', 'diag', 'report'],
    path_program_files: ['run_admin', 'diag', 'report'],
    default: ['diag', 'antivirus', 'report'],
  };
  const ACTIONS = {
    diag: (back) => diagnostics(back),
    directx: (back) => installer('directx', back),
    vcredist: (back) => installer('vcredist', back),
    antivirus: (back, f) => antivirus(f.path || App.state.clientPath, back),
    run_admin: (back) => admin(back),
    report: (back) => supportReport(back),
  };

  function problem(code, given, back) {
    const f = given || {};
    open(() => panel('problem', t('ts.title'), [
      h('p.ts-lead', { text: words(code) }),
      h('div.ts-code', { text: t('ts.code', { code }) }),
      facts(f).length > 0 && h('dl.ts-facts', {}, facts(f).map(([k, v]) => [h('dt', { text: t('ts.f.' + k) }), h('dd', { text: fact(k, v) })])),
      h('h3', { text: t('ts.steps') }),
      h('ul.ts-steps', {}, (STEPS[code] || STEPS.default).map((a) => h('li.ts-step', { 'data-action': a },
        btn(t('ts.s.' + a), () => ACTIONS[a](here(), f)), h('span.ts-hint', { text: t('ts.sh.' + a) })))),
    ], back));
  }

  function diagnostics(back) {
    const st = { report: null, error: null };
    const run = () => {
      st.report = st.error = null;
      progress = [];
      redraw();
      Bridge.call('diag.run', {}).then((r) => (st.report = r), (e) => (st.error = e))
        .finally(() => { progress = null; redraw(); });
    };
    const again = () => h('div.ts-actions', {}, btn(t('ts.diag.again'), run));
    open(() => {
      const r = st.report;
      panel('diag', t('ts.diag.title'), r ? [
        h('div.ts-summary.is-' + r.summary, { text: t('ts.sum.' + r.summary) }),
        h('ul.ts-diag', {}, r.items.map((i) => h('li.ts-diag-item.is-' + i.status, { 'data-id': i.id },
          h('span.ts-diag-name', { text: t('ts.d.' + i.id) }),
          h('span.ts-diag-facts', { text: facts(i.facts).map(([k, v]) => t('ts.f.' + k) + ': ' + fact(k, v)).join(' · ') }),
          i.problem && i.status !== 'ok' && btn(t('ts.fix'), () => problem(i.problem, i.facts, here()))))),
        again(),
      ] : st.error ? [h('p.ts-text.is-fail', { text: I18n.err(st.error) }), again()] : [
        h('p.ts-text', { text: t('ts.diag.running', { n: (progress || []).length }) }),
        h('ul.ts-diag', {}, (progress || []).map((id) => h('li.ts-diag-item', { 'data-id': id, text: t('ts.d.' + id) }))),
      ], back);
    });
    run();
  }

  function installer(id, back) {
    const st = { info: null, busy: false, result: null, error: null };
    Bridge.call('installer.info', { id }).then((i) => (st.info = i), (e) => (st.error = e)).finally(redraw);
    const go = () => {
      Object.assign(st, { busy: true, result: null, error: null });
      redraw();
      Bridge.call('installer.run', { id, consent: true }).then((r) => (st.result = r), (e) => (st.error = e))
        .finally(() => { st.busy = false; redraw(); });
    };
    const status = () => {
      const r = st.result;
      if (st.busy) return ['is-busy', t('ts.inst.busy')];
      if (st.error) return ['is-fail', I18n.err(st.error)];
      if (!r) return null;
      if (!r.ok) return ['is-fail', t('ts.inst.code', { code: r.exitCode })];
      return r.reboot ? ['is-warn', t('ts.inst.reboot')] : ['is-ok', t(r.dryRun ? 'ts.inst.dry' : 'ts.inst.done')];
    };
    open(() => {
      const i = st.info, s = status();
      panel('installer', t('ts.s.' + id), [
        h('p.ts-text', { text: t('ts.inst.consent') }),
        i ? [
          h('dl.ts-facts-dl', {}, [['host', i.host], ['file', i.fileName], ['max', size(i.maxBytes)], ['url', i.url]]
            .map(([k, v]) => [h('dt', { text: t('ts.inst.' + k) }), h('dd', { text: v })])),
          h('div.ts-actions', {}, btn(t('ts.inst.go'), go, st.busy)),
        ] : !st.error && loading(),
        s && h('p.ts-install-status.' + s[0], { text: s[1] }),
      ], back);
    });
  }

  function admin(back) {
    const st = { isAdmin: null, note: null, error: null };
    Bridge.call('admin.status', {}).then((r) => (st.isAdmin = r.isAdmin), (e) => (st.error = e)).finally(redraw);
    const restart = () => Bridge.call('admin.restart', {})
      .then((r) => (st.note = t(r.dryRun ? 'ts.admin.dry' : 'ts.admin.restarting')), (e) => (st.error = e)).finally(redraw);
    open(() => panel('admin', t('ts.s.run_admin'), [
      st.isAdmin ? h('p.ts-text', { text: t('ts.admin.already') })
        : st.isAdmin === false ? [h('p.ts-text', { text: st.note || t('ts.admin.why') }),
          h('div.ts-actions', {}, btn(t('ts.admin.go'), restart))]
        : !st.error && loading(),
      st.error && h('p.ts-text.is-fail', { text: I18n.err(st.error) }),
    ], back));
  }

  function antivirus(path, back) {
    open(() => panel('antivirus', t('ts.s.antivirus'), [
      h('p.ts-text', { text: t('ts.av.lead') }),
      h('div.ts-path', {}, h('span', { text: t('ts.f.path') + ': ' }), h('code.ts-path-value', { text: path || '—' })),
      h('ol.ts-av-steps', {}, [1, 2, 3, 4, 5].map((n) => h('li', { text: t('ts.av.' + n) }))),
    ], back));
  }

  function supportReport(back) {
    const st = { list: null, path: null, busy: false, error: null };
    Bridge.call('report.preview', {}).then((r) => (st.list = r), (e) => (st.error = e)).finally(redraw);
    const make = () => {
      Object.assign(st, { busy: true, error: null });
      redraw();
      Bridge.call('report.create', {}).then((r) => (st.path = r.path), (e) => (st.error = e))
        .finally(() => { st.busy = false; redraw(); });
    };
    open(() => {
      const l = st.list;
      panel('report', t('ts.s.report'), [
        h('p.ts-text', { text: t('ts.rep.lead') }),
        l ? [
          h('ul.ts-report-list', {}, l.items.map((i) => h('li', { 'data-id': i.id },
            h('span', { text: i.name }), h('span.ts-size', { text: size(i.size) })))),
          h('p.ts-total', { text: t('ts.rep.total', { size: size(l.totalSize) }) }),
          !st.path && h('div.ts-actions', {}, btn(t(st.busy ? 'ts.rep.busy' : 'ts.rep.make'), make, st.busy)),
        ] : !st.error && loading(),
        st.path && h('p.ts-text.is-ok', { text: t('ts.rep.done', { path: st.path }) }),
        st.error && h('p.ts-text.is-fail', { text: I18n.err(st.error) }),
      ], back);
    });
  }

  window.Troubleshoot = {
    show: (code, facts) => problem(code, facts, null),
    diagnostics: () => diagnostics(null),
  };
  Overlay.toggle(root, false);
  Bridge.on('client.problem', (d) => Troubleshoot.show(d.code, d.facts));
  Bridge.on('diag.progress', (d) => { if (progress) { progress.push(d.id); redraw(); } });
  I18n.onChange(redraw);
})();
