/*
 * Lets code register an apply action for a set of setting objects, and runs that action at most
 * once per Run after any of those settings change. Watch, IsWatched, Changed and Remove all take
 * one lock. Run copies and empties the due list under that lock, then calls each watcher's Apply
 * outside it. A disposed watcher leaves the queue, and its Apply stops running even if Run already
 * copied it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldeZo.Core;

// A setting's change handler may run several times in one frame (a slider drag fires it per frame), so it
// only marks its watchers. The apply side coalesces the marks into one pass per watcher when Run is called.
internal sealed class LiveQueue
{
    readonly object _gate = new();
    readonly List<LiveWatcher> _watchers = new();
    readonly List<LiveWatcher> _due = new();

    public LiveWatcher Watch(IEnumerable<object> settings, Action apply, string name)
    {
        // Settings are de-duplicated by reference, so listing the same object twice makes no
        // difference to Covers.
        var watcher = new LiveWatcher(this, settings.Distinct(ReferenceEqualityComparer.Instance).ToArray(), apply, name);
        lock (_gate)
            _watchers.Add(watcher);
        return watcher;
    }

    // Whether a live watcher is registered for this setting.
    public bool IsWatched(object setting)
    {
        lock (_gate)
            return _watchers.Any(w => w.Covers(setting));
    }

    // A setting changed (a slider drag fires this per frame): whole frames in which nobody is actually
    // changing anything cost only this handful of comparisons.
    public void Changed(object setting)
    {
        lock (_gate)
        {
            foreach (var watcher in _watchers)
                if (!watcher.IsDue && watcher.Covers(setting))
                {
                    watcher.IsDue = true;
                    _due.Add(watcher);
                }
        }
    }

    // Called once per frame. The apply's own Set calls land in the same frame; their watchers wait for the
    // next one.
    public void Run(Action<string> log)
    {
        LiveWatcher[] due;
        lock (_gate)
        {
            if (_due.Count == 0)
                return;
            // Applies run outside the lock. An apply that changes a covered setting therefore adds
            // its watcher to the fresh _due list for the next Run, not to this pass. Other threads
            // calling Changed are also not held up by a slow apply.
            due = _due.ToArray();
            _due.Clear();
            foreach (var watcher in due)
                watcher.IsDue = false;
        }
        foreach (var watcher in due)
            watcher.Apply(log);
    }

    // Removes a disposed watcher from the lists. Repeated calls are harmless no-ops.
    internal void Remove(LiveWatcher watcher)
    {
        lock (_gate)
        {
            _watchers.Remove(watcher);
            _due.Remove(watcher);
        }
    }
}

// One codepath's share of the queue. Dispose it when its owner goes away: the watcher is removed from the
// queue and its apply action stops running.
internal sealed class LiveWatcher : IDisposable
{
    readonly LiveQueue _queue;
    readonly object[] _settings;
    readonly Action _apply;
    volatile bool _isStopped;

    public LiveWatcher(LiveQueue queue, object[] settings, Action apply, string name)
    {
        _queue = queue;
        _settings = settings;
        _apply = apply;
        Name = name;
    }

    public string Name { get; }

    // Cleared again by Run() before apply runs, so an apply's own setting changes coalesce into one
    // extra pass instead of missing the next frame's list.
    internal bool IsDue { get; set; }

    public bool Covers(object setting) => Array.IndexOf(_settings, setting) >= 0;

    public void Apply(Action<string> log)
    {
        if (_isStopped)
            return;
        // A throwing apply is logged and swallowed, so the rest of Run's loop still runs.
        try
        {
            _apply();
        }
        catch (Exception e)
        {
            log("applying the live settings " + Name + " failed: " + e);
        }
    }

    public void Dispose()
    {
        // The stop flag is set before leaving the queue and is volatile, so a Run that copied this
        // watcher just before removal skips it.
        _isStopped = true;
        _queue.Remove(this);
    }
}
