'use strict';
// DLSS5 / ReShade page: dlss5.list (every game with its detected API and state), dlss5.inspect,
// dlss5.install (REFramework first for RE Engine games), dlss5.restore, dlss5.uninstall (also
// "Clean legacy files"), each with its confirmation and progress, and dlss5.setOverlayKey (the
// recorded key, saved and written to every deployed game).
(() => {
  const $ = App.$;
  const status = $('d5-status');
  const keyStatus = $('d5-key-status');
  const body = $('d5-games').tBodies[0];
  // Names of the keys whose JS keyCode (the Windows virtual-key code) does not spell them.
  const keyNames = {
    8: 'Backspace', 9: 'Tab', 13: 'Enter', 19: 'Pause', 20: 'CapsLock', 32: 'Space', 33: 'PageUp', 34: 'PageDown',
    35: 'End', 36: 'Home', 37: '←', 38: '↑', 39: '→', 40: '↓', 44: 'PrintScreen', 45: 'Insert', 46: 'Delete',
    144: 'NumLock', 145: 'ScrollLock', 192: '`'
  };
  const modifiers = [16, 17, 18, 91, 92];
  const actions = {
    install: ['Dlss5.Confirm.Install', 'Dlss5.Status.Installing', 'Dlss5.Status.OperationFailed'],
    restore: ['Dlss5.Confirm.Restore', 'Dlss5.Status.Restoring', 'Dlss5.Status.OperationFailed'],
    uninstall: ['Dlss5.Confirm.Uninstall', 'Dlss5.Status.Uninstalling', 'Dlss5.Status.UninstallFailed']
  };
  let apis = [];
  let loading = null;
  let running = 0;

  function keyName(code) {
    if (code == null) return App.t('Common.None');
    if (keyNames[code]) return keyNames[code];
    if (code >= 112 && code <= 135) return 'F' + (code - 111);
    if (code >= 96 && code <= 105) return 'Num ' + (code - 96);
    return code >= 48 && code <= 90 ? String.fromCharCode(code) : 'VK ' + code;
  }

  /** The modules that fit the chosen API, or the detected one; "auto" names the module the install picks. */
  function fillModules(row, detected) {
    const select = row.querySelector('.module');
    const chosen = select.value;
    const api = row.querySelector('.api').value;
    const entry = apis.find(item => item.api === (api || detected));
    const auto = entry && (api ? entry.exact : entry.auto);
    const modules = entry ? entry.modules : [];
    select.replaceChildren(new Option((auto || App.t('Common.None')) + App.t('Dlss5.ProxyAutoSuffix'), ''),
      ...modules.map(module => new Option(module, module)));
    if (modules.includes(chosen)) select.value = chosen;
    select.disabled = !modules.length;
  }

  function fill(row, game) {
    const [name, api, module, state, reShade] = row.cells;
    const info = row.querySelector('.info');
    const buttons = Object.fromEntries([...row.querySelectorAll('button')].map(button => [button.dataset.action, button]));
    name.querySelector('.name').textContent = game.name;
    const path = name.querySelector('.hint');
    if (game.exe) {
      delete path.dataset.t;
      path.textContent = game.targetDirectory;
    } else {
      App.status(path, 'Library.UnidentifiedExe');
    }
    const apiSelect = api.firstChild;
    if (!apiSelect.options.length) {
      const detected = game.detectedApi && game.detectedApi !== 'Unknown';
      apiSelect.append(new Option(detected ? game.detectedApi + App.t('Dlss5.ApiAutoSuffix') : App.t('Dlss5.ApiAuto'), ''),
        ...apis.map(item => new Option(item.api, item.api)));
      apiSelect.addEventListener('change', () => fillModules(row, game.detectedApi));
      fillModules(row, game.detectedApi);
    }
    apiSelect.disabled = !game.exe;
    const inspection = game.inspection;
    if (inspection) {
      App.status(state, inspection.legacyRenoDxPresent ? 'Dlss5.Legacy'
        : inspection.fileState === 'NotDeployed' ? 'Dlss5.NotDeployed'
        : inspection.fileState === 'Installed' ? 'Dlss5.Deployed' : 'State.' + inspection.fileState);
    } else if (game.error) {
      App.failed(state, 'State.CheckFailed', game.error);
    } else {
      App.status(state, 'Common.None');
    }
    App.status(reShade, inspection?.reShadePresent ? 'Dlss5.ReShadeInstalled' : 'Common.NotInstalled');
    reShade.title = inspection?.reShadeModule || '';
    const deployed = inspection && inspection.fileState !== 'NotDeployed';
    const legacy = inspection?.legacyRenoDxPresent;
    // Right after an install the pack's own files count as leftovers too, so only a folder
    // without a deployment has leftovers to clean.
    const leftovers = legacy || (inspection?.hasLeftovers && !deployed);
    App.status(buttons.install, !deployed ? 'Common.Install' : inspection.fileState === 'Outdated' ? 'Common.Update' : 'Common.Redeploy');
    buttons.install.disabled = !game.exe || !!legacy;
    buttons.install.title = legacy ? App.t('Dlss5.RequiresUninstall') : '';
    buttons.restore.disabled = !deployed;
    buttons.uninstall.disabled = !game.exe || (inspection && !deployed && !inspection.reShadePresent && !leftovers);
    buttons.clean.hidden = !leftovers;
    buttons.clean.disabled = !game.exe;
    if (legacy) App.say(info, 'Dlss5.LegacyHint', (inspection.legacyFiles || []).join(', '));
    else info.textContent = '';
    info.title = '';
  }

  function addRow(game) {
    const row = body.insertRow();
    row.innerHTML = '<td><div class="name"></div><div class="hint"></div></td><td><select class="api"></select></td>'
      + '<td><select class="module"></select></td><td></td><td></td>'
      + '<td><div class="bar"><button class="primary" data-action="install"></button>'
      + '<button data-action="restore" data-t="Common.Restore"></button>'
      + '<button data-action="uninstall" data-t="Common.Uninstall"></button>'
      + '<button data-action="clean" data-t="Dlss5.CleanLegacy"></button></div>'
      + '<div class="status"></div><div class="hint info"></div></td>';
    row.querySelectorAll('[data-t]').forEach(element => App.status(element, element.dataset.t));
    row.querySelector('[data-action="uninstall"]').title = App.t('Dlss5.UninstallHint');
    row.querySelectorAll('button').forEach(button => button.addEventListener('click', () => act(row, game, button.dataset.action)));
    fill(row, game);
  }

  /** Asks, runs the change with progress, shows the game again, then the notes of the result. */
  async function act(row, game, action) {
    const method = action === 'clean' ? 'uninstall' : action;
    const [confirmKey, runningKey, failedKey] = actions[method];
    const asked = method === 'install' ? [game.name, game.targetDirectory] : method === 'restore' ? [game.name] : [game.targetDirectory];
    if (!App.confirm(confirmKey, ...asked)) return;
    const note = row.querySelector('td:last-child .status');
    const info = row.querySelector('.info');
    const buttons = row.querySelectorAll('button');
    const api = row.querySelector('.api').value || null;
    const args = { id: game.id, api, module: row.querySelector('.module').value || null };
    let after = () => {};
    buttons.forEach(button => { button.disabled = true; });
    running++;
    App.status(note, runningKey);
    try {
      const result = await App.call('dlss5.' + method, args, progress => App.progress(note, progress));
      if (method === 'install') {
        App.status(note, 'Dlss5.Status.Installed');
        if (result.note) after = () => App.status(info, result.note);
      } else if (method === 'restore') {
        App.status(note, 'Dlss5.Status.Restored');
      } else if (result.isClean) {
        App.status(note, 'Dlss5.Status.UninstallDone');
      } else {
        App.status(note, 'Dlss5.Status.UninstallPartial');
        after = () => {
          App.say(info, 'Dlss5.UninstallIncomplete', result.remaining.length);
          info.title = result.remaining.join('\n');
        };
      }
    } catch (error) {
      App.failed(note, failedKey, error);
    }
    try {
      fill(row, await App.call('dlss5.inspect', { id: game.id, api }));
    } catch (error) {
      App.failed(row.cells[3], 'State.CheckFailed', error);
      buttons.forEach(button => { button.disabled = false; });
    } finally {
      running--;
    }
    after();
  }

  function load() {
    loading ??= (async () => {
      App.status(status, 'Dlss5.Status.Checking');
      try {
        const list = await App.busy($('d5-refresh'), App.call('dlss5.list'));
        apis = list.apis;
        $('d5-key').textContent = keyName(list.overlayKey);
        $('d5-gpu').hidden = list.route === 'Sm75' || list.route === 'Sm86';
        body.replaceChildren();
        list.games.forEach(addRow);
        $('d5-empty').hidden = list.games.length > 0;
        App.status(status, 'Dlss5.Status.Checked', list.games.length);
      } catch (error) {
        App.failed(status, 'Dlss5.Status.CheckFailed', error);
      } finally {
        loading = null;
      }
    })();
    return loading;
  }

  // The next key pressed becomes the overlay key; Esc cancels, modifier keys alone are passed over.
  $('d5-record').addEventListener('click', () => {
    const button = $('d5-record');
    button.disabled = true;
    App.status(button, 'Dlss5.RecordHotkeyWaiting');
    const onKey = async event => {
      if (modifiers.includes(event.keyCode)) return;
      event.preventDefault();
      event.stopPropagation();
      window.removeEventListener('keydown', onKey, true);
      App.status(button, 'Dlss5.RecordHotkey');
      if (event.keyCode === 27) {
        button.disabled = false;
        return;
      }
      App.status(keyStatus, 'Common.Working');
      try {
        const result = await App.call('dlss5.setOverlayKey', { key: event.keyCode });
        $('d5-key').textContent = keyName(result.key);
        if (result.failed.length) {
          App.failed(keyStatus, 'Dlss5.HotkeySaveFailed', result.failed[0].error);
          keyStatus.title = result.failed.map(item => item.name + ': ' + (item.error.diagnostic || item.error.code)).join('\n');
        } else {
          App.status(keyStatus, 'Dlss5.HotkeySaved');
        }
      } catch (error) {
        App.failed(keyStatus, 'Dlss5.HotkeySaveFailed', error);
      } finally {
        button.disabled = false;
      }
    };
    window.addEventListener('keydown', onKey, true);
  });

  $('d5-refresh').addEventListener('click', load);
  // Rows are not rebuilt while a change runs in one of them.
  App.pages.dlss5 = { show: () => { if (!running) load(); } };
})();
