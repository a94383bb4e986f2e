/*
 * Decides, from timestamps the caller passes in, which toasts are on the page and which wait, and
 * emits each change as a PageOp for the caller to apply later. Add sends a new toast down one of
 * four routes: merged into equal content, swapped in for the same key, shown, or put at the back
 * of the line. Dismiss, Expire and Resize free room, and Promote fills it from the front of the
 * line. A duplicate of a visible toast is counted at once, but SendDueMerges or a close with a
 * stale count writes it to the page later.
 */
using System.Linq;

namespace SoldeZo.Core;

/// The visible list and its waiting line — how many toasts the player sees at once.
///
/// A pure state machine: the caller hands in the time and gets back the page operations
/// to apply. At most [_maxVisible] toasts are ever shown at once. Everything past that
/// waits its turn rather than being dropped, with the oldest past [MaxWaiting] given up on.
internal sealed class ToastBoard
{
    /// At most this many toasts wait their turn; any more and the oldest is dropped.
    public const int MaxWaiting = 30;

    /// How long past its own time a visible toast waits for its close before it is taken down.
    public const long LateMilliseconds = 30_000;

    /// The shortest time a toast is shown again on a fresh page.
    public const int MinReshowMilliseconds = 1_500;

    /// A visible toast's duplicates are written to the page at most this often —
    /// counted in the book at once, but merged onto a page lazily.
    public const long MergeEveryMilliseconds = 200;

    /// <summary>
    /// Toasts in the order they were shown: ShowEntry appends, and Replace keeps a toast's place,
    /// so a replaced toast never moves.
    /// </summary>
    private readonly List<Entry> _visible = [];

    /// Oldest first: the order the toasts were shown in.
    private readonly List<Entry> _waiting = [];

    /// <summary>
    /// The constructor and Resize keep this at least 1, so a new toast always shows when the page
    /// is empty.
    /// </summary>
    private int _maxVisible;

    public ToastBoard(int maxVisible)
    {
        _maxVisible = Math.Max(1, maxVisible);
    }

    /// Applies a changed limit, promoting whatever waiting toasts it frees room for.
    public void Resize(int maxVisible, long now, List<PageOp> ops)
    {
        _maxVisible = Math.Max(1, maxVisible);
        // This only ever adds toasts to the page. Lowering the limit leaves the extra visible
        // toasts up until they close or expire.
        Promote(now, ops);
    }

    /// The base identifiers of the toasts on the page now, bottom-most first.
    public IReadOnlyList<ToastId> VisibleIds => _visible.Select(entry => entry.Id).ToList();

    /// The base identifiers of the toasts waiting their turn, in turn order.
    public IReadOnlyList<ToastId> WaitingIds => _waiting.Select(entry => entry.Id).ToList();

    /// Records one show: merged onto an equal toast, replaced where the key already
    /// exists, shown when there is room, else lined up. Returns how fat the toast now is.
    public Placed Add(ToastId id, ToastContent content, string? key, int milliseconds, bool hasClick,
        long now, List<PageOp> ops)
    {
        // Equal content is checked before the key, so a repeat that has a different key still
        // merges into the existing toast and its key is ignored. Visible toasts are searched
        // before waiting ones.
        Entry? equal = Find(entry => entry.Content == content);
        if (equal is not null)
        {
            return Merge(equal, milliseconds, hasClick, now, ops);
        }

        if (key is not null)
        {
            Entry? keyed = Find(entry => string.Equals(entry.Key, key, StringComparison.Ordinal));
            if (keyed is not null)
            {
                return Replace(keyed, id, content, milliseconds, hasClick, now, ops);
            }
        }

        Entry fresh = new(id, content, key, milliseconds, hasClick);
        if (_visible.Count < _maxVisible)
        {
            ShowEntry(fresh, now, ops);
        }
        else
        {
            _waiting.Add(fresh);
            // The new toast sits at the back, so the overflow drops the front one, which has
            // waited longest. For example, the 31st queued toast pushes out the first.
            if (_waiting.Count > MaxWaiting)
            {
                _waiting.RemoveAt(0);
            }
        }

        return new Placed(id, 1, false);
    }

    /// Applies one closed toast. [shownCount] is the fatness the page actually painted
    /// for that toast: a newer merge may not have reached the page yet, and such a toast
    /// is shown again with its count rather than being closed.
    public bool Dismiss(ToastId id, int shownCount, bool isClosedByPlayer, long now, List<PageOp> ops)
    {
        // A close by the player always removes the toast. Only a timed close is checked against
        // the count the page painted.
        if (!isClosedByPlayer)
        {
            Entry? entry = _visible.Find(entry => entry.Id == id);
            // Example: the page painted count 2 and timed out, but a third duplicate arrived
            // meanwhile. Because 3 > 2, the toast is re-armed and rewritten instead of removed.
            if (entry is not null && entry.Count > shownCount)
            {
                entry.DueAt = now + entry.Milliseconds + LateMilliseconds;
                SendMerge(entry, now, ops);
                return false;
            }
        }

        // Both lists are searched, so a close for a toast that is still waiting takes it out of
        // the line. An unknown id removes nothing and returns false.
        bool found = _visible.RemoveAll(entry => entry.Id == id) +
            _waiting.RemoveAll(entry => entry.Id == id) > 0;
        Promote(now, ops);
        return found;
    }

    /// Writes merges not yet on a page, at most once per merge interval.
    public void SendDueMerges(long now, List<PageOp> ops)
    {
        foreach (Entry entry in _visible)
        {
            // Writes a merge that Merge held back within the 200 ms interval, once that interval
            // has passed.
            if (entry.HasUnsentMerge && now - entry.LastSentAt >= MergeEveryMilliseconds)
            {
                SendMerge(entry, now, ops);
            }
        }
    }

    /// Takes down the visible toasts long past due, whose closes were lost, and promotes
    /// waiting ones into their room. Only when something is actually due: this runs every
    /// pump, and building a list each time would allocate for nothing.
    public void Expire(long now, List<PageOp> ops)
    {
        if (!HasOverdue(now))
        {
            return;
        }

        // The overdue toasts are copied first, because removing from _visible while enumerating it
        // would throw.
        foreach (Entry entry in _visible.Where(entry => entry.DueAt <= now).ToList())
        {
            _visible.Remove(entry);
            ops.Add(new PageOp.Remove(entry.Id));
        }

        Promote(now, ops);
    }

    private bool HasOverdue(long now)
    {
        foreach (Entry entry in _visible)
        {
            if (entry.DueAt <= now)
            {
                return true;
            }
        }

        return false;
    }

    /// Shows every visible toast again — used when a fresh page is ready, so each gets
    /// what is left of its time on the new one, and at least a short while.
    public void Reshow(long now, List<PageOp> ops)
    {
        foreach (Entry entry in _visible)
        {
            // Time left is DueAt minus the grace period minus now, clamped between 1.5 s and the
            // toast's own duration. The upper bound is at least 1.5 s, so the clamp's min never
            // exceeds its max. Example: a 7000 ms toast shown at 0 has DueAt 37000; reshown at
            // 5000 it gets 2000 ms, and at 6500 or later it gets 1500 ms.
            int shown = (int)Math.Clamp(entry.DueAt - LateMilliseconds - now,
                MinReshowMilliseconds, Math.Max(entry.Milliseconds, MinReshowMilliseconds));
            // The deadline is re-based on the new page's timer, with the same grace period added.
            entry.DueAt = now + shown + LateMilliseconds;
            Sent(entry, now);
            ops.Add(new PageOp.Show(entry.View(shown)));
        }
    }

    private Placed Merge(Entry entry, int milliseconds, bool hasClick, long now, List<PageOp> ops)
    {
        entry.Count++;
        entry.Milliseconds = milliseconds;
        entry.HasClick = hasClick;
        // A waiting toast is only counted here. Its DueAt stays at long.MaxValue, and the count
        // reaches the page with its first show.
        if (_visible.Contains(entry))
        {
            entry.DueAt = now + milliseconds + LateMilliseconds;
            entry.HasUnsentMerge = true;
            // Within 200 ms of the last write, HasUnsentMerge leaves the write to SendDueMerges or
            // to a stale-count close.
            if (now - entry.LastSentAt >= MergeEveryMilliseconds)
            {
                SendMerge(entry, now, ops);
            }
        }

        // Returns the existing toast's id, not the id passed to Add, so clicks name the toast
        // already on the page.
        return new Placed(entry.Id, entry.Count, true);
    }

    private Placed Replace(Entry entry, ToastId id, ToastContent content, int milliseconds,
        bool hasClick, long now, List<PageOp> ops)
    {
        // The toast takes the new id and restarts at count 1. The page is told which old id to
        // swap, so the slot is reused rather than added.
        ToastId old = entry.Id;
        entry.Id = id;
        entry.Content = content;
        entry.Count = 1;
        entry.Milliseconds = milliseconds;
        entry.HasClick = hasClick;
        // A waiting toast is changed in place and keeps its turn in the line.
        if (_visible.Contains(entry))
        {
            entry.DueAt = now + milliseconds + LateMilliseconds;
            Sent(entry, now);
            ops.Add(new PageOp.Replace(old, entry.View(milliseconds)));
        }

        return new Placed(id, 1, false);
    }

    private void Promote(long now, List<PageOp> ops)
    {
        while (_visible.Count < _maxVisible && _waiting.Count > 0)
        {
            Entry entry = _waiting[0];
            _waiting.RemoveAt(0);
            ShowEntry(entry, now, ops);
        }
    }

    private void ShowEntry(Entry entry, long now, List<PageOp> ops)
    {
        // The grace period keeps the board from taking a toast down while the page's own close is
        // still on its way.
        entry.DueAt = now + entry.Milliseconds + LateMilliseconds;
        _visible.Add(entry);
        Sent(entry, now);
        ops.Add(new PageOp.Show(entry.View(entry.Milliseconds)));
    }

    private static void SendMerge(Entry entry, long now, List<PageOp> ops)
    {
        Sent(entry, now);
        ops.Add(new PageOp.Merge(entry.View(entry.Milliseconds)));
    }

    private static void Sent(Entry entry, long now)
    {
        entry.LastSentAt = now;
        entry.HasUnsentMerge = false;
    }

    private Entry? Find(Func<Entry, bool> matches) =>
        _visible.FirstOrDefault(matches) ?? _waiting.FirstOrDefault(matches);

    /// A toast's whole story: the book can hold a toast that no page shows right now.
    private sealed class Entry
    {
        public Entry(ToastId id, ToastContent content, string? key, int milliseconds, bool hasClick)
        {
            Id = id;
            Content = content;
            Key = key;
            Milliseconds = milliseconds;
            HasClick = hasClick;
        }

        public ToastId Id { get; set; }

        public ToastContent Content { get; set; }

        public string? Key { get; }

        public int Milliseconds { get; set; }

        public bool HasClick { get; set; }

        /// <summary>
        /// Counts this toast and its merged duplicates; Replace resets it to 1.
        /// </summary>
        public int Count { get; set; } = 1;

        /// When the toast is taken down if no close arrives; never while it only waits.
        public long DueAt { get; set; } = long.MaxValue;

        /// When this toast was last written to a page, by a show or a merge.
        public long LastSentAt { get; set; }

        /// A duplicate arrived since the page was last written.
        public bool HasUnsentMerge { get; set; }

        public ToastView View(int milliseconds) => new(Id, Content, Count, milliseconds, HasClick);
    }
}
