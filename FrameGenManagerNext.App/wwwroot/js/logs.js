'use strict';
// Logs page: logs.tail (on show and on refresh), logs.openFolder and logs.export.
(() => {
  const $ = App.$;
  const status = $('logs-status');
  const text = $('logs-text');

  async function refresh() {
    App.status(status, 'Logs.Status.Reading');
    try {
      const result = await App.busy($('logs-refresh'), App.call('logs.tail'));
      text.textContent = result.text;
      text.scrollTop = text.scrollHeight;
      App.status(status, result.text ? 'Logs.Status.Refreshed' : 'Logs.Status.Empty');
    } catch (error) {
      App.failed(status, 'Logs.Status.ReadFailed', error);
    }
  }

  $('logs-refresh').addEventListener('click', refresh);
  $('logs-open').addEventListener('click', () =>
    App.call('logs.openFolder').catch(error => App.failed(status, 'Logs.Status.OpenFailed', error)));
  // The bridge writes the package, then asks where to save a copy (Logs.ExportDialogTitle).
  $('logs-export').addEventListener('click', async () => {
    App.status(status, 'Logs.Status.Exporting');
    try {
      const result = await App.busy($('logs-export'), App.call('logs.export'));
      App.status(status, 'Logs.Status.Exported', result.path);
    } catch (error) {
      App.failed(status, 'Logs.Status.ExportFailed', error);
    }
  });

  App.pages.logs = { show: refresh };
})();
