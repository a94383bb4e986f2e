/*
 * The UI size: window.ExiledUi.set(factor) is the toolkit's size and mod(name, factor) one mod's
 * own, 0 meaning that mod follows the toolkit's. Both are published on the page's root as CSS
 * variables, --exiledui-scale and --exiledui-mod-<name>, which the toolkit's own pages use.
 */
(function () {
  var root = document.documentElement.style;
  window.ExiledUi = {
    set: function (factor) { root.setProperty('--exiledui-scale', String(factor)); },
    mod: function (name, factor) {
      root.setProperty('--exiledui-mod-' + name.replace(/\./g, '_'), factor > 0 ? String(factor) : 'var(--exiledui-scale,1)');
    }
  };
})();
