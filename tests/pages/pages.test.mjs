// Each page script loaded into a blank page whose window.vuplex.postMessage records what it posts.
import { test } from 'node:test';
import assert from 'node:assert/strict';
import { readFileSync } from 'node:fs';
import { JSDOM } from 'jsdom';

function page(...names) {
  const dom = new JSDOM('<!doctype html><html><head></head><body><input id="text"><button id="plain">b</button></body></html>',
    { runScripts: 'outside-only' });
  const posted = [];
  dom.window.vuplex = { postMessage: (message) => posted.push(message) };
  for (const name of names) dom.window.eval(readFileSync(new URL(`../../src/Pages/${name}.js`, import.meta.url), 'utf8'));
  return { window: dom.window, document: dom.window.document, posted };
}

const toast = (id, extra = {}) => ({ op: 'show', id, source: 'Mod', title: 'T' + id, body: 'b', kind: 'info', icon: '', count: 1, ms: 60000, click: false, ...extra });
const sleep = (ms) => new Promise((done) => setTimeout(done, ms));

test('toasts: ready, show, merge, replace, remove, clicks, closes and rects', () => {
  const { window, document, posted } = page('toasts');
  assert.deepEqual(posted, ['slmod|toolkit|ready']);
  const api = window.__soldezo;
  api.apply([{ op: 'place', pos: 'top-left' }, toast(1, { kind: 'error', items: [{ label: 'Wood', icon: '', count: 3 }] }), toast(2, { click: true })]);
  assert.equal(document.getElementById('soldezo-toasts').className, 'top-left');
  const shown = document.querySelectorAll('.soldezo-toast');
  assert.equal(shown.length, 2);
  assert.match(shown[0].className, /error/);
  assert.match(shown[0].textContent, /Wood ×3/);
  assert.match(posted.at(-1), /^slmod\|toolkit\|rects\|[\d.]+,[\d.]+,[\d.]+,[\d.]+;[\d.]+,[\d.]+,[\d.]+,[\d.]+$/);

  api.apply([{ ...toast(1, { title: 'Again', count: 3 }), op: 'merge' }]);
  assert.match(document.querySelector('.soldezo-toast').textContent, /Again×3/);
  api.apply([{ ...toast(5, { title: 'New' }), op: 'replace', old: 1 }]);
  assert.equal(document.querySelector('.soldezo-toast .soldezo-title').textContent, 'New');

  posted.length = 0;
  document.querySelectorAll('.soldezo-toast')[1].click();
  assert.deepEqual(posted.slice(0, 2), ['slmod|toolkit|click|2', 'slmod|toolkit|gone|2|1|closed']);
  posted.length = 0;
  document.querySelector('.soldezo-close').click();
  assert.deepEqual(posted, ['slmod|toolkit|gone|5|1|closed', 'slmod|toolkit|rects|']);

  api.apply([toast(7)]);
  posted.length = 0;
  api.apply([{ op: 'remove', id: 7 }]);
  assert.deepEqual(posted, ['slmod|toolkit|rects|']);
  api.stop();
});

test('toasts: a toast times out with the count it shows, not while the pointer rests on it, and a later merge shows it again', async () => {
  const { window, document, posted } = page('toasts');
  window.__soldezo.apply([toast(3, { ms: 40, count: 2 }), toast(4, { ms: 40 })]);
  document.querySelectorAll('.soldezo-toast')[1].dispatchEvent(new window.MouseEvent('mouseenter'));
  await sleep(120);
  assert.ok(posted.includes('slmod|toolkit|gone|3|2|timeout'));
  assert.ok(!posted.some((m) => m.startsWith('slmod|toolkit|gone|4')));
  document.querySelector('.soldezo-toast').dispatchEvent(new window.MouseEvent('mouseleave'));
  await sleep(120);
  assert.ok(posted.includes('slmod|toolkit|gone|4|1|timeout'));
  window.__soldezo.apply([{ ...toast(3, { count: 3 }), op: 'merge' }]);
  const again = document.querySelector('.soldezo-toast .soldezo-title')?.textContent;
  window.__soldezo.stop();
  assert.equal(again, 'T3×3');
});

test('typing: a text field taking and letting go of the keyboard, and blur()', async () => {
  const { window, document, posted } = page('typing');
  document.getElementById('plain').focus();
  assert.deepEqual(posted, []);
  document.getElementById('text').focus();
  assert.deepEqual(posted, ['slmod|toolkit|typing|1']);
  window.__soldezotyping.blur();
  assert.deepEqual(posted, ['slmod|toolkit|typing|1', 'slmod|toolkit|typing|0']);
});

test('dock and UI size: published on the page root', () => {
  const { window, document } = page('dock', 'ui');
  const root = document.documentElement;
  window.__soldezodock.size(1.5);
  window.__soldezodock.look('FieldKit', true, false);
  assert.equal(root.style.getPropertyValue('--soldezo-dock-size'), '1.5');
  assert.equal(root.getAttribute('data-soldezo-dock-style'), 'FieldKit');
  assert.equal(root.getAttribute('data-soldezo-dock-icons'), 'one');
  assert.equal(root.getAttribute('data-soldezo-dock-extras'), 'off');
  window.ExiledUi.set(1.25);
  window.ExiledUi.mod('my.mod', 1.5);
  window.ExiledUi.mod('other', 0);
  assert.equal(root.style.getPropertyValue('--exiledui-scale'), '1.25');
  assert.equal(root.style.getPropertyValue('--exiledui-mod-my_mod'), '1.5');
  assert.equal(root.style.getPropertyValue('--exiledui-mod-other'), 'var(--exiledui-scale,1)');
});

test('Mods menu: wanted rows, open and close, picks', () => {
  const { window, document, posted } = page('menu');
  assert.deepEqual(posted, ['slmod|toolkitmenu|ready']);
  window.__soldezomenu.set([
    { id: 'a', label: 'Alpha', title: 'tip', icon: '', order: 1, wanted: true, hotkey: 'F6', stations: true },
    { id: 'b', label: 'Beta', title: '', icon: '', order: 2, wanted: false, hotkey: '', stations: false },
  ]);
  const rows = document.querySelectorAll('.soldezo-menu-row');
  assert.equal(rows.length, 1);
  assert.equal(rows[0].title, 'tip');
  assert.equal(rows[0].textContent, 'AlphaF6');
  document.getElementById('soldezo-menu-button').click();
  rows[0].click();
  assert.deepEqual(posted.slice(1), ['slmod|toolkitmenu|open|1', 'slmod|toolkitmenu|run|a', 'slmod|toolkitmenu|open|0']);
  document.getElementById('soldezo-menu-button').click();
  window.__soldezomenu.close();
  assert.deepEqual(posted.slice(4), ['slmod|toolkitmenu|open|1', 'slmod|toolkitmenu|open|0']);
  assert.ok(document.getElementById('soldezo-menu-panel').hidden);
});

test('game menu: buttons by spot and order, accents, clicks', () => {
  const { window, document, posted } = page('gamemenu');
  assert.deepEqual(posted, ['slmod|toolkitgamemenu|ready']);
  window.__soldezogamemenu.set([
    { id: 'x', label: 'First', spot: 'top', order: 1, accent: '#abc', wanted: true },
    { id: 'y', label: 'Second', spot: 'top', order: 2, accent: '', wanted: true },
    { id: 'z', label: 'Hidden', spot: 'title', order: 3, accent: '', wanted: false },
  ]);
  const top = document.querySelectorAll('#soldezo-gamemenu-top button');
  assert.deepEqual([...top].map((b) => b.textContent), ['First', 'Second']);
  assert.equal(top[0].style.color, 'rgb(170, 187, 204)');
  assert.equal(document.querySelectorAll('#soldezo-gamemenu-title button').length, 0);
  top[1].click();
  assert.equal(posted.at(-1), 'slmod|toolkitgamemenu|run|y');
});

test('phone, API and editor scripts install without error', () => {
  page('phone', 'api', 'editor');
});
