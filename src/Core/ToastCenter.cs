/*
 * Takes toast requests and clicks from any thread and, under one lock, turns them into board
 * changes, pending page operations, records for listeners and registered click callbacks. Nothing
 * reaches the page or a listener until Pump. Inside the lock, Pump writes due merges and expiries,
 * takes a snapshot of the pending work and clears it. Outside the lock, it reports each record to
 * every listener and runs clicks that arrived off the main thread.
 */
namespace SoldeZo.Core;

/// The toast book: every toast this toolkit has shown, the page operations that still
/// have to be applied, the records [Pump] reports once each on the main thread, and
/// which callback a toast carries, so [Activate] can run the right one. How many toasts
/// are visible at once is up to [ToastBoard].
internal sealed class ToastCenter
{
    private readonly object _gate = new();
    private readonly ClickActions _actions = new(capacity: ClickActions.DefaultCapacity);
    private readonly ToastBoard _board;
    private readonly Action<string> _log;
    private readonly Func<bool> _isMainThread;
    private readonly List<PageOp> _ops = [];
    private readonly Queue<ToastRecord> _raised = []; // raised, not yet reported by Pump — each removed once, there
    private readonly Queue<ToastId> _activations = []; // clicked off the main thread, run by the next Pump
    /// <summary>
    /// Keyed by the listener's method and the exception type, so listener instances that share a
    /// method also share one count.
    /// </summary>
    private readonly Dictionary<(System.Reflection.MethodInfo, Type), int> _listenerFailures = [];
    private readonly ToastClock _clock;
    private ToastSettings _settings;
    /// <summary>
    /// Place pre-increments this, so the first id is 1. Every Show uses up a number, even one that
    /// is merged away or made while toasts are disabled.
    /// </summary>
    private long _lastId = 0;

    public ToastCenter(ToastSettings settings, ToastClock clock, Func<bool> isMainThread, Action<string> log)
    {
        _settings = settings;
        _clock = clock;
        _isMainThread = isMainThread;
        _log = log;
        // Clamped to 1..MaxMaxVisible here and in Configure, before the board applies its own
        // minimum of 1.
        _board = new ToastBoard(Math.Clamp(settings.MaxVisible, 1, ToastSettings.MaxMaxVisible));
    }

    /// Applies new settings; on the next pump a changed position is moved to, visible
    /// toasts included, and a larger limit shows waiting toasts it has room for.
    public void Configure(ToastSettings settings)
    {
        lock (_gate)
        {
            // A Place op is queued only when the position really changes, whereas PageReady always
            // queues one.
            if (settings.Position != _settings.Position)
            {
                _ops.Add(new PageOp.Place(settings.Position));
            }

            _settings = settings;
            _board.Resize(Math.Clamp(settings.MaxVisible, 1, ToastSettings.MaxMaxVisible), _clock.Milliseconds(), _ops);
        }
    }

    /// Records [request]; the page reflects it on the next pump. A missing request is
    /// logged and shows nothing, rather than throwing.
    public ToastId Show(ToastRequest request)
    {
        if (request is null)
        {
            _log("a mod asked for a toast without saying what it is; nothing was shown");
            return ToastId.None;
        }

        // A missing source or title becomes an empty string, while an empty body or icon becomes
        // null through Optional.
        ToastContent content = new(
            request.Source ?? "",
            request.Title ?? "",
            Optional(request.Body),
            request.Kind,
            Optional(request.Icon))
        {
            Items = ToastItems.From(request.Items),
        };
        // Wall time is read before the lock is taken; Place reads the monotonic clock inside it.
        DateTime utcNow = _clock.UtcNow();
        lock (_gate)
        {
            Placed where = Place(content, request);
            // For a merge, where.Id names the existing toast, so the latest request's callback is
            // passed under that shared id.
            _actions.Set(where.Id, request.OnClick); // null: no clickable page is written
            // The record is queued even when toasts are disabled or merged, so listeners hear of
            // every Show. A merge carries the new count and IsMerge.
            _raised.Enqueue(new ToastRecord(where.Id, content.Source, content.Title, content.Body,
                content.Kind, content.Icon, utcNow, request.OnClick is not null,
                where.Count, where.IsMerge));
            return where.Id;
        }
    }

    /// The click on a toast: runs its callback once, on the main thread — clicks from another
    /// thread are deferred to the next pump — and takes the toast down. Returns whether a
    /// callback was found to act on.
    public bool Activate(ToastId id)
    {
        Action? action;
        lock (_gate)
        {
            if (!_actions.TryGet(id, out action))
            {
                return false;
            }

            if (!_isMainThread())
            {
                // Pump looks up queued ids again before running them, since the callback may be
                // gone by then.
                _activations.Enqueue(id);
                return true;
            }

            TakeDown(id);
        }

        // The callback was looked up under the lock but runs after it is released, so mod code
        // never holds _gate.
        RunAction(id, action);
        return true;
    }

    /// A fresh page is ready: it is placed at the configured position and every visible
    /// toast is shown on it again.
    public void PageReady()
    {
        lock (_gate)
        {
            _ops.Add(new PageOp.Place(_settings.Position)); // a fresh page starts from the default
            _board.Reshow(_clock.Milliseconds(), _ops);
        }
    }

    /// One toast closed, by its timer or by the player; [shownCount] is the fatness the
    /// page showed for it (merges in flight carry bigger numbers).
    public void Gone(ToastId id, int shownCount, bool isClosedByPlayer)
    {
        lock (_gate)
        {
            // A toast that has gone keeps no callback; one shown again with a newer count keeps it.
            if (_board.Dismiss(id, shownCount, isClosedByPlayer, _clock.Milliseconds(), _ops))
            {
                _actions.Set(id, null!);
            }
        }
    }

    /// One pump's new records and page operations, for the main thread to apply.
    public IReadOnlyList<PageOp> Pump(IReadOnlyList<Action<ToastRecord>> listeners)
    {
        ToastRecord[] raised;
        ToastId[] activations;
        IReadOnlyList<PageOp> ops;
        lock (_gate)
        {
            long now = _clock.Milliseconds();
            // Due merges are written before expiry, and both happen before the snapshot, so this
            // pump's ops include them.
            _board.SendDueMerges(now, _ops);
            int expiredFrom = _ops.Count;
            _board.Expire(now, _ops);
            // An index loop, as this runs every pump: an expired toast's Remove forgets its callback.
            for (int i = expiredFrom; i < _ops.Count; i++)
            {
                if (_ops[i] is PageOp.Remove expired)
                {
                    _actions.Set(expired.Id, null!);
                }
            }

            raised = [.. _raised];
            activations = [.. _activations];
            ops = PageOp.Coalesce(_ops);
            _raised.Clear();
            _activations.Clear();
            _ops.Clear();
        }

        // Records are reported before deferred clicks run. Both happen outside the lock, so
        // listeners and callbacks may call back into this center.
        foreach (ToastRecord record in raised)
        {
            Raise(record, listeners);
        }

        foreach (ToastId id in activations)
        {
            RunIfKept(id);
        }

        return ops;
    }

    /// Numbers this toast and books it on the board. While disabled it is numbered but
    /// nothing is shown.
    private Placed Place(ToastContent content, ToastRequest request)
    {
        ToastId id = new(++_lastId);
        // While disabled, nothing reaches the board and no page op is made, but the toast is still
        // numbered and reported.
        if (!_settings.IsEnabled)
        {
            return new Placed(id, 1, false);
        }

        // An empty key counts as no key, so it never replaces anything.
        return _board.Add(id, content, Optional(request.Key),
            _settings.Milliseconds(request.Seconds), request.OnClick is not null, _clock.Milliseconds(), _ops);
    }

    /// One toast's record to every listener, once each, in registration order. A listener
    /// that throws is reported, and the listeners after it still get the record.
    private void Raise(ToastRecord record, IReadOnlyList<Action<ToastRecord>> listeners)
    {
        foreach (Action<ToastRecord> listener in listeners)
        {
            try
            {
                listener(record);
            }
            // Any exception is one mod's problem, reported rather than propagated.
            catch (Exception e)
            {
                LogListenerFailure(listener, record, e);
            }
        }
    }

    /// A listener that keeps throwing the same exception is logged in full once, then
    /// only counted, with a short line at every power of ten.
    private void LogListenerFailure(Action<ToastRecord> listener, ToastRecord record, Exception ex)
    {
        (System.Reflection.MethodInfo, Type) key = (listener.Method, ex.GetType());
        // Example: a listener throwing the same exception type logs in full on the first failure,
        // is only counted from the 2nd to the 9th, and logs a short line on the 10th and the
        // 100th.
        int count = _listenerFailures.TryGetValue(key, out int seen) ? seen + 1 : 1;
        string where = listener.Method.DeclaringType?.FullName + "." + listener.Method.Name;
        _listenerFailures[key] = count;
        if (count == 1)
        {
            _log($"a mod listening for toasts ({where}) failed on \"{record.Title}\"; " +
                $"repeats are counted, not logged in full: {ex}");
        }
        else if (IsPowerOfTen(count))
        {
            _log($"a mod listening for toasts ({where}) has now failed {count} times with {ex.GetType().Name}");
        }
    }

    private static bool IsPowerOfTen(int value)
    {
        // Strips trailing zeros: 1000 becomes 1, a power of ten, while 20 becomes 2, which is not.
        // A value of 0 skips the loop and is not a power of ten.
        while (value >= 10 && value % 10 == 0)
        {
            value /= 10;
        }

        return value == 1;
    }

    /// Runs a deferred activation, if its toast's callback is still kept; otherwise the
    /// click does nothing.
    private void RunIfKept(ToastId id)
    {
        Action? action;
        lock (_gate)
        {
            if (!_actions.TryGet(id, out action))
            {
                return;
            }

            TakeDown(id);
        }

        RunAction(id, action);
    }

    /// Forgets a toast's callback and takes the toast off the page and the board, so a waiting
    /// toast gets its place.
    private void TakeDown(ToastId id)
    {
        _actions.Set(id, null!);
        _ops.Add(new PageOp.Remove(id));
        _board.Dismiss(id, 0, isClosedByPlayer: true, _clock.Milliseconds(), _ops);
    }

    private void RunAction(ToastId id, Action action)
    {
        try
        {
            // A throwing callback is logged with its toast's number and does not escape to Pump or
            // to whoever clicked.
            action();
        }
        catch (Exception e)
        {
            _log($"the click action of toast {id.Value} failed: {e}");
        }
    }

    private static string? Optional(string? text) => string.IsNullOrEmpty(text) ? null : text;
}
