/*
 * The Mods menu in the left nav: a Mods button opening a panel of the rows
 * window.__soldezomenu.set(rows) gives, only the wanted ones, in the order given. Picking a row posts
 * slmod|toolkitmenu|run|<id> and closes the panel; opening and closing post open|1 and open|0.
 */
(function () {
  var post = function (text) { if (window.vuplex) window.vuplex.postMessage('slmod|toolkitmenu|' + text); };
  var old = document.getElementById('soldezo-menu');
  if (old) old.remove();
  var css = document.getElementById('soldezo-menu-css') || document.head.appendChild(document.createElement('style'));
  css.id = 'soldezo-menu-css';
  css.textContent =
    '#soldezo-menu{position:fixed;left:8px;top:40%;z-index:2147483001;zoom:var(--exiledui-scale,1);font:13px sans-serif}' +
    '#soldezo-menu button{display:block;padding:6px 10px;border:1px solid #6b5020;border-radius:5px;' +
    'background:#2a1f14;color:#f3ebd1;cursor:pointer;text-align:left}' +
    '#soldezo-menu-panel{position:absolute;left:100%;top:0;margin-left:6px;min-width:180px}' +
    '#soldezo-menu img{width:16px;height:16px;vertical-align:middle;margin-right:6px}' +
    '#soldezo-menu kbd{margin-left:8px;opacity:.7}';
  var nav = document.body.appendChild(document.createElement('div'));
  nav.id = 'soldezo-menu';
  var button = nav.appendChild(document.createElement('button'));
  button.id = 'soldezo-menu-button';
  button.textContent = 'Mods';
  var panel = nav.appendChild(document.createElement('div'));
  panel.id = 'soldezo-menu-panel';
  panel.hidden = true;
  var isOpen = false;

  function setOpen(open) {
    if (open === isOpen) return;
    isOpen = open;
    panel.hidden = !open;
    post('open|' + (open ? '1' : '0'));
  }

  button.onclick = function () { setOpen(!isOpen); };
  window.__soldezomenu = {
    set: function (rows) {
      panel.textContent = '';
      rows.filter(function (row) { return row.wanted; }).forEach(function (row) {
        var item = panel.appendChild(document.createElement('button'));
        item.className = 'soldezo-menu-row';
        item.setAttribute('data-id', row.id);
        if (row.stations) item.setAttribute('data-stations', '');
        item.title = row.title;
        if (row.icon) item.appendChild(document.createElement('img')).src = row.icon;
        item.appendChild(document.createTextNode(row.label));
        if (row.hotkey) item.appendChild(document.createElement('kbd')).textContent = row.hotkey;
        item.onclick = function () {
          post('run|' + row.id);
          setOpen(false);
        };
      });
    },
    close: function () { setOpen(false); }
  };
  post('ready');
})();
