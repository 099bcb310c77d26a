/** The four themes of LauncherTheme (src/Services/LauncherTheme.cs) over <html data-theme>; app.setTheme saves a pick. */
window.Theme = {
  all: ['night', 'steel', 'azure', 'bronze'],
  current() { return document.documentElement.dataset.theme; },
  /** Shows a theme without saving it (the window saves what it announces itself). */
  apply(id) { if (this.all.includes(id)) document.documentElement.dataset.theme = id; },
  set(id) {
    this.apply(id);
    return Bridge.call('app.setTheme', { theme: id });
  },
};
