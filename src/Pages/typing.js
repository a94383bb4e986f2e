/*
 * Watches the page's text fields: posts slmod|toolkit|typing|1 when a text input, a textarea or a
 * contenteditable element takes the keyboard and slmod|toolkit|typing|0 when it lets go.
 * window.__soldezotyping.blur() makes it let go.
 */
(function () {
  if (window.__soldezotyping) window.__soldezotyping.stop();
  var typing = false;
  var notText = /^(button|checkbox|color|file|hidden|image|radio|range|reset|submit)$/i;

  function isText(el) {
    if (!el || !el.tagName) return false;
    if (el.tagName === 'TEXTAREA') return true;
    if (el.tagName === 'INPUT') return !notText.test(el.type);
    return !!el.closest('[contenteditable]:not([contenteditable="false"])');
  }

  function check() {
    var now = isText(document.activeElement);
    if (now === typing) return;
    typing = now;
    if (window.vuplex) window.vuplex.postMessage('slmod|toolkit|typing|' + (now ? '1' : '0'));
  }

  function later() { setTimeout(check, 0); }

  document.addEventListener('focusin', check, true);
  document.addEventListener('focusout', later, true);
  window.__soldezotyping = {
    blur: function () {
      if (isText(document.activeElement)) document.activeElement.blur();
      check();
    },
    stop: function () {
      document.removeEventListener('focusin', check, true);
      document.removeEventListener('focusout', later, true);
    }
  };
})();
