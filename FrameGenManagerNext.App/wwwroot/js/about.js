'use strict';
// About page: about.info, about.openData, update.check, update.download (progress, cancel),
// update.install and update.openLink.
(() => {
  const $ = App.$;
  const status = $('update-status');
  const megabytes = bytes => (bytes / 1048576).toFixed(1);
  let download = null;

  async function load() {
    try {
      const info = await App.call('about.info');
      $('about-version').textContent = info.version;
      $('about-runtime').textContent = info.runtime + (info.browser ? ' · WebView2 ' + info.browser : '');
      $('about-data').textContent = info.dataDirectory;
      App.status($('about-portable'), info.portable ? 'About.PortableYes' : 'About.PortableNo');
    } catch (error) {
      App.failed(status, null, error);
    }
  }

  $('about-open-data').addEventListener('click', () => App.call('about.openData').catch(error => App.failed(status, null, error)));

  $('update-check').addEventListener('click', async () => {
    $('update-panel').hidden = true;
    App.status(status, 'Common.Checking');
    try {
      const update = await App.busy($('update-check'), App.call('update.check'));
      if (!update.available) {
        App.status(status, 'Update.UpToDate');
        return;
      }
      App.status(status, 'Update.Available');
      $('update-current').textContent = update.current;
      $('update-latest').textContent = update.latest;
      const notes = $('update-notes');
      if (update.notes) {
        notes.removeAttribute('data-t');
        notes.textContent = update.notes;
      } else {
        App.status(notes, 'Update.NoNotes');
      }
      $('update-quark').hidden = !update.quark;
      $('update-baidu').hidden = !update.baidu;
      $('update-progress').hidden = true;
      $('update-panel').hidden = false;
    } catch (error) {
      App.failed(status, 'Update.CheckFailed', error);
    }
  });

  // Downloads with progress, then starts the installer, which closes the program.
  $('update-install').addEventListener('click', async () => {
    const bar = $('update-bar');
    const bytes = $('update-bytes');
    $('update-progress').hidden = false;
    $('update-cancel').hidden = false;
    $('update-install').disabled = true;
    App.status(status, 'Update.Downloading');
    download = App.call('update.download', {}, progress => {
      if (progress.total > 0) {
        bar.max = progress.total;
        bar.value = progress.received;
      } else {
        bar.removeAttribute('value');
      }
      bytes.removeAttribute('data-t');
      bytes.textContent = megabytes(progress.received) + ' / ' + megabytes(progress.total) + ' MB · '
        + megabytes(progress.bytesPerSecond) + ' MB/s · ' + App.t('Update.Source', progress.source);
    });
    try {
      const result = await download;
      App.status(bytes, 'Update.Downloaded', result.path);
      App.status(status, 'Update.Installing');
      try {
        await App.call('update.install');
      } catch (error) {
        App.failed(status, 'Update.InstallFailed', error);
      }
    } catch (error) {
      if (error.code === 'OperationCancelled') App.status(status, 'Update.Available');
      else App.failed(status, 'Update.DownloadFailed', error);
    } finally {
      download = null;
      $('update-cancel').hidden = true;
      $('update-install').disabled = false;
    }
  });

  $('update-cancel').addEventListener('click', () => { if (download) App.cancel(download.id); });
  for (const link of ['quark', 'baidu']) {
    $('update-' + link).addEventListener('click', () =>
      App.call('update.openLink', { link }).catch(error => App.failed(status, 'Update.OpenFailed', error)));
  }
  $('update-later').addEventListener('click', () => { $('update-panel').hidden = true; });

  App.pages.about = { show: load };
})();
