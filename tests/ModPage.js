// A mod's own page script, embedded in the tests' assembly as a mod embeds its own.
window.MyMod = { open: function (n) { return n; } };
