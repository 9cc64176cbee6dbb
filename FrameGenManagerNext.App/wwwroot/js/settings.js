'use strict';
// Settings page: settings.load, settings.save, settings.openFolder and system.openHags.
(() => {
  const $ = App.$;
  const status = $('set-status');

  async function load() {
    try {
      const data = await App.call('settings.load');
      const settings = data.settings;
      $('set-language').value = settings.language;
      $('set-theme').value = settings.theme;
      $('set-covers').checked = settings.showCovers;
      $('set-autoscan').checked = settings.autoScanOnStartup;
      $('set-reframework').checked = settings.autoInstallReframework;
      App.status($('set-mode'), data.portable ? 'Settings.Mode.Portable' : 'Settings.Mode.Installed');
      for (const [name, path] of Object.entries(data.folders)) $('folder-' + name).textContent = path;
    } catch (error) {
      App.failed(status, null, error);
    }
  }

  // Saving a new language makes the bridge send the texts again, so the page changes language.
  $('set-save').addEventListener('click', async () => {
    App.status(status, 'Settings.Status.Saving');
    try {
      await App.busy($('set-save'), App.call('settings.save', {
        language: $('set-language').value,
        theme: $('set-theme').value,
        showCovers: $('set-covers').checked,
        autoScanOnStartup: $('set-autoscan').checked,
        autoInstallReframework: $('set-reframework').checked
      }));
      App.status(status, 'Settings.Status.Saved');
    } catch (error) {
      App.failed(status, 'Settings.Status.SaveFailedCode', error);
    }
  });

  document.querySelectorAll('[data-folder]').forEach(button => button.addEventListener('click', () =>
    App.call('settings.openFolder', { folder: button.dataset.folder }).catch(error => App.failed(status, null, error))));
  $('set-hags').addEventListener('click', () => App.call('system.openHags').catch(error => App.failed(status, null, error)));

  App.pages.settings = { show: load };
})();
