'use strict';
// GPU page: gpu.info (at start, on show and refresh; the unsupported-GPU notice at start),
// system.openHags, and the spoof panel: gpu.spoofInspect, gpu.spoofApply, gpu.spoofRestore, then
// the restart prompt (gpu.restart).
(() => {
  const $ = App.$;
  const status = $('gpu-status');
  const spoofStatus = $('spoof-status');
  const unsupported = $('gpu-unsupported');
  const restart = $('gpu-restart');
  // The dialogs live outside the pages, so they show whichever page is open.
  document.body.append(unsupported, restart);

  /** Shows a value as it is, or the text of key when there is none. */
  function put(id, value, key) {
    const element = $(id);
    if (value) {
      delete element.dataset.t;
      element.textContent = value;
    } else {
      App.status(element, key);
    }
  }

  async function refresh() {
    App.status(status, 'Gpu.Status.Reading');
    try {
      const gpu = await App.busy($('gpu-refresh'), App.call('gpu.info'));
      put('gpu-name', gpu.name, 'Common.NoAdapter');
      put('gpu-driver', gpu.driverVersion, 'Gpu.Status.UnknownDriver');
      App.status($('gpu-route'), 'Gpu.Route.' + gpu.route);
      App.status($('gpu-fg'), 'Gpu.Gate.' + gpu.frameGeneration);
      App.status($('gpu-sm'), 'Gpu.Gate.' + gpu.smoothMotion);
      const hags = gpu.hardwareAcceleratedGpuScheduling;
      App.status($('gpu-hags'), hags === true ? 'Gpu.Hags.On' : hags === false ? 'Gpu.Hags.Off' : 'Gpu.Hags.Unknown');
      $('gpu-diag').textContent = gpu.diagnostic || '';
      $('gpu-diag-row').hidden = !gpu.diagnostic;
      App.status(status, 'Gpu.Status.Refreshed');
      return gpu;
    } catch (error) {
      App.failed(status, 'Gpu.Status.ReadFailed', error);
      return null;
    }
  }

  async function inspect() {
    const state = await App.busy($('spoof-inspect'), App.call('gpu.spoofInspect'));
    App.status($('spoof-state'), state.isSpoofed ? 'Gpu.Spoof.Spoofed' : 'Gpu.Spoof.NotSpoofed');
    App.status($('spoof-admin'), state.isElevated ? 'Gpu.Elevation.Admin' : 'Gpu.Elevation.User');
    put('spoof-current', state.currentName, state.adapterFound ? 'Common.Unknown' : 'Common.NoAdapter');
    put('spoof-driver', state.driverName, 'Common.Unknown');
    $('spoof-diag').textContent = state.diagnostic || '';
    $('spoof-diag-row').hidden = !state.diagnostic;
    const select = $('spoof-preset');
    const chosen = select.value;
    select.replaceChildren(...state.presets.map(name => new Option(name, name)));
    if (state.presets.includes(chosen)) select.value = chosen;
    $('spoof-apply').disabled = !state.adapterFound || !state.presets.length;
    $('spoof-restore-driver').disabled = !state.adapterFound;
    $('spoof-restore-original').disabled = !state.adapterFound || !state.hasOriginalBackup;
  }

  /** Asks first, runs the change, checks again and offers the restart the change needs. */
  async function change(button, method, args, runningKey, confirmKey, ...confirmArgs) {
    if (!App.confirm(confirmKey, ...confirmArgs)) return;
    App.status(spoofStatus, runningKey);
    try {
      const report = await App.busy(button, App.call(method, args));
      App.status(spoofStatus, 'Gpu.Spoof.Done');
      await inspect();
      if (report.restartRequired) {
        restart.returnValue = '';
        restart.showModal();
      }
    } catch (error) {
      App.failed(spoofStatus, 'Gpu.Spoof.Failed', error);
    }
  }

  $('gpu-refresh').addEventListener('click', refresh);
  $('gpu-hags-open').addEventListener('click', () => App.call('system.openHags').catch(error => App.failed(status, null, error)));
  $('spoof-inspect').addEventListener('click', () => {
    App.status(spoofStatus, 'Common.Checking');
    inspect().then(() => App.status(spoofStatus, 'Common.OperationDone'), error => App.failed(spoofStatus, 'Gpu.Spoof.Failed', error));
  });
  $('spoof-apply').addEventListener('click', event => {
    const preset = $('spoof-preset').value;
    change(event.target, 'gpu.spoofApply', { preset }, 'Gpu.Spoof.Applying', 'Gpu.Spoof.ConfirmApply', preset, App.t('Gpu.Spoof.Warning'));
  });
  $('spoof-restore-driver').addEventListener('click', event =>
    change(event.target, 'gpu.spoofRestore', { target: 'DriverName' }, 'Gpu.Spoof.RestoringDriver', 'Gpu.Spoof.ConfirmDriver'));
  $('spoof-restore-original').addEventListener('click', event =>
    change(event.target, 'gpu.spoofRestore', { target: 'OriginalValue' }, 'Gpu.Spoof.RestoringOriginal', 'Gpu.Spoof.ConfirmOriginal'));
  restart.addEventListener('close', () => {
    if (restart.returnValue === 'now') App.call('gpu.restart').catch(error => App.failed(spoofStatus, 'Gpu.Spoof.Failed', error));
  });

  App.pages.gpu = {
    async start() {
      const gpu = await refresh();
      if (gpu && gpu.route !== 'Sm75' && gpu.route !== 'Sm86') unsupported.showModal();
    },
    show: refresh
  };
})();
