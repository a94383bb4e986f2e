/*
 * The mods' buttons in the game's menus: window.__soldezogamemenu.set(rows) shows every wanted row
 * as a button in its spot, the top or the bottom of the pause menu or among the title menu's
 * buttons, in the order given and in its accent colour when it has one. A click posts
 * slmod|toolkitgamemenu|run|<id>. The game's own menu markup is not part of this toolkit, so plain
 * containers of its own, #soldezo-gamemenu-top, -bottom and -title, stand for those spots.
 */
(function () {
  var post = function (text) { if (window.vuplex) window.vuplex.postMessage('slmod|toolkitgamemenu|' + text); };
  var spots = {};
  ['top', 'bottom', 'title'].forEach(function (spot) {
    var old = document.getElementById('soldezo-gamemenu-' + spot);
    if (old) old.remove();
    spots[spot] = document.body.appendChild(document.createElement('div'));
    spots[spot].id = 'soldezo-gamemenu-' + spot;
    spots[spot].className = 'soldezo-gamemenu';
  });

  window.__soldezogamemenu = {
    set: function (rows) {
      Object.keys(spots).forEach(function (spot) { spots[spot].textContent = ''; });
      rows.forEach(function (row) {
        if (!row.wanted || !spots[row.spot]) return;
        var button = spots[row.spot].appendChild(document.createElement('button'));
        button.setAttribute('data-id', row.id);
        button.textContent = row.label;
        if (row.accent) button.style.borderColor = button.style.color = row.accent;
        button.onclick = function () { post('run|' + row.id); };
      });
    }
  };
  post('ready');
})();
