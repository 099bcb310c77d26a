/* Install dialog (#inst-overlay): put the launcher (and a client at a bad place) into a lasting folder,
   or move a client found at a bad place into the launcher's client folder. */
(() => {
  const { h, size } = Overlay;
  const t = (k, v) => I18n.t(k, v);
  const root = document.getElementById('inst-overlay');
  let st = null;           // the install.status answer shown
  let view = 'install', dir = '', check = null, seq = 0, move = false, prog = null, result = null, error = '';

  const btn = (text, onclick, extra) => h('button.btn', Object.assign({ type: 'button', text, onclick }, extra));
  const fail = (e) => { error = I18n.err(e); draw(); };
  const close = () => Overlay.toggle(root, false);
  const panel = (title, body) => Overlay.panel(root, 'inst', view, title, body, view !== 'progress' && close);

  function show(status) {
    st = status;
    const ex = st.existing || {};
    view = st.mode === 'moveClient' ? 'moveClient' : 'install';
    [check, prog, result, error] = [null, null, null, ''];
    move = !!(ex.found && ex.separate);
    dir = st.recommended || '';
    Overlay.toggle(root, true);
    draw();
    if (view === 'install' && dir) checkDir(dir);
  }

  /** Checks a typed or picked folder; resolves with its error code (null when it will do). */
  function checkDir(d) {
    const n = ++seq;
    dir = d;
    check = null;
    draw();
    return Bridge.call('install.check', { dir: d }).then((r) => {
      if (n === seq) { check = r; draw(); }
      return r.code;
    });
  }

  const pick = () => Bridge.call('install.pickFolder', { current: dir, title: t('inst.pick') })
    .then((r) => { if (r) { seq++; dir = r.dir; check = r; draw(); } }, fail);

  /** Runs install.run or install.moveClient with the progress view, then the done view. */
  function run(cmd, args, back) {
    view = 'progress';
    prog = null;
    error = '';
    draw();
    Bridge.call(cmd, args).then((r) => { result = r; view = 'done'; }, (e) => { error = I18n.err(e); view = back; }).finally(draw);
  }

  function installView() {
    const ex = st.existing || {};
    panel(t('inst.title'), [
      h('p.inst-text', { text: t('inst.loc.' + st.location) + ' ' + t('inst.lead') }),
      h('label.inst-label', { text: t('inst.dir') }),
      h('div.inst-dir-row', {},
        h('input#inst-dir', { value: dir, spellcheck: false, onchange: (e) => checkDir(e.target.value.trim()) }),
        btn(t('inst.browse'), pick)),
      check && (check.code ? h('p.inst-dir-error', { text: I18n.err({ code: check.code }) })
        : h('p.inst-free', { text: t('inst.free', { size: size(check.free) }) })),
      st.previousInstall && h('p.inst-note', { text: t('inst.previous', { dir: st.previousInstall }) }),
      ex.found && ex.separate && h('label.inst-check', {},
        h('input#inst-move-client', { type: 'checkbox', checked: move, disabled: ex.hostile, onchange: (e) => (move = e.target.checked) }),
        t(ex.hostile ? 'inst.mustMove' : 'inst.moveClient', { dir: ex.clientPath, size: size(ex.size) })),
      error && h('p.inst-error', { text: error }),
      h('div.inst-actions', {},
        btn(t('inst.go'), () => run('install.run', { dir: check.dir, moveClient: move }, 'install'),
          { id: 'inst-go', className: 'btn btn-primary', disabled: !check || !!check.code }),
        btn(t('inst.keep'), () => Bridge.call('install.keepHere', {})
          .then((r) => { close(); App.toast(t('inst.kept', { n: r.shortcuts })); }, fail), { id: 'inst-keep' }),
        btn(t('inst.later'), () => Bridge.call('install.dismiss', {}).then(close, fail), { id: 'inst-decline' })),
    ]);
  }

  function moveView() {
    const ex = st.existing;
    panel(t('inst.mc.title'), [
      h('p.inst-text', { text: t('inst.mc.lead') }),
      h('dl.inst-facts', {}, [['from', ex.from], ['to', ex.target], ['size', size(ex.size)]]
        .map(([k, v]) => [h('dt', { text: t('inst.mc.' + k) }), h('dd', { text: v })])),
      error && h('p.inst-error', { text: error }),
      h('div.inst-actions', {},
        btn(t('inst.mc.go'), () => run('install.moveClient', { dir: ex.from, action: 'move' }, 'moveClient'),
          { id: 'inst-go', className: 'btn btn-primary' }),
        btn(t('inst.mc.decline'), () => Bridge.call('install.moveClient', { dir: ex.from, action: 'decline' })
          .then(close, fail), { id: 'inst-decline' })),
    ]);
  }

  function draw() {
    if (root.hidden) return;
    if (view === 'install') return installView();
    if (view === 'moveClient') return moveView();
    if (view === 'progress') {
      return panel(t('inst.title'), [
        h('p.inst-text', { text: t('inst.phase.' + (prog ? prog.phase : 'launcher')) }),
        h('progress.inst-bar', { max: 1, value: prog && prog.total ? prog.done / prog.total : null }),
        prog && prog.phase === 'client' && h('p.inst-note', { text: size(prog.done) + ' / ' + size(prog.total) }),
      ]);
    }
    const r = result;
    panel(t('inst.doneTitle'), [
      h('p.inst-text', { text: t(r.moved ? 'inst.moved' : 'inst.done', { dir: r.targetDir }) }),
      r.clientMoved && h('p.inst-note', { text: t('inst.clientMoved') }),
      r.restarting ? h('p.inst-note', { text: t('inst.restarting') })
        : [!r.moved && h('p.inst-note', { text: t('inst.noRestart') }), h('div.inst-actions', {}, btn(t('inst.close'), close))],
    ]);
  }

  window.Install = { show, close, checkDir };
  Overlay.toggle(root, false);
  Bridge.on('install.progress', (d) => { prog = d; if (view === 'progress') draw(); });
  I18n.onChange(draw);
})();
