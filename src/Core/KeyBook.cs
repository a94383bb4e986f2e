/*
 * Caches key bindings per action id, reading through a supplied function that may return null when
 * an action has no binding. While IsWatched is false, every call goes straight to that function.
 * Once it is true, answers are kept in a dictionary that is dropped whenever Forget has advanced a
 * version counter. Forget may run on another thread, while the dictionary is only read and written
 * inside KeyFor.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SoldeZo.Core;

// A cache of key bindings for pages that read a binding on every frame they draw. Once it is watched, a
// reader asks the underlying source only the first time it meets an action, and again only after the book
// was told (through Forget) that its settings changed.
internal sealed class KeyBook
{
    readonly Func<int, int?> _read;
    int _version; // bumped by the watcher, off the game thread, when a binding might have changed
    int _knownVersion; // our own, compared against it
    readonly Dictionary<int, int> _known = new();

    public KeyBook(Func<int, int?> read) => _read = read;

    // True once a watcher is covering this book. Until then KeyFor always asks the source.
    public bool IsWatched { get; set; }

    public int? KeyFor(int action)
    {
        if (!IsWatched)
            return _read(action);

        var version = Volatile.Read(ref _version);
        if (_knownVersion != version)
        {
            // The watcher was told. Drop the lot and ask the source again for every one we are about
            // to be asked for.
            _known.Clear();
            _knownVersion = version;
        }
        if (_known.TryGetValue(action, out var key))
            return key;
        var asked = _read(action);
        // Only found keys are cached, so an action with no binding is asked of the source again on
        // every call.
        if (asked.HasValue)
            _known[action] = asked.Value;
        return asked;
    }

    // The watcher's half: somebody changed a binding and the next value must come from the source.
    public void Forget() => Interlocked.Increment(ref _version);
}
