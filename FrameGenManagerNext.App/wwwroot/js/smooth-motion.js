'use strict';
// Smooth Motion page: smoothMotion.list (the GPU gate and every game: component, driver setting,
// anti-cheat), smoothMotion.enable and smoothMotion.restore (with progress), smoothMotion.disable,
// and smoothMotion.inspect to show a game again after a change.
(() => {
  const $ = App.$;
  const status = $('sm-status');
  const body = $('sm-games').tBodies[0];
  const componentKeys = {
    NotDeployed: 'State.NotDeployed',
    Installed: 'SmoothMotion.Component.Deployed',
    Outdated: 'SmoothMotion.Component.Outdated',
    Partial: 'SmoothMotion.Component.Partial',
    Conflict: 'SmoothMotion.Component.Conflict',
    InstalledWithoutManifest: 'SmoothMotion.Component.Present'
  };
  const actions = {
    enable: ['SmoothMotion.Status.Enabling', 'SmoothMotion.Status.Enabled'],
    disable: ['SmoothMotion.Status.Disabling', 'SmoothMotion.Status.Disabled'],
    restore: ['SmoothMotion.Status.Restoring', 'SmoothMotion.Status.Restored']
  };
  let loading = null;
  let running = 0;

  /** The gate explains why the component can or cannot be deployed on this GPU and driver. */
  function showGate(gpu, minimum) {
    $('sm-gpu').textContent = gpu.name || App.t('Common.NoAdapter');
    $('sm-driver').textContent = gpu.driverVersion || App.t('Gpu.Status.UnknownDriver');
    $('sm-min').textContent = minimum;
    // The page's own route texts where it has them (App.t answers a missing key with the key).
    const route = 'SmoothMotion.Route.' + gpu.route;
    App.status($('sm-route'), App.t(route) === route ? 'Gpu.Route.' + gpu.route : route);
    App.status($('sm-ready'), gpu.smoothMotion === 'Supported' ? 'SmoothMotion.CanDeploy' : 'SmoothMotion.NotApplicable');
    const notes = $('sm-notes');
    switch (gpu.smoothMotion) {
      case 'Supported': App.status(notes, 'SmoothMotion.Ready'); break;
      case 'DriverTooOld': App.say(notes, 'SmoothMotion.DriverTooOldDetail', gpu.driverVersion, minimum); break;
      case 'GpuNotSupported': App.status(notes, 'Errors.GpuUnsupported'); break;
      case 'GpuNotNeeded': App.status(notes, 'Errors.GpuNotNeeded'); break;
      default: App.status(notes, 'SmoothMotion.GateUnknownDetail');
    }
  }

  function fill(row, game) {
    const cells = row.cells;
    cells[0].querySelector('.name').textContent = game.name;
    const path = cells[0].querySelector('.hint');
    if (game.exe) {
      delete path.dataset.t;
      path.textContent = game.exe;
    } else {
      App.status(path, 'Library.UnidentifiedExe');
    }
    if (game.inspection) App.status(cells[1], componentKeys[game.inspection.component]);
    else App.failed(cells[1], null, game.error);
    const enabled = game.setting.enabled;
    App.status(cells[2], enabled === true ? 'SmoothMotion.Driver.On' : enabled === false ? 'SmoothMotion.Driver.Off' : 'SmoothMotion.Driver.Unknown');
    cells[2].title = game.setting.profile || game.setting.diagnostic || '';
    const antiCheat = game.inspection?.hasAntiCheat;
    App.status(cells[3], antiCheat ? 'Common.Warning' : 'Common.None');
    cells[3].classList.toggle('error', !!antiCheat);
    cells[3].title = antiCheat ? App.t('SmoothMotion.AntiCheatHint') : '';
  }

  function addRow(game) {
    const row = body.insertRow();
    row.innerHTML = '<td><div class="name"></div><div class="hint"></div></td><td></td><td></td><td></td>'
      + '<td><div class="bar"><button class="primary" data-action="enable" data-t="SmoothMotion.Enable"></button>'
      + '<button data-action="disable" data-t="SmoothMotion.Disable"></button>'
      + '<button data-action="restore" data-t="Common.Restore"></button></div><div class="status"></div></td>';
    row.querySelectorAll('[data-t]').forEach(element => App.status(element, element.dataset.t));
    row.querySelectorAll('button').forEach(button => button.addEventListener('click', () => act(row, game.id, button.dataset.action)));
    fill(row, game);
  }

  async function act(row, id, action) {
    const note = row.querySelector('td:last-child .status');
    const buttons = row.querySelectorAll('button');
    const [runningKey, doneKey] = actions[action];
    buttons.forEach(button => { button.disabled = true; });
    running++;
    App.status(note, runningKey);
    try {
      await App.call('smoothMotion.' + action, { id }, progress => App.progress(note, progress));
      App.status(note, doneKey);
    } catch (error) {
      App.failed(note, 'SmoothMotion.Status.Failed', error);
    }
    try {
      fill(row, await App.call('smoothMotion.inspect', { id }));
    } catch (error) {
      App.failed(row.cells[1], 'State.CheckFailed', error);
    } finally {
      running--;
      buttons.forEach(button => { button.disabled = false; });
    }
  }

  function load() {
    loading ??= (async () => {
      App.status(status, 'SmoothMotion.Status.Checking');
      try {
        const list = await App.busy($('sm-refresh'), App.call('smoothMotion.list'));
        showGate(list.gpu, list.minimumDriver);
        body.replaceChildren();
        list.games.forEach(addRow);
        $('sm-empty').hidden = list.games.length > 0;
        App.status(status, 'SmoothMotion.Status.Checked', list.games.length);
      } catch (error) {
        App.failed(status, 'SmoothMotion.Status.CheckFailed', error);
      } finally {
        loading = null;
      }
    })();
    return loading;
  }

  $('sm-refresh').addEventListener('click', load);
  // Rows are not rebuilt while a change runs in one of them.
  App.pages['smooth-motion'] = { show: () => { if (!running) load(); } };
})();
