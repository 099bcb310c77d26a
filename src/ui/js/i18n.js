/**
 * Interface texts: i18n/<lang>.json is one flat object of "dotted.key": "text" ({name} placeholders).
 * I18n.err(error) gives the words for a bridge error; I18n.pick({ru, zh, ko}) the current language's text.
 */
(function () {
  const fns = [];
  window.I18n = {
    lang: 'ru',
    dict: {},
    t(key, vars) {
      const s = this.dict[key];
      if (s == null) return key;
      return s.replace(/\{(\w+)\}/g, (m, k) => (vars && vars[k] != null ? vars[k] : m));
    },
    /** err.<code> (err.<code>_sec / _left when the error carries retryAfterSec / attemptsLeft), else the server's words. */
    err(e) {
      e = e || {};
      const k = 'err.' + e.code, vars = { sec: e.retryAfterSec, n: e.attemptsLeft, code: e.code };
      if (e.retryAfterSec != null && this.dict[k + '_sec']) return this.t(k + '_sec', vars);
      if (e.attemptsLeft != null && this.dict[k + '_left']) return this.t(k + '_left', vars);
      if (this.dict[k]) return this.t(k, vars);
      return e.serverMessage || this.t('err.unknown', vars);
    },
    pick(o) { return o ? o[this.lang] || o.ru || o.zh || o.ko || '' : ''; },
    apply(root) {
      (root || document).querySelectorAll('[data-i18n]').forEach((n) => { n.textContent = this.t(n.dataset.i18n); });
      (root || document).querySelectorAll('[data-i18n-title]').forEach((n) => { n.title = this.t(n.dataset.i18nTitle); });
      (root || document).querySelectorAll('[data-i18n-ph]').forEach((n) => { n.placeholder = this.t(n.dataset.i18nPh); });
    },
    onChange(fn) { fns.push(fn); },
    /** Loads and applies a language (ru, zh or ko); <html lang> is ru, zh-CN or ko. */
    async setLang(lang) {
      try { this.dict = await (await fetch('i18n/' + lang + '.json')).json(); } catch (e) { console.error(e); return; }
      this.lang = lang;
      document.documentElement.lang = lang === 'zh' ? 'zh-CN' : lang;
      this.apply(document);
      fns.forEach((fn) => { try { fn(); } catch (x) { console.error(x); } });
    },
  };
})();
