/**
 * The page: titlebar, start, sign-in, main screen (characters, play, server status, news, balance,
 * top-up, support) and settings. Commands and events as LauncherCore and the controllers in src/Bridge
 * register them. Troubleshoot, BugReport and Install are in their own files.
 */
(function () {
  const $ = (id) => document.getElementById(id);
  const t = (k, v) => I18n.t(k, v);
  const esc = (s) => String(s == null ? '' : s).replace(/[&<>"']/g, (c) => '&#' + c.charCodeAt(0) + ';');
  const fmt = (n) => Number(n || 0).toLocaleString(I18n.lang);
  const mb = (b) => (Number(b || 0) / 1048576).toFixed(1);
  const when = (s) => (s ? new Date(s).toLocaleString(document.documentElement.lang, { dateStyle: 'short', timeStyle: 'short' }) : '');
  const exeFor = (l) => ({ zh: 'r2client_zh.exe', ko: 'r2client_ko.exe' })[l] || 'r2client.exe';
  const quiet = () => {};

  const S = { init: {}, clientPath: null, account: null, email: '', chars: null, states: {}, servers: null,
    maintenance: null, statusErr: '', news: [], covers: {}, balance: null, support: null, openTicket: null,
    settings: null, upd: null, routes: null, keys: {} };
  let toastTimer, resendAt = 0, topupRef = null;

  function toast(text) {
    const el = $('toast');
    el.textContent = text;
    el.classList.add('is-visible');
    clearTimeout(toastTimer);
    toastTimer = setTimeout(() => el.classList.remove('is-visible'), 4000);
  }
  window.App = { state: S, toast };

  /** Shows a message and keeps how to word it, so a language switch words it again. */
  const msgs = {};
  function say(id, fn) {
    msgs[id] = fn;
    $(id).textContent = fn ? fn() : '';
  }

  /** Rebuilds an element's HTML only when it changed, so polls don't redraw (and reload covers). */
  function html(id, text) {
    if (S.keys[id] === text) return;
    S.keys[id] = text;
    $(id).innerHTML = text;
  }

  // ------------------------------------------------------------------ shell

  function screen(name) {
    document.body.dataset.screen = name;
    $('login_page').hidden = name !== 'login';
    $('view-main').hidden = name !== 'main';
    $('account-action-btn').hidden = name !== 'main';
  }

  function setLanguage(lang) {
    return Bridge.call('settings.set', { language: lang }).then(renderSettings, (e) => toast(I18n.err(e)));
  }

  function wireShell() {
    document.querySelectorAll('.lang-switch [data-lang]').forEach((b) => { b.onclick = () => setLanguage(b.dataset.lang); });
    // The window moves to the next theme, saves it and announces it (app.theme); Theme.set also works from there.
    const nextTheme = () => Bridge.post({ type: 'accel', key: 'T' });
    $('theme-toggle').onclick = nextTheme;
    document.addEventListener('keydown', (e) => {
      if (e.ctrlKey && e.shiftKey && e.code === 'KeyT') { e.preventDefault(); nextTheme(); }
    });
    Bridge.on('app.theme', (d) => { Theme.apply(d && d.theme); $('set-theme').value = Theme.current(); });
    $('btn-bug').onclick = () => BugReport.open();
    $('btn-minimize').onclick = () => Bridge.call('window.minimize').catch(quiet);
    $('btn-close').onclick = () => Bridge.call('window.close').catch(quiet);
    $('titlebar').addEventListener('mousedown', (e) => {
      if (e.button === 0 && !e.target.closest('button, input, select, .menu')) Bridge.call('window.drag').catch(quiet);
    });
    document.querySelectorAll('.edge').forEach((el) => el.addEventListener('mousedown', (e) => {
      if (e.button === 0) Bridge.call('window.resize', { edge: el.dataset.edge }).catch(quiet);
    }));
    $('account-action-btn').onclick = (e) => { e.stopPropagation(); $('account-menu').hidden = !$('account-menu').hidden; };
    document.addEventListener('click', () => { $('account-menu').hidden = true; });
    $('account-menu').querySelector('[data-key="settings"]').onclick = openSettings;
    $('account-menu').querySelector('[data-key="logout"]').onclick = logout;
    $('upd-open').onclick = openSettings;
  }

  I18n.onChange(() => {
    const logo = 'img/brand/logo_' + (I18n.lang === 'ko' ? 'b' : 'a') + '.svg';
    document.querySelectorAll('.brand-img').forEach((i) => { i.src = logo; });
    document.querySelectorAll('.lang-switch [data-lang]').forEach((b) => b.classList.toggle('active', b.dataset.lang === I18n.lang));
    $('tb-flags').textContent = [S.init.mockApi && t('app.mock'), S.init.dryRunGameLaunch && t('app.dryRun')].filter(Boolean).join(' · ');
    S.keys = {};
    Object.keys(msgs).forEach((id) => say(id, msgs[id]));
    renderChars(); renderServer(); renderNews(); renderSupport(); renderUpdate(S.upd); renderRoutes(S.routes);
    if (S.settings) renderSettings(S.settings);
    tickResend();
  });

  // ------------------------------------------------------------------ start

  async function start() {
    wireShell();
    const init = S.init = await Bridge.call('app.init').catch(() => ({}));
    Theme.apply(init.theme);
    await I18n.setLang(init.language || 'ru');
    (init.running || []).forEach((id) => { S.states[id] = 'running'; });
    renderUpdate(init.launcherUpdate);
    Bridge.call('settings.get').then(renderSettings, quiet);
    pollStatus();
    setInterval(pollStatus, init.statusPollMs || 7000);
    setInterval(pollServers, init.serversPollMs || 60000);
    const inst = init.install && init.install.mode ? init.install : await Bridge.call('install.status').catch(() => null);
    if (inst && (inst.mode === 'install' || inst.mode === 'moveClient')) Install.show(inst);
    if (init.hasStoredSession) {
      try {
        const r = await Bridge.call('auth.resume');
        if (r && !r.needsVerify) return enterMain(r.account);
        if (r && r.account) $('login-email').value = r.account.email;
      } catch (e) { return showLogin(() => I18n.err(e)); }
    }
    showLogin();
  }

  // ------------------------------------------------------------------ sign-in

  function showLogin(msg) {
    S.account = null;
    screen('login');
    codeStep(false);
    say('login-error', msg);
  }

  function codeStep(on) {
    $('login-email-form').hidden = on;
    $('login-code-form').hidden = !on;
    if (on) $('auth-code').focus();
  }

  function tickResend() {
    const left = Math.ceil((resendAt - Date.now()) / 1000), b = $('auth-resend');
    b.disabled = left > 0;
    b.textContent = left > 0 ? t('login.resendIn', { sec: left }) : t('login.resend');
  }
  setInterval(tickResend, 1000);

  async function sendCode(e) {
    if (e) e.preventDefault();
    const email = $('login-email').value.trim();
    say('login-error');
    $('login-action').disabled = true;
    try {
      const r = await Bridge.call('auth.start', { email });
      S.email = email;
      resendAt = Date.now() + 1000 * (r.resendSec ?? 60);
      say('login-sent', () => t('login.sent', { email }));
      $('auth-code').value = '';
      codeStep(true);
    } catch (err) {
      say('login-error', () => I18n.err(err));
      // A code was sent a moment ago: it still works, so go on to it.
      if (err.code === 'rate_limited' && err.retryAfterSec) {
        S.email = email;
        resendAt = Date.now() + 1000 * err.retryAfterSec;
        say('login-sent', () => t('login.sent', { email }));
        codeStep(true);
      }
    } finally {
      $('login-action').disabled = false;
      tickResend();
    }
  }

  async function verify(e) {
    e.preventDefault();
    say('login-error');
    $('auth-action').disabled = true;
    try {
      const r = await Bridge.call('auth.verify', { email: S.email, code: $('auth-code').value.trim() });
      enterMain(r.account);
    } catch (err) {
      say('login-error', () => I18n.err(err));
      if (err.code === 'code_expired' || err.code === 'too_many_attempts') { codeStep(false); resendAt = 0; }
    } finally {
      $('auth-action').disabled = false;
    }
  }

  async function logout() {
    await Bridge.call('auth.logout').catch(quiet);
    showLogin();
  }

  Bridge.on('session.expired', () => { if (S.account) showLogin(() => t('login.expired')); });

  // ------------------------------------------------------------------ main screen

  function enterMain(account) {
    S.account = account;
    $('account-action-btn').textContent = account ? account.email : '';
    screen('main');
    tab('news');
    loadChars(); loadBalance(); loadSupport();
    Bridge.call('client.poll').then((r) => { if (r && r.newer) offerClient(r.version); }, quiet);
  }

  function tab(name) {
    document.querySelectorAll('.nav-btn').forEach((b) => b.classList.toggle('active', b.dataset.tab === name));
    $('news-pane').hidden = name !== 'news';
    $('support-pane').hidden = name !== 'support';
    if (name === 'support') loadSupport();
  }

  // characters
  const charName = (c) => c.label || t('main.charN', { n: c.number });
  const selected = () => S.chars && S.chars.characters.find((c) => c.id === S.chars.selectedId);

  async function loadChars() {
    try {
      S.chars = await Bridge.call('game.accounts.list');
      (S.chars.running || []).forEach((id) => { S.states[id] = 'running'; });
      say('acc-error');
    } catch (e) { say('acc-error', () => I18n.err(e)); }
    renderChars();
  }

  function renderChars() {
    const r = S.chars;
    if (r) {
      html('acc-list', r.characters.map((c) => `<div class="acc-row${c.id === r.selectedId ? ' selected' : ''}" data-id="${c.id}">`
        + `<span class="acc-name">${esc(charName(c))}</span><span class="muted">#${c.number}</span>`
        + (c.banned ? `<span class="tag bad">${esc(t('main.banned'))}</span>` : '')
        + (S.states[c.id] === 'running' ? `<span class="tag">${esc(t('main.inGame'))}</span>` : '')
        + `<button class="acc-edit link" title="${esc(t('main.rename'))}">✎</button></div>`).join(''));
      const full = r.createdToday >= r.createLimitPerDay;
      $('acc-new-create').disabled = $('acc-new-label').disabled = full;
      $('acc-limit').textContent = t(full ? 'main.limitFull' : 'main.limit', { n: r.createdToday, max: r.createLimitPerDay });
    }
    renderPlay();
    renderBalance();
  }

  $('acc-list').onclick = (e) => {
    const row = e.target.closest('.acc-row');
    if (!row || e.target.closest('form')) return;
    const id = Number(row.dataset.id);
    if (e.target.closest('.acc-edit')) return rename(row, id);
    Bridge.call('game.accounts.select', { id }).then((r) => { S.chars.selectedId = r.selectedId; renderChars(); },
      (err) => { say('acc-error', () => I18n.err(err)); });
  };

  function rename(row, id) {
    const c = S.chars.characters.find((x) => x.id === id);
    row.querySelector('.acc-name').innerHTML = `<form><input id="acc-edit-input" maxlength="24" value="${esc(c.label || '')}"></form>`;
    S.keys['acc-list'] = null;
    const input = $('acc-edit-input');
    input.focus();
    input.onblur = () => renderChars();
    input.form.onsubmit = (e) => {
      e.preventDefault();
      input.onblur = null;
      Bridge.call('game.accounts.rename', { id, label: input.value })
        .then(() => { say('acc-error'); loadChars(); }, (err) => { say('acc-error', () => I18n.err(err)); renderChars(); });
    };
  }

  $('acc-new').onsubmit = (e) => {
    e.preventDefault();
    Bridge.call('game.accounts.create', { label: $('acc-new-label').value }).then(() => {
      $('acc-new-label').value = '';
      say('acc-error');
      loadChars(); loadBalance();
    }, (err) => { say('acc-error', () => I18n.err(err)); });
  };

  // play
  function serverBlock() {
    if (S.maintenance && S.maintenance.active) return t('main.srv.maintenance');
    if (!S.servers || !S.servers.length || S.servers.some((s) => s.status === 'online')) return '';
    const st = S.servers[0].status;
    return t('main.srv.' + (st === 'saving' || st === 'maintenance' ? st : 'offline'));
  }

  function renderPlay() {
    const b = $('btn-play'), c = selected(), st = (c && S.states[c.id]) || 'ready';
    const why = !c ? t('main.noChar') : c.banned ? I18n.err({ code: 'banned' })
      : serverBlock() || (st === 'running' ? t('main.runningWhy') : '');
    b.dataset.state = st;
    b.textContent = t('main.play.' + st);
    b.disabled = !!why || st === 'starting';
    b.title = why;
    $('play-char').textContent = c ? charName(c) : '';
  }

  function playMsg(fn, bad) {
    say('play-msg', fn);
    $('play-msg').classList.toggle('is-error', !!bad);
  }

  $('btn-play').onclick = async () => {
    const c = selected();
    if (!c) return;
    if (S.init.closeRunningClient && Object.values(S.states).includes('running') && !confirm(t('main.askRunning'))) return;
    S.states[c.id] = 'starting';
    playMsg(null, false);
    renderPlay();
    try {
      const r = await Bridge.call('game.play', { gameAccountId: c.id }) || {};
      window.playExe = r.exe;
      if (r.dryRun) { S.states[c.id] = 'ready'; playMsg(() => t('main.dryPlay', { exe: r.exe || '' }), false); }
      else if (S.states[c.id] === 'starting') S.states[c.id] = 'running';
    } catch (e) {
      S.states[c.id] = 'ready';
      playMsg(() => I18n.err(e), true);
      if (e.code === 'server_offline') pollStatus();
    }
    renderChars();
  };

  Bridge.on('game.state', (d) => { S.states[d.gameAccountId] = d.state === 'starting' || d.state === 'running' ? d.state : 'ready'; renderChars(); });
  Bridge.on('game.exited', (d) => { S.states[d.gameAccountId] = 'ready'; renderChars(); });

  // server status and news
  async function pollStatus() {
    try {
      const st = await Bridge.call('launcher.status');
      S.servers = st.servers;
      S.maintenance = st.maintenance;
      S.news = st.news || [];
      S.statusErr = '';
      if (st.availableGameLanguages) S.init.availableGameLanguages = st.availableGameLanguages;
      if (st.launcherUpdate) renderUpdate(st.launcherUpdate);
      notifyNews();
    } catch (e) { S.statusErr = I18n.err(e); }
    renderServer();
    renderNews();
  }

  async function pollServers() {
    try {
      const r = await Bridge.call('launcher.servers');
      S.servers = r.servers;
      S.maintenance = r.maintenance;
      renderServer();
    } catch (e) { /* the status poll shows the connection */ }
    if (S.account) loadSupport();
  }

  function renderServer() {
    const m = S.maintenance && S.maintenance.active, s = (S.servers || [])[0], b = $('server-banner');
    b.textContent = (m && I18n.pick(S.maintenance.title)) || serverBlock() || S.statusErr;
    b.hidden = !b.textContent;
    $('play-server').textContent = s ? I18n.pick(s.name) + ' · ' + t('main.srv.' + (['online', 'saving', 'maintenance'].includes(s.status) ? s.status : 'offline')) : '';
    renderPlay();
  }

  function renderNews() {
    html('news-list', S.news.map((n) => `<article class="news-item">`
      + (n.img ? `<img class="news-cover" data-img="${esc(n.img)}" alt="" hidden>` : '')
      + `<div class="news-body"><div class="muted">${esc(n.date)}${n.pin ? ` <span class="tag">${esc(t('main.pinned'))}</span>` : ''}</div>`
      + `<h4>${esc(I18n.pick(n.title))}</h4><p>${esc(I18n.pick(n.text))}</p>`
      + (n.url ? `<button class="link news-more" data-url="${esc(n.url)}">${esc(t('main.more'))}</button>` : '')
      + '</div></article>').join('') || `<p class="muted">${esc(t('main.noNews'))}</p>`);
    document.querySelectorAll('#news-list .news-cover').forEach(async (img) => {
      const url = img.dataset.img;
      if (!(url in S.covers)) S.covers[url] = await Bridge.call('news.cover', { url }).then((r) => r && r.src, () => null);
      if (S.covers[url]) { img.src = S.covers[url]; img.hidden = false; }
    });
  }

  $('news-list').onclick = (e) => {
    const more = e.target.closest('.news-more');
    if (more) Bridge.call('shell.openUrl', { url: more.dataset.url }).catch((err) => toast(I18n.err(err)));
  };

  /** A news item newer than the last one seen goes to the tray while the window is not focused. */
  function notifyNews() {
    const top = S.news.reduce((a, n) => (!a || n.id > a.id ? n : a), null);
    if (!top) return;
    const seen = Number(localStorage.getItem('newsSeen'));
    localStorage.setItem('newsSeen', top.id);
    if (!seen || top.id <= seen || document.hasFocus()) return;
    const title = I18n.pick(top.title);
    Bridge.call('app.notify', { title, body: I18n.pick(top.text), tag: String(top.id) })
      .then((r) => { if (!r || !r.shown) toast(title); }, () => toast(title));
  }

  // balance and top-up
  async function loadBalance() {
    try {
      S.balance = await Bridge.call('account.balance');
      $('balance').dataset.state = 'ok';
    } catch (e) {
      S.balance = null;
      $('balance').dataset.state = 'error';
      $('balance').querySelector('.bal-sub').textContent = I18n.err(e);
    }
    renderBalance();
  }

  function renderBalance() {
    const b = S.balance, box = $('balance');
    if (!b) return;
    box.querySelector('.bal-num').textContent = fmt(b.total);
    const names = {};
    ((S.chars && S.chars.characters) || []).forEach((c) => { names[c.id] = charName(c); });
    box.querySelector('.bal-sub').innerHTML = esc(t('main.balShared', { n: fmt(b.shared) }))
      + (b.accounts || []).map((a) => `<br>${esc(names[a.id] || t('main.charN', { n: a.number }))}: ${esc(fmt(a.effective))}`).join('');
  }

  function topupView(view, fn) {
    document.querySelector('.topup-panel').dataset.view = view;
    $('topup-form').hidden = view !== 'form';
    say('topup-status', fn);
  }

  $('btn-topup').onclick = () => { $('topup-overlay').hidden = false; topupView('form'); };
  $('topup-close').onclick = () => { $('topup-overlay').hidden = true; topupRef = null; };
  $('topup-form').onsubmit = async (e) => {
    e.preventDefault();
    const coins = Number($('topup-amount').value);
    try {
      const o = await Bridge.call('account.topup.create', { coins, method: $('topup-method').value });
      const r = await Bridge.call('topup.openCheckout', { url: o.widgetUrl });
      topupView('waiting', () => t('main.tuWaiting', { sum: (o.payAmountMinor / 100).toFixed(2) + ' ' + o.payCurrency })
        + (r.opened ? '' : ' ' + t('main.dryUrl', { url: r.url })));
      pollOrder(o.orderRef, coins);
    } catch (err) { say('topup-status', () => I18n.err(err)); }
  };

  function pollOrder(ref, coins) {
    topupRef = ref;
    setTimeout(async () => {
      if (topupRef !== ref) return; // closed
      let o;
      try { o = await Bridge.call('account.topup.order', { orderRef: ref }); } catch (e) { return pollOrder(ref, coins); }
      if (o.status === 'paid' || o.status === 'succeeded') { topupView('done', () => t('main.tuPaid', { n: fmt(coins) })); loadBalance(); }
      else if (['failed', 'cancelled', 'canceled', 'expired'].includes(o.status)) topupView('done', () => t('main.tuFailed'));
      else pollOrder(ref, coins);
    }, 3000);
  }

  $('btn-site').onclick = () => Bridge.call('site.open', { page: 'account' })
    .then((r) => { if (!r.opened) toast(t('main.dryUrl', { url: r.url })); }, (e) => toast(I18n.err(e)));

  // support
  async function loadSupport() {
    try { S.support = await Bridge.call('support.list'); } catch (e) { S.support = null; html('support-list', esc(I18n.err(e))); return; }
    renderSupport();
  }

  function renderSupport() {
    const s = S.support;
    if (!s) return;
    $('nav-support').hidden = !(s.unseenCount > 0);
    $('nav-support').textContent = s.unseenCount;
    html('support-list', s.items.map((x) => {
      const open = S.openTicket === x.no, who = x.account ? x.account.label || t('main.charN', { n: x.account.number }) : '';
      return `<div class="ticket-row${x.hasNewAnswer ? ' unread' : ''}${open ? ' open' : ''}" data-no="${x.no}">`
        + `<div class="sup-head"><b>#${x.no}</b> ${esc(x.kindLabel)} <span class="tag st-${esc(x.status)}">${esc(x.statusLabel)}</span>`
        + `<span class="muted">${esc(who)} · ${esc(when(x.createdAt))}</span></div>`
        + `<div class="sup-bubble sup-bubble-mine">${esc(x.body)}</div>`
        + (open && x.answer ? `<div class="sup-reply"><div class="sup-reply-title muted">${esc(t('main.supAnswer', { at: when(x.answer.at) }))}</div>`
          + `<div class="sup-bubble">${esc(x.answer.text)}</div></div>` : '')
        + '</div>';
    }).join('') || `<p class="muted">${esc(t('main.supEmpty'))}</p>`);
  }

  $('support-list').onclick = (e) => {
    const row = e.target.closest('.ticket-row');
    if (!row) return;
    const no = Number(row.dataset.no), x = S.support.items.find((i) => i.no === no);
    S.openTicket = S.openTicket === no ? null : no;
    renderSupport();
    if (x && x.hasNewAnswer) Bridge.call('support.seen', { no }).then(loadSupport, (err) => toast(I18n.err(err)));
  };
  document.querySelectorAll('.nav-btn').forEach((b) => { b.onclick = () => tab(b.dataset.tab); });
  $('back-to-news').onclick = () => tab('news');
  // A click on the tray notice of a news item opens the news, unless an overlay is open.
  Bridge.on('app.notifyClicked', () => { if (!document.querySelector('.overlay:not(.hidden):not([hidden])')) tab('news'); });

  // ------------------------------------------------------------------ settings

  function openSettings() {
    $('account-menu').hidden = true;
    $('settings-overlay').hidden = false;
    Bridge.call('settings.get').then(renderSettings, quiet);
    Bridge.call('launcher.update.state').then(renderUpdate, quiet);
    loadRoutes('route.list');
  }
  $('settings-close').onclick = () => { $('settings-overlay').hidden = true; };

  function renderSettings(v) {
    if (!v) return;
    S.settings = v;
    S.clientPath = v.clientPath;
    if (v.language && v.language !== I18n.lang) return I18n.setLang(v.language); // comes back here through onChange
    $('set-client-path').value = v.clientPath || '';
    say('set-client-msg', () => t(v.clientFound ? 'set.clientFound' : 'set.clientMissing'));
    $('set-lang').value = v.languageSetting || 'auto';
    const langs = (S.init.availableGameLanguages || []).length ? S.init.availableGameLanguages : ['ru', 'zh', 'ko'];
    $('set-game-lang').innerHTML = `<option value="">${esc(t('set.glFollow'))}</option>`
      + langs.map((l) => `<option value="${esc(l)}">${esc(t('set.langName.' + l))}</option>`).join('');
    $('set-game-lang').value = v.gameLanguageChosen ? v.gameLanguage : '';
    $('set-gl-client').textContent = exeFor(v.gameLanguage);
    $('set-gl-reset').hidden = !v.gameLanguageChosen;
    $('set-minimize').checked = !!v.minimizeOnLaunch;
    $('set-theme').value = Theme.current();
    $('set-version').textContent = v.version || '';
  }

  const saveSetting = (args, msg) => Bridge.call('settings.set', args).then(renderSettings, (e) => say(msg, () => I18n.err(e)));

  $('set-client-pick').onclick = async () => {
    const r = await Bridge.call('settings.pickFolder', { title: t('set.client') }).catch((e) => ({ error: e.code }));
    if (!r) return; // cancelled
    if (r.error) { say('set-client-msg', () => I18n.err({ code: r.error })); return; }
    saveSetting({ clientPath: r.path }, 'set-client-msg');
  };
  $('set-client-path').oninput = () => Bridge.call('settings.checkClient', { path: $('set-client-path').value.trim() })
    .then((r) => { say('set-client-msg', () => t(r.ok ? 'set.clientFound' : 'set.clientMissing')); }, quiet);
  $('set-client-save').onclick = () => saveSetting({ clientPath: $('set-client-path').value }, 'set-client-msg');
  $('set-lang').onchange = (e) => setLanguage(e.target.value);
  $('set-game-lang').onchange = (e) => saveSetting({ gameLanguage: e.target.value || null }, 'set-glmsg');
  $('set-gl-reset').onclick = () => saveSetting({ gameLanguage: null }, 'set-glmsg');
  $('set-minimize').onchange = (e) => saveSetting({ minimizeOnLaunch: e.target.checked }, 'set-glmsg');
  $('set-theme').onchange = (e) => Theme.set(e.target.value).catch((err) => toast(I18n.err(err)));
  $('set-game-options').onclick = () => {
    say('set-glmsg');
    Bridge.call('game.options').then((r) => { say('set-glmsg', () => t(r.dryRun ? 'set.optDry' : r.alreadyRunning ? 'set.optRunning' : 'set.optOpened')); },
      (e) => { say('set-glmsg', () => I18n.err(e)); });
  };
  $('set-logs').onclick = () => Bridge.call('app.openLogs').catch((e) => toast(I18n.err(e)));
  $('btn-diagnostics').onclick = () => Troubleshoot.diagnostics();

  // the launcher's own update
  function renderUpdate(v) {
    if (!v) return;
    S.upd = v;
    const st = ['checking', 'downloading', 'ready', 'restarting', 'error'].includes(v.state) ? v.state : v.available ? 'idle' : 'off';
    let text = t('set.upd.' + st, { v: v.readyVersion, pct: v.bytesTotal ? Math.floor((100 * v.bytesDone) / v.bytesTotal) : 0 });
    if (st === 'error' && v.error) text += ' ' + I18n.err(v.error);
    if (v.mandatory) text = t('set.upd.mandatory', { v: v.minimum }) + ' ' + text;
    if (v.rolledBack) text += ' ' + t('set.upd.rolledBack', v.rolledBack);
    $('set-version').textContent = v.current || '';
    $('set-upd-text').textContent = text;
    $('set-upd-apply').hidden = st !== 'ready';
    $('set-upd-retry').hidden = st !== 'error';
    $('set-upd-site').hidden = !v.mandatory;
    $('upd-bar').hidden = !(st === 'ready' || v.mandatory);
    $('upd-text').textContent = text;
  }
  Bridge.on('launcher.update', renderUpdate);
  $('set-upd-apply').onclick = () => Bridge.call('launcher.update.apply').catch((e) => toast(I18n.err(e)));
  $('set-upd-retry').onclick = () => Bridge.call('launcher.update.retry').then(renderUpdate, (e) => toast(I18n.err(e)));
  $('set-upd-site').onclick = () => Bridge.call('launcher.openSite').catch((e) => toast(I18n.err(e)));

  // the game files
  const filesText = (fn) => say('set-files-text', fn);
  function offerClient(version) {
    toast(t('set.filesNewer', { v: version || '' }));
    filesText(() => t('set.filesNewer', { v: version || '' }));
    $('set-files-update').hidden = false;
  }
  Bridge.on('client.ask', (d) => offerClient(d && d.version));
  $('set-files-check').onclick = () => {
    filesText(() => t('set.filesChecking'));
    Bridge.call('client.check').then((r) => {
      filesText(() => (!r.available ? t('set.filesOff') : r.upToDate ? t('set.filesOk', { v: r.version })
        : t('set.filesNeed', { n: r.files, mb: mb(r.bytes), v: r.version })));
      $('set-files-update').hidden = !r.available || r.upToDate;
    }, (e) => filesText(() => I18n.err(e)));
  };
  $('set-files-update').onclick = () => {
    $('set-files-cancel').hidden = false;
    Bridge.call('client.update').then((r) => { $('set-files-update').hidden = r.upToDate; filesText(() => t(r.upToDate ? 'set.filesDone' : 'set.filesStill')); },
      (e) => filesText(() => I18n.err(e)))
      .finally(() => { $('set-files-cancel').hidden = true; });
  };
  $('set-files-cancel').onclick = () => Bridge.call('client.cancel').catch(quiet);
  Bridge.on('client.update', (p) => {
    if (p.name !== 'idle') filesText(() => t(p.name === 'check' ? 'set.filesProgressCheck' : 'set.filesProgress',
      { done: p.filesDone, total: p.filesTotal, mb: mb(p.bytesDone), mbt: mb(p.bytesTotal) }));
  });

  // the connection route
  function loadRoutes(cmd, args) {
    if (cmd === 'route.probe') say('set-route-msg', () => t('set.routeMeasuring'));
    Bridge.call(cmd, args).then(renderRoutes, (e) => { say('set-route-msg', () => I18n.err(e)); });
  }

  function renderRoutes(v) {
    if (!v) return;
    S.routes = v;
    $('set-route-row').hidden = !v.hasRelays;
    const name = (r) => (I18n.pick(r.name) || r.id) + (r.region ? ' (' + r.region + ')' : '');
    $('set-route').innerHTML = `<option value="auto">${esc(t('set.routeAuto'))}</option>` + v.routes.map((r) => `<option value="${esc(r.id)}">`
      + `${esc(name(r))} · ${esc(r.estimateMs != null ? r.estimateMs + ' ms' : t('set.route.' + (r.status === 'none' ? 'none' : 'unknown')))}</option>`).join('');
    $('set-route').value = v.configured;
    const sel = v.routes.find((r) => r.id === v.selected);
    say('set-route-msg', () => v.measuring ? t('set.routeMeasuring') : sel ? t('set.routeNow', { name: name(sel) }) : '');
  }
  Bridge.on('route.state', renderRoutes);
  $('set-route').onchange = (e) => loadRoutes('route.select', { id: e.target.value });
  $('set-route-probe').onclick = () => loadRoutes('route.probe');

  // ------------------------------------------------------------------ wiring

  $('login-email-form').onsubmit = sendCode;
  $('login-code-form').onsubmit = verify;
  $('auth-resend').onclick = sendCode;
  $('auth-back').onclick = () => { codeStep(false); say('login-error'); };
  start();
})();
