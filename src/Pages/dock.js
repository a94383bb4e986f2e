/*
 * The HUD dock: the tool buttons on the left of the HUD. window.__soldezodock.size(factor) and
 * look(style, oneColour, extras) are published on the page's root, the size as the CSS variable
 * --soldezo-dock-size and the look as the attributes data-soldezo-dock-style, -icons and -extras.
 * The game's own markup is not part of this toolkit, so the style sheet draws the buttons marked
 * data-soldezo-hud-button, each giving its tool's colour as --soldezo-tool-hue, with their icons
 * marked .soldezo-hud-icon, badges .soldezo-hud-badge and tooltips data-tip.
 */
(function () {
  var root = document.documentElement;
  var b = '[data-soldezo-hud-button]';
  var on = function (style) { return '[data-soldezo-dock-style=' + style + '] ' + b; };
  var extras = '[data-soldezo-dock-extras=on]:not([data-soldezo-dock-style=Classic]) ' + b + ',[data-soldezo-dock-style=FieldKit] ' + b;
  var css = document.getElementById('soldezo-dock-css') || document.head.appendChild(document.createElement('style'));
  css.id = 'soldezo-dock-css';
  css.textContent =
    b + '{zoom:var(--soldezo-dock-size,.8);position:relative;color:var(--soldezo-tool-hue,#ddd)}' +
    on('Lamplight') + '{border-radius:5px;background:linear-gradient(#34291c,#1c1510);border:1px solid #6b5020}' +
    on('FieldKit') + '{border-radius:3px;background:linear-gradient(#5b5a3c,#3e3d28);border:1px solid #1f1e15;' +
    'outline:1px dashed #a5a088;outline-offset:-4px;color:#f3ebd1}' +
    on('Signal') + '{border-radius:6px;background:linear-gradient(#24201b,#15120e);border:1px solid #2c2925;' +
    'box-shadow:inset 0 2px 0 var(--soldezo-tool-hue,#ddd);filter:drop-shadow(0 0 3px var(--soldezo-tool-hue,#ddd))}' +
    on('Classic') + '{border-radius:4px;background:#3c3c3c;border:1px solid #5d5d5d;color:#ddd}' +
    '[data-soldezo-dock-icons=one][data-soldezo-dock-style=Lamplight] ' + b + '{color:#e8a33c}' +
    extras.replace(/,/, ':active,') + ':active{transform:translateY(2px)}' +
    extras.split(',').map(function (s) { return s + ' .soldezo-hud-badge'; }).join(',') +
    '{transform:rotate(-8deg);border:2px solid currentColor;border-radius:3px;font-weight:bold}' +
    extras.split(',').map(function (s) { return s + '[data-tip]:hover::after'; }).join(',') +
    '{content:attr(data-tip);position:absolute;left:110%;top:20%;padding:2px 8px;background:#efe6c8;color:#3a2c18;' +
    'border-left:3px dotted #b5a67a;white-space:nowrap}';

  window.__soldezodock = {
    size: function (factor) { root.style.setProperty('--soldezo-dock-size', String(factor)); },
    look: function (style, oneColour, withExtras) {
      root.setAttribute('data-soldezo-dock-style', style);
      root.setAttribute('data-soldezo-dock-icons', oneColour ? 'one' : 'per-tool');
      root.setAttribute('data-soldezo-dock-extras', withExtras ? 'on' : 'off');
    }
  };
})();
