'use strict';
// Frame generation page: library.load/scan/add/remove/unremove/setTarget/openFolder/openAssets/cover,
// framegen.catalog/inspect/deploy/restore/clean, and the asset-update banner and dialog
// (assets.detect, assets.clear).
(() => {
  const $ = App.$;
  const status = $('lib-status');
  const fgStatus = $('fg-status');
  const known = key => App.t(key) !== key;
  // The dialog's fields: option name, label key, catalog list, key prefix of the value texts.
  const fields = [
    ['proxySlot', 'Library.Proxy', 'proxySlots'],
    ['engine', 'Library.Engine', 'engines'],
    ['optimized', 'Library.Optimized', 'optimizedLevels', 'Deploy.Optimized'],
    ['maxGeneratedFrames', 'Library.Frames', 'frameMultipliers', 'Deploy.Frames'],
    ['preset', 'Library.Preset', 'presets'],
    ['superResolutionMode', 'Library.SuperResolution', 'superResolutionModes'],
    ['xeSsFlowResolution', 'Library.XeSsFlow', 'xeSsFlowResolutions'],
    ['xeSsHudless', 'Library.XeSsHudless', 'xeSsHudlessValues']
  ];
  const recorded = ['Installed', 'Outdated', 'Partial', 'Conflict'];
  let games = [];
  let infos = {};
  let rows = {};
  let selected = null;
  let generation = 0;
  let scan = null;
  let clearing = null;

  const el = (tag, key, arg) => {
    const element = document.createElement(tag);
    if (key) App.status(element, key, arg);
    return element;
  };
  const button = (key, onClick) => {
    const element = el('button', key);
    element.addEventListener('click', onClick);
    return element;
  };
  const isLegacy = info => info.state === 'InstalledWithoutManifest' || info.legacyFiles.length > 0;
  const stateKey = info => info.smoothMotionOn ? 'Conflict.SmoothMotionOn'
    : info.state === 'InstalledWithoutManifest' && info.legacyFiles.length ? 'State.LegacyDeployed' : 'State.' + info.state;

  // The whole library as the bridge returns it after every change.
  function render(view) {
    const run = ++generation;
    games = view.games;
    infos = {};
    rows = {};
    const body = $('lib-games').querySelector('tbody');
    body.replaceChildren();
    for (const game of games) {
      const row = document.createElement('tr');
      const cover = document.createElement('td');
      const platform = el('td', known('Common.' + game.launcher) ? 'Common.' + game.launcher : null);
      if (!platform.dataset.t) platform.textContent = game.launcher;
      const state = el('td', 'Common.Checking');
      const target = el('td');
      target.textContent = game.targetDirectory;
      const name = el('td');
      name.textContent = game.name;
      row.append(cover, name, platform, state, target);
      row.addEventListener('click', () => {
        select(game.id);
        $('fg-detail').scrollIntoView({ block: 'nearest' });
      });
      body.append(row);
      rows[game.id] = { row, cover, state };
    }
    $('lib-games').hidden = !games.length;
    $('lib-empty').hidden = games.length > 0;
    renderRemoved(view.removed);
    if (!games.some(game => game.id === selected)) selected = null;
    select(selected);
    inspectAll(run);
    if (view.showCovers) loadCovers(run);
  }

  function renderRemoved(removed) {
    const list = $('lib-removed-list');
    list.replaceChildren(...removed.map(game => {
      const row = document.createElement('tr');
      const name = el('td');
      name.textContent = game.name + ' · ' + game.installDirectory;
      const cell = el('td');
      cell.append(button('Library.RestoreRemoved', () => change('library.unremove', { id: game.id }, 'Library.Status.Restored', game.name)));
      row.append(name, cell);
      return row;
    }));
    if (!removed.length) list.append(el('caption', 'Library.RemovedEmpty'));
  }

  async function inspectAll(run) {
    for (const game of games) {
      if (run !== generation) return;
      await inspect(game.id);
    }
  }

  async function loadCovers(run) {
    for (const game of games.filter(game => game.launcher === 'Steam' && game.appId)) {
      if (run !== generation) return;
      const uri = await App.call('library.cover', { id: game.id }).catch(() => null);
      if (uri && rows[game.id]) {
        const img = el('img');
        img.src = uri;
        rows[game.id].cover.replaceChildren(img);
      }
    }
  }

  async function inspect(id) {
    const row = rows[id];
    try {
      infos[id] = await App.call('framegen.inspect', { id });
      if (row) App.status(row.state, stateKey(infos[id]));
    } catch (error) {
      infos[id] = { error };
      if (row) App.failed(row.state, 'State.CheckFailed', error);
    }
    const outdated = Object.values(infos).filter(info => info.state === 'Outdated').length;
    $('lib-outdated').hidden = !outdated;
    if (outdated) App.status($('lib-outdated'), 'Library.AssetUpdateHint', outdated);
    if (id === selected) select(id);
  }

  // The detail card of the chosen game: its state, warnings and the buttons that apply.
  function select(id) {
    selected = id;
    Object.entries(rows).forEach(([key, row]) => row.row.classList.toggle('selected', key === id));
    const game = games.find(game => game.id === id);
    $('fg-detail').hidden = !game;
    if (!game) return;
    const info = infos[id];
    $('fg-name').textContent = game.name;
    const exe = $('fg-exe');
    if (game.renderExePath) {
      exe.removeAttribute('data-t');
      exe.textContent = game.renderExePath;
    } else {
      App.status(exe, 'Library.RenderExeMissing');
    }
    $('fg-target').textContent = game.targetDirectory;
    const state = $('fg-state');
    const warnings = [];
    if (!game.renderExePath) warnings.push(el('p', 'Library.UnidentifiedExe'), el('p', 'Deploy.TargetRequired'));
    if (!info) {
      App.status(state, 'Common.Checking');
    } else if (info.error) {
      App.failed(state, 'State.CheckFailed', info.error);
      if (game.launcher === 'Xbox') warnings.push(el('p', 'Library.XboxProtected'));
    } else {
      App.status(state, stateKey(info));
      if (info.smoothMotionOn) warnings.push(el('p', 'Conflict.SmoothMotionOn'), el('p', 'Conflict.SmoothMotionHint'));
      if (isLegacy(info)) warnings.push(el('p', 'Deploy.LegacyFilesWarning'));
    }
    warnings.forEach(warning => warning.className = 'status error');
    $('fg-warnings').replaceChildren(...warnings);
    const ok = info && !info.error;
    App.status($('fg-deploy'), !ok || ['NotDeployed', 'InstalledWithoutManifest'].includes(info.state) ? 'Common.Deploy'
      : info.state === 'Outdated' ? 'Common.Update' : 'Common.Redeploy');
    $('fg-deploy').disabled = !info || !game.renderExePath || (ok && (info.smoothMotionOn || isLegacy(info)));
    $('fg-restore').hidden = ok && !recorded.includes(info.state);
    $('fg-clean').hidden = !ok || !isLegacy(info);
  }

  const current = () => games.find(game => game.id === selected);

  // A library change: the answer is the new library, or null when a file dialog was closed.
  async function change(method, args, doneKey, doneArg, failKey, busyKey) {
    if (busyKey) App.status(status, busyKey);
    try {
      const view = await App.call(method, args);
      if (view) {
        render(view);
        App.status(status, doneKey, doneArg);
      } else if (busyKey) {
        App.status(status, 'Library.Status.Loaded', games.length);
      }
    } catch (error) {
      App.failed(status, failKey || null, error);
    }
  }

  async function load() {
    App.status(status, 'Library.Status.Loading');
    try {
      const view = await App.call('library.load');
      render(view);
      App.status(status, view.games.length ? 'Library.Status.Loaded' : 'Library.Status.Empty', view.games.length);
      return view;
    } catch (error) {
      App.failed(status, 'Library.Status.LoadFailed', error);
      return null;
    }
  }

  async function runScan() {
    const bar = $('lib-bar');
    $('lib-scan').disabled = true;
    $('lib-scan-cancel').hidden = false;
    bar.hidden = false;
    bar.removeAttribute('value');
    scan = App.call('library.scan', {}, progress => {
      if (progress.total > 0) {
        bar.max = progress.total;
        bar.value = progress.current;
      }
      if (progress.phase === 'launchers') {
        const key = 'Common.' + progress.subject;
        App.status(status, 'Library.Status.ScanLaunchers', known(key) ? App.t(key) : progress.subject);
      } else if (progress.phase === 'games') {
        App.status(status, 'Library.Status.ScanGames', progress.subject);
      }
    });
    try {
      const result = await scan;
      render(result.library);
      App.status(status, 'Library.Status.ScanDone', result.library.games.length);
      status.title = result.warnings.join('\n');
    } catch (error) {
      if (error.code === 'OperationCancelled') App.status(status, 'Library.Status.ScanCancelled');
      else App.failed(status, 'Library.Status.ScanFailed', error);
    } finally {
      scan = null;
      bar.hidden = true;
      $('lib-scan').disabled = false;
      $('lib-scan-cancel').hidden = true;
    }
  }

  // Deploy, restore and clean: progress on the card, then the game is inspected again.
  async function job(trigger, busyKey, method, args, failKey) {
    const bar = $('fg-bar');
    const text = $('fg-progress');
    const id = selected;
    App.status(fgStatus, busyKey);
    $('fg-note').replaceChildren();
    bar.hidden = false;
    try {
      return await App.busy(trigger, App.call(method, args, progress => {
        bar.max = progress.total || 1;
        bar.value = progress.current;
        text.textContent = App.t('Progress.' + progress.phase) + (progress.item ? ' · ' + progress.item : '');
      }));
    } catch (error) {
      App.failed(fgStatus, failKey, error);
      return null;
    } finally {
      bar.hidden = true;
      text.textContent = '';
      inspect(id);
    }
  }

  // What a restore or clean left behind: files that differ, or files still there.
  function showReport(report, doneKey, name) {
    const lines = [];
    if (report.conflicts > 0) {
      App.status(fgStatus, 'Deploy.RestoreConflict', report.conflicts);
      lines.push(el('p', 'Deploy.RestoreConflictHint'));
      if (report.conflictedFiles?.length) lines.push(el('p', 'Deploy.RestoreConflictFiles', report.conflictedFiles.join(', ')));
    } else if (report.leftovers.length) {
      App.status(fgStatus, 'Deploy.RestoreIncomplete');
    } else {
      App.status(fgStatus, doneKey, name);
    }
    if (report.leftovers.length) lines.push(el('p', 'Deploy.RestoreLeftoverFiles', report.leftovers.join(', ')));
    if (lines.length) fgStatus.classList.add('error');
    $('fg-note').replaceChildren(...lines);
  }

  function optionDialog(game, info) {
    const dialog = $('fg-dialog');
    const saved = info && !info.error ? info.options : {};
    const slots = info && !info.error ? info.slots : [];
    App.status($('fg-dialog-target'), 'Deploy.TargetHint', game.targetDirectory);
    for (const [name] of fields) {
      const select = $('fg-opt-' + name);
      if (saved[name] !== undefined) select.value = String(saved[name]);
    }
    const taken = [];
    for (const option of $('fg-opt-proxySlot').options) {
      const owner = slots.find(slot => slot.name === option.value)?.owner;
      option.textContent = option.value + (!owner ? '' : owner === 'Proxy.Owner.Other'
        ? App.t('Deploy.ProxyOccupied') : App.t('Deploy.ProxyOccupiedByOwner', App.t(owner)));
      option.disabled = !!owner && owner !== 'Proxy.Owner.FrameGen';
      if (option.disabled) taken.push(option.value);
    }
    const proxy = $('fg-opt-proxySlot');
    if (proxy.selectedOptions[0]?.disabled) proxy.value = [...proxy.options].find(option => !option.disabled)?.value ?? '';
    const occupied = $('fg-occupied');
    occupied.hidden = !taken.length;
    if (taken.length) App.status(occupied, 'Deploy.ProxyOccupiedByComponent', taken.join(', '));
    dialog.showModal();
  }

  async function deploy() {
    const game = current();
    const options = Object.fromEntries(fields.map(([name]) => [name, $('fg-opt-' + name).value]));
    $('fg-dialog').close();
    const result = await job($('fg-deploy'), 'Library.Status.Deploying', 'framegen.deploy', { id: game.id, options }, 'Library.Status.DeployFailedCode');
    if (!result) return;
    App.status(fgStatus, 'Library.Status.DeployDone', game.name);
  }

  async function restore(force) {
    const game = current();
    if (!force && !App.confirm('Library.Confirm.Restore', game.targetDirectory)) return;
    const report = await job($('fg-restore'), 'Library.Status.Restoring', 'framegen.restore', { id: game.id, force }, 'Library.Status.RestoreFailedCode');
    if (!report) return;
    if (report.conflicts > 0 && !force && App.confirm('Deploy.ForceRestoreBody', (report.conflictedFiles || []).join('\n'))) return restore(true);
    showReport(report, 'Library.Status.RestoreDone', game.name);
  }

  async function clean() {
    const game = current();
    const info = infos[game.id];
    if (!App.confirm('Library.Confirm.Clean', info.legacyFiles.length ? info.legacyFiles.join('\n') : game.targetDirectory)) return;
    const report = await job($('fg-clean'), 'Common.Working', 'framegen.clean', { id: game.id }, null);
    if (report) showReport(report, 'Library.Status.CleanDone', game.name);
  }

  function openFolder(path, target) {
    return App.call('library.openFolder', { path }).catch(error =>
      App.failed(target, error.code === 'FileNotFound' ? 'Library.Status.TargetMissing' : 'Library.Status.OpenFailed', error));
  }

  // The asset-update check: banner, dialog, clear with progress and cancel, failed games.
  async function detect() {
    const banner = $('assets-banner');
    try {
      const report = await App.call('assets.detect');
      banner.hidden = !report.gameCount;
      $('assets-handle').hidden = false;
      App.status($('assets-banner-text'), 'Assets.Banner', report.gameCount);
      const counts = [['FrameGen', report.frameGen], ['SmoothMotion', report.smoothMotion], ['Dlss5', report.dlss5]];
      $('assets-counts').replaceChildren(...counts.filter(([, count]) => count).map(([family, count]) => {
        const row = document.createElement('tr');
        row.append(el('th', 'Assets.' + family), el('td', 'Assets.GameCount', count));
        return row;
      }));
    } catch (error) {
      banner.hidden = false;
      $('assets-handle').hidden = true;
      App.failed($('assets-banner-text'), null, error);
    }
  }

  function assetsButtons(running, finished) {
    $('assets-clear').hidden = running || finished;
    $('assets-later').hidden = running || finished;
    $('assets-cancel').hidden = !running;
    $('assets-ok').hidden = !finished;
  }

  async function clearAssets() {
    const text = $('assets-status');
    const bar = $('assets-bar');
    assetsButtons(true, false);
    App.status(text, 'Assets.Status');
    bar.hidden = false;
    clearing = App.call('assets.clear', {}, progress => {
      bar.max = progress.total;
      bar.value = progress.current;
      text.removeAttribute('data-t');
      text.textContent = App.t('Assets.Clearing', App.t('Assets.' + progress.family), progress.gameName, progress.current, progress.total);
    });
    try {
      const result = await clearing;
      if (result.cancelled) App.status(text, 'Assets.Cancelled', result.processed);
      else App.status(text, result.failures.length ? 'Assets.FailedStatus' : 'Assets.Done', result.cleared);
      $('assets-failed').hidden = !result.failures.length;
      $('assets-failed-list').replaceChildren(...result.failures.map(failure => {
        const row = document.createElement('tr');
        const name = el('td');
        name.textContent = failure.gameName + ' · ' + App.t('Assets.' + failure.family);
        const reason = el('td', known('Assets.Fail.' + failure.code) ? 'Assets.Fail.' + failure.code : 'Assets.Fail.Generic');
        reason.title = failure.detail || '';
        const open = el('td');
        open.append(button('Assets.OpenFolder', () => openFolder(failure.targetDirectory, text)));
        row.append(name, reason, open);
        return row;
      }));
    } catch (error) {
      if (error.code === 'OperationCancelled') App.status(text, 'Assets.Cancelled', 0);
      else App.failed(text, 'Assets.FailedStatus', error);
    } finally {
      clearing = null;
      bar.hidden = true;
      assetsButtons(false, true);
    }
  }

  // The option selects are built once from FrameGenOptionCatalog's sets.
  async function buildOptions() {
    const catalog = await App.call('framegen.catalog');
    $('fg-options').replaceChildren(...fields.map(([name, label, list, prefix]) => {
      const row = el('label');
      row.className = 'row';
      const select = el('select');
      select.id = 'fg-opt-' + name;
      for (const value of catalog[list]) {
        const option = el('option', prefix ? prefix + value : null);
        option.value = String(value);
        if (!prefix) option.textContent = value;
        select.append(option);
      }
      row.append(el('span', label), select);
      return row;
    }));
  }

  $('lib-scan').addEventListener('click', runScan);
  $('lib-scan-cancel').addEventListener('click', () => { if (scan) App.cancel(scan.id); });
  $('lib-add').addEventListener('click', () =>
    change('library.add', {}, 'Library.Status.Added', 1, 'Library.Status.AddFailed', 'Library.Status.Adding'));
  $('lib-removed').addEventListener('click', () => { $('lib-removed-card').hidden = !$('lib-removed-card').hidden; });
  $('lib-assets').addEventListener('click', () => App.call('library.openAssets').catch(error => App.failed(status, 'Library.Status.OpenFailed', error)));
  $('fg-deploy').addEventListener('click', () => optionDialog(current(), infos[selected]));
  $('fg-dialog-ok').addEventListener('click', deploy);
  $('fg-dialog-cancel').addEventListener('click', () => $('fg-dialog').close());
  $('fg-restore').addEventListener('click', () => restore(false));
  $('fg-clean').addEventListener('click', clean);
  $('fg-pick').addEventListener('click', () => change('library.setTarget', { id: selected }, 'Common.OperationDone'));
  $('fg-open').addEventListener('click', () => openFolder(current().targetDirectory, fgStatus));
  $('fg-refresh').addEventListener('click', () => inspect(selected));
  $('fg-remove').addEventListener('click', () => {
    const game = current();
    if (App.confirm('Library.Confirm.Remove', game.name)) {
      change('library.remove', { id: game.id }, 'Library.Status.Removed', 1, 'Library.Status.RemoveFailed', 'Library.Status.Removing');
    }
  });
  $('assets-handle').addEventListener('click', () => {
    App.status($('assets-status'), 'Assets.Status');
    $('assets-failed').hidden = true;
    assetsButtons(false, false);
    $('assets-dialog').showModal();
  });
  $('assets-dismiss').addEventListener('click', () => { $('assets-banner').hidden = true; });
  $('assets-later').addEventListener('click', () => $('assets-dialog').close());
  $('assets-clear').addEventListener('click', clearAssets);
  $('assets-cancel').addEventListener('click', () => { if (clearing) App.cancel(clearing.id); });
  $('assets-ok').addEventListener('click', () => {
    $('assets-dialog').close();
    detect();
    load();
  });
  $('assets-dialog').addEventListener('cancel', event => { if (clearing) event.preventDefault(); });

  // Start-up: the option sets, the library, one scan when the settings say so, the asset check.
  async function start() {
    await buildOptions().catch(error => App.failed(status, null, error));
    const view = await load();
    detect();
    if (view?.autoScan) runScan();
  }

  App.pages.library = { start };
})();
