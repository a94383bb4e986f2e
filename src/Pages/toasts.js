/*
 * The toolkit's toasts in the game's Web UI page. window.__soldezo.apply takes ToastScript's ops in
 * order and the page answers with slmod|toolkit|ready, gone, click and rects messages.
 */
(function () {
  var HOLD_MS = 15000; // while the pointer rests on a toast its time stops, for at most this long in all
  var post = function (text) { if (window.vuplex) window.vuplex.postMessage('slmod|toolkit|' + text); };
  if (window.__soldezo) window.__soldezo.stop();

  var css = document.getElementById('soldezo-toasts-css') || document.head.appendChild(document.createElement('style'));
  css.id = 'soldezo-toasts-css';
  css.textContent =
    '#soldezo-toasts{position:fixed;z-index:2147483000;display:flex;flex-direction:column;gap:6px;width:300px;' +
    'zoom:var(--exiledui-scale,1);font:13px sans-serif;color:#f3ebd1;pointer-events:none}' +
    '#soldezo-toasts.hud{left:84px;bottom:140px}#soldezo-toasts.top-right{top:16px;right:16px}' +
    '#soldezo-toasts.top-left{top:16px;left:16px}#soldezo-toasts.bottom-right{bottom:16px;right:16px}' +
    '#soldezo-toasts.bottom-left{bottom:16px;left:16px}' +
    '.soldezo-toast{pointer-events:auto;position:relative;padding:8px 24px 8px 10px;border-radius:5px;' +
    'background:#2a1f14;border-left:4px solid #6ea8d8;box-shadow:0 2px 6px #0008}' +
    '.soldezo-toast.success{border-color:#7fc36b}.soldezo-toast.warning{border-color:#f5c14a}' +
    '.soldezo-toast.error{border-color:#e0604e}.soldezo-toast.click{cursor:pointer}' +
    '.soldezo-source{font-size:11px;opacity:.7}.soldezo-title{font-weight:bold}' +
    '.soldezo-icon{width:20px;height:20px;float:left;margin-right:6px}' +
    '.soldezo-count{margin-left:6px;padding:0 5px;border-radius:8px;background:#6b5020}' +
    '.soldezo-close{position:absolute;top:2px;right:4px;border:0;background:none;color:inherit;cursor:pointer}' +
    '.soldezo-item img{width:16px;height:16px;vertical-align:middle;margin-right:4px}';

  var old = document.getElementById('soldezo-toasts');
  if (old) old.remove();
  var box = document.body.appendChild(document.createElement('div'));
  box.id = 'soldezo-toasts';
  box.className = 'hud';
  var toasts = {};

  function part(parent, tag, className, text) {
    var el = parent.appendChild(document.createElement(tag));
    el.className = className;
    if (text) el.textContent = text;
    return el;
  }

  function paint(toast) {
    var t = toast.data, el = toast.el;
    el.className = 'soldezo-toast ' + t.kind + (t.click ? ' click' : '');
    el.textContent = '';
    if (t.icon) part(el, 'img', 'soldezo-icon').src = t.icon;
    part(el, 'div', 'soldezo-source', t.source);
    var title = part(el, 'div', 'soldezo-title', t.title);
    if (t.count > 1) part(title, 'span', 'soldezo-count', '\u00d7' + t.count);
    if (t.body) part(el, 'div', 'soldezo-body', t.body);
    (t.items || []).forEach(function (item) {
      var row = part(el, 'div', 'soldezo-item');
      if (item.icon) part(row, 'img', '').src = item.icon;
      row.appendChild(document.createTextNode(item.label + (item.count ? ' \u00d7' + item.count : '')));
    });
    part(el, 'button', 'soldezo-close', '\u00d7').onclick = function (e) {
      e.stopPropagation();
      close(toast, 'closed');
    };
  }

  function arm(toast, ms) {
    clearTimeout(toast.timer);
    toast.left = ms;
    toast.since = Date.now();
    toast.timer = setTimeout(function () { close(toast, 'timeout'); }, ms);
  }

  function make(t) {
    var toast = { data: t, el: document.createElement('div'), held: 0 };
    toast.el.onclick = function () {
      if (!toast.data.click) return;
      post('click|' + toast.data.id);
      close(toast, 'closed');
    };
    toast.el.onmouseenter = function () {
      if (toast.held >= HOLD_MS) return;
      clearTimeout(toast.timer);
      toast.left -= Date.now() - toast.since;
      toast.restAt = Date.now();
      toast.timer = setTimeout(toast.el.onmouseleave, HOLD_MS - toast.held);
    };
    toast.el.onmouseleave = function () {
      if (toast.restAt === undefined) return;
      toast.held += Date.now() - toast.restAt;
      toast.restAt = undefined;
      arm(toast, Math.max(0, toast.left));
    };
    paint(toast);
    toasts[t.id] = toast;
    arm(toast, t.ms);
    return toast;
  }

  function drop(toast) {
    clearTimeout(toast.timer);
    toast.el.remove();
    delete toasts[toast.data.id];
  }

  function close(toast, how) {
    if (toasts[toast.data.id] !== toast) return;
    drop(toast);
    post('gone|' + toast.data.id + '|' + toast.data.count + '|' + how);
    rects();
  }

  function rects() {
    var w = window.innerWidth || 1, h = window.innerHeight || 1, boxes = [];
    Object.keys(toasts).forEach(function (id) {
      var r = toasts[id].el.getBoundingClientRect();
      boxes.push([r.left / w, r.top / h, r.width / w, r.height / h].map(function (n) { return n.toFixed(4); }).join(','));
    });
    post('rects|' + boxes.join(';'));
  }

  function apply(op) {
    var toast = toasts[op.id];
    if (op.op === 'place') box.className = op.pos;
    else if (op.op === 'show' || (op.op === 'merge' && !toast)) {
      if (toast) drop(toast);
      box.appendChild(make(op).el);
    } else if (op.op === 'merge') {
      toast.data = op;
      paint(toast);
      arm(toast, op.ms);
    } else if (op.op === 'replace') {
      var gone = toasts[op.old], fresh = make(op);
      if (gone) { box.insertBefore(fresh.el, gone.el); drop(gone); } else box.appendChild(fresh.el);
    } else if (op.op === 'remove' && toast) drop(toast);
  }

  var ticker = setInterval(function () { if (Object.keys(toasts).length) rects(); }, 1000);
  window.__soldezo = {
    apply: function (ops) { ops.forEach(apply); rects(); },
    stop: function () { clearInterval(ticker); Object.keys(toasts).forEach(function (id) { drop(toasts[id]); }); }
  };
  post('ready');
})();
