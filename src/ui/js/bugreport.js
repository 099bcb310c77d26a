/* Bug report form (#br-overlay): category, texts, screenshots (file, drop, clipboard, the game's own),
   the logs that go along, sending, and the player's reports with their status. */
(() => {
  const { h, size } = Overlay;
  const t = (k, v) => I18n.t(k, v);
  const root = document.getElementById('br-overlay');
  const f = { cat: null, title: '', desc: '', steps: '', logs: true };  // the form as typed
  let env = null, draft = { shots: [], max: 5 }, logs = null, game = null, list = null;
  let view = 'form', sent = null, busy = false, error = '', invalid = {};

  const btn = (text, onclick, extra) => h('button.btn', Object.assign({ type: 'button', text, onclick }, extra));
  const fail = (e) => { error = I18n.err(e); draw(); };
  const setDraft = (d) => { draft = d; error = ''; draw(); };
  const panel = (title, body, back) => Overlay.panel(root, 'br', view, title, body, close, back);

  function close() {
    Overlay.toggle(root, false);
    // After a sent report the next form starts anew.
    if (sent) { sent = null; view = 'form'; game = null; Bridge.call('bugs.reset', {}).then((d) => (draft = d)); }
  }

  function open() {
    Overlay.toggle(root, true);
    error = '';
    draw();
    Bridge.call('bugs.env', {}).then((e) => { env = e; draft = e.draft; draw(); }, fail);
    Bridge.call('bugs.logsPreview', {}).then((r) => { logs = r.files; draw(); }, fail);
  }

  /** A text field with its length counter; key is the form field, max its limit. */
  function field(key, id, tag, max) {
    const count = h('span.br-count', { text: f[key].length + ' / ' + max });
    const el = h(tag + '#' + id, { value: f[key], maxLength: max, rows: tag === 'textarea' ? 3 : null, oninput: (e) => {
      f[key] = e.target.value;
      invalid[key] = false;
      count.textContent = f[key].length + ' / ' + max;
      e.target.parentNode.classList.remove('is-invalid');
    } });
    return h('label.br-field' + (invalid[key] ? '.is-invalid' : ''), {}, h('span.br-label', { text: t('br.f.' + key) }), el, count);
  }

  /** Files from the picker or a drop, one after another as data URLs. */
  async function addFiles(files) {
    for (const file of files) {
      const data = await new Promise((ok) => { const r = new FileReader(); r.onload = () => ok(r.result); r.readAsDataURL(file); });
      try { setDraft(await Bridge.call('bugs.addImage', { data })); } catch (e) { return fail(e); }
    }
  }
  const paste = () => Bridge.call('bugs.pasteClipboard', {}).then(setDraft, fail);
  const gameShots = () => Bridge.call('bugs.gameShots', {})
    .then((r) => { game = r.shots; error = game.length ? '' : t('br.noGame'); draw(); }, fail);

  function send() {
    invalid = { cat: !f.cat, title: f.title.trim().length < 3, desc: f.desc.trim().length < 3 };
    const code = invalid.cat ? 'bug_category_required' : invalid.title ? 'bug_title_invalid' : invalid.desc ? 'bug_text_invalid' : null;
    if (code) return fail({ code });
    busy = true;
    error = '';
    draw();
    Bridge.call('bugs.submit', { category: f.cat, title: f.title, description: f.desc, steps: f.steps, attachLogs: f.logs })
      .then((r) => {
        sent = r;
        view = 'sent';
        Object.assign(f, { cat: null, title: '', desc: '', steps: '' });
        draft = { shots: [], max: draft.max };
      }, (e) => (error = I18n.err(e)))
      .finally(() => { busy = false; draw(); });
  }

  function showList() {
    view = 'list';
    list = null;
    error = '';
    draw();
    Bridge.call('bugs.list', {}).then((r) => { list = r.items; draw(); }, fail);
  }

  /** Opening a report with a new reply marks the reply seen. */
  const seen = (b) => b.hasNewReply && Bridge.call('bugs.seen', { no: b.no }).then(() => { b.hasNewReply = false; draw(); }, fail);

  function formView() {
    if (!env) return panel(t('br.title'), [!error && h('p', { text: t('ts.loading') }), h('p.br-error', { text: error })]);
    const full = draft.shots.length >= draft.max;
    panel(t('br.title'), [
      h('div.br-field.br-field--cats' + (invalid.cat ? '.is-invalid' : ''), {},
        h('span.br-label', { text: t('br.cat') }),
        h('div.br-cats', {}, env.categories.map((c) => h('button.br-cat' + (f.cat === c ? '.is-on' : ''), {
          type: 'button', 'data-cat': c, text: t('br.cat.' + c),
          onclick: () => { f.cat = c; invalid.cat = false; draw(); },
        })))),
      field('title', 'br-title-input', 'input', 120),
      field('desc', 'br-desc', 'textarea', env.maxTextChars),
      field('steps', 'br-steps', 'textarea', env.maxTextChars),
      h('div.br-field', {},
        h('span.br-label', { text: t('br.images', { n: draft.shots.length, max: draft.max }) }),
        h('div.br-thumbs', {}, draft.shots.map((s) => h('div.br-thumb', {},
          h('img', { src: s.thumb, alt: '' }),
          h('button.br-thumb-x', { type: 'button', text: '×', title: t('br.remove'),
            onclick: () => Bridge.call('bugs.removeImage', { id: s.id }).then(setDraft, fail) })))),
        h('div.br-img-btns', {},
          h('label.btn' + (full ? '.is-disabled' : ''), {}, t('br.file'), h('input', {
            type: 'file', accept: 'image/*', multiple: true, hidden: true, disabled: full,
            onchange: (e) => addFiles([...e.target.files]),
          })),
          btn(t('br.paste'), paste, { disabled: full }),
          env.hasGameShots && btn(t('br.game'), gameShots, { id: 'br-game-btn', disabled: full })),
        h('p.br-hint', { text: t('br.drop') }),
        game && h('div.br-game', {}, game.map((s) => h('button.br-game-shot', {
          type: 'button', title: s.name, disabled: full,
          onclick: () => Bridge.call('bugs.addGameShot', { id: s.id }).then(setDraft, fail),
        }, h('img', { src: s.thumb, alt: s.name }))))),
      h('div.br-field', {},
        h('label.br-check', {}, h('input', { type: 'checkbox', checked: f.logs, onchange: (e) => { f.logs = e.target.checked; draw(); } }), t('br.logs')),
        f.logs && logs && h('ul.br-logs', {}, logs.map((l) => h('li.br-log', { 'data-id': l.id, text: l.name + ' · ' + size(l.bytes) })))),
      h('p.br-error', { text: error }),
      h('div.br-actions', {},
        h('button.link', { type: 'button', text: t('br.mine'), onclick: showList }),
        btn(t(busy ? 'br.sending' : 'br.send'), send, { id: 'br-send', className: 'btn btn-primary', disabled: busy })),
    ]);
  }

  function draw() {
    if (root.hidden) return;
    if (view === 'form') return formView();
    if (view === 'sent') {
      return panel(t('br.title'), [
        h('h3.br-sent-title', { text: t('br.sent', { no: sent.no }) }),
        h('p', { text: t('br.sentText') }),
        h('div.br-actions', {}, btn(t('br.mine'), showList, { id: 'br-sent-list' }), btn(t('br.close'), close)),
      ]);
    }
    panel(t('br.mine'), [
      !list && !error && h('p', { text: t('ts.loading') }),
      list && !list.length && h('p', { text: t('br.none') }),
      list && h('ul.br-list', {}, list.map((b) => h('li.br-item' + (b.hasNewReply ? '.is-new' : ''), { 'data-no': b.no, onclick: () => seen(b) },
        h('div.br-item-head', {},
          h('span.br-no', { text: '#' + b.no }), h('span.br-item-title', { text: b.title }),
          b.hasNewReply && h('span.br-new', { text: t('br.newReply') }),
          h('span.br-chip.is-' + b.status, { text: t('br.status.' + b.status) })),
        h('div.br-meta', { text: t('br.cat.' + b.category) + ' · ' + new Date(b.createdAt).toLocaleString(I18n.lang) }),
        b.staffNote && h('p.br-note', { text: b.staffNote })))),
      h('p.br-error', { text: error }),
    ], () => { view = sent ? 'sent' : 'form'; error = ''; draw(); });
  }

  window.BugReport = { open };
  Overlay.toggle(root, false);
  root.addEventListener('dragover', (e) => e.preventDefault());
  root.addEventListener('drop', (e) => { e.preventDefault(); if (view === 'form') addFiles([...e.dataTransfer.files]); });
  // Ctrl+V outside the text fields takes the clipboard's picture.
  document.addEventListener('paste', (e) => {
    if (!root.hidden && view === 'form' && !/^(INPUT|TEXTAREA)$/.test(e.target.tagName)) { e.preventDefault(); paste(); }
  });
  I18n.onChange(draw);
})();
