'use strict';
// The page's core: requests to AppWebBridge, the texts, error texts and the navigation.
// A request is {id, method, args}; the bridge answers {id, result} or {id, error: {code, diagnostic}}
// (code is the ErrorCode name), may send {id, progress} before that, and sends {event, data} on its
// own ("texts": every text, again after each language change). Each page is one file in js/ that
// binds its own controls and registers App.pages[name] = { start(), show() }: start runs once when
// the texts first arrive, show whenever the page is shown.
const App = (() => {
  const webview = window.chrome.webview;
  const pending = new Map();
  const pages = {};
  let texts = {};
  let nextId = 1;

  webview.addEventListener('message', event => {
    const message = event.data;
    if (message.event === 'texts') {
      texts = message.data;
      applyTexts();
      return;
    }
    const request = pending.get(message.id);
    if (!request) return;
    if (message.progress !== undefined) {
      request.onProgress?.(message.progress);
      return;
    }
    pending.delete(message.id);
    if (message.error) request.reject(message.error); else request.resolve(message.result);
  });

  /** Sends a request; the returned promise carries its id for cancel(id). */
  function call(method, args, onProgress) {
    const id = nextId++;
    const promise = new Promise((resolve, reject) => pending.set(id, { resolve, reject, onProgress }));
    promise.id = id;
    webview.postMessage({ id, method, args: args || {} });
    return promise;
  }
  const cancel = id => call('cancel', { id });

  const t = (key, ...args) => args.reduce((text, arg, i) => text.replaceAll('{' + i + '}', () => arg), texts[key] ?? key);
  const errorKey = code => ('Errors.' + code) in texts ? 'Errors.' + code : 'Errors.OperationFailed';

  /** An element's text is data-t (key), with data-a (argument) or data-e (error code) filled in. */
  function render(element) {
    const data = element.dataset;
    const error = data.e && t(errorKey(data.e));
    let text = t(data.t, data.a ?? error ?? '');
    if (error && !(texts[data.t] ?? '').includes('{0}')) text += ' — ' + error;
    element.textContent = text;
  }

  function applyTexts() {
    document.querySelectorAll('[data-t]').forEach(render);
  }

  /** Shows a text by key, kept in the chosen language when it changes. */
  function status(element, key, arg) {
    element.dataset.t = key;
    if (arg === undefined) delete element.dataset.a; else element.dataset.a = arg;
    delete element.dataset.e;
    element.classList.remove('error');
    element.title = '';
    render(element);
  }

  /** Shows key with the error's text (or the error's text alone); the diagnostic is the tooltip. */
  function failed(element, key, error) {
    status(element, key || errorKey(error.code));
    if (key) {
      element.dataset.e = error.code;
      render(element);
    }
    element.classList.add('error');
    element.title = error.diagnostic || '';
  }

  /** A text with arguments that are not keys; it takes the new language at the next refresh. */
  function say(element, key, ...args) {
    delete element.dataset.t;
    element.classList.remove('error');
    element.textContent = t(key, ...args);
  }

  /** A deployment step: Progress.<phase>, its item and its count. */
  function progress(element, step) {
    say(element, 'Progress.' + step.phase);
    if (step.item) element.textContent += ': ' + step.item;
    if (step.total) element.textContent += ' (' + step.current + '/' + step.total + ')';
  }

  /** Asks a yes/no question in the chosen language. */
  const confirm = (key, ...args) => window.confirm(t(key, ...args));

  /** Disables a button until the request ends. */
  function busy(button, promise) {
    button.disabled = true;
    return promise.finally(() => { button.disabled = false; });
  }

  function show(name) {
    document.querySelectorAll('.page').forEach(page => page.classList.toggle('shown', page.id === 'page-' + name));
    document.querySelectorAll('nav [data-page]').forEach(button => button.classList.toggle('active', button.dataset.page === name));
    pages[name]?.show?.();
  }

  document.querySelectorAll('nav [data-page]').forEach(button => button.addEventListener('click', () => show(button.dataset.page)));
  // Asked for once every page script has run and registered its page.
  document.addEventListener('DOMContentLoaded', () => call('app.texts').then(data => {
    texts = data;
    applyTexts();
    Object.values(pages).forEach(page => page.start?.());
    show('library');
  }));

  return { call, cancel, t, status, failed, say, progress, confirm, busy, show, pages, $: id => document.getElementById(id) };
})();
