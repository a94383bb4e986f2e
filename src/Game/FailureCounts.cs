/*
 * Caps how many times each kind of failure, named by its doing text, is logged. LineFor counts
 * under a lock and returns the line to log, or null once the cap is reached. With maxLogged 3, the
 * fourth and later calls for one doing return null, and the count stays at 3.
 */
using System;
using System.Collections.Generic;

namespace SoldeZo.Game;

/// <summary>
/// How often each kind of failure has been logged, up to a limit for each.
/// </summary>
internal sealed class FailureCounts(int maxLogged)
{
    private readonly Dictionary<string, int> _byDoing = [];

    /// <summary>
    /// A limit below one is rejected in the constructor, so every kind is logged at least once.
    /// </summary>
    public int MaxLogged { get; } = maxLogged >= 1
        ? maxLogged
        : throw new ArgumentOutOfRangeException(nameof(maxLogged), maxLogged, "at least one failure of each kind is logged");

    public string? LineFor(string doing, Exception ex)
    {
        int count;
        lock (_byDoing)
        {
            count = _byDoing.TryGetValue(doing, out var earlier) ? earlier + 1 : 1;
            if (count > MaxLogged)
                return null;
            // Stored only while under the limit, so the count never passes MaxLogged.
            _byDoing[doing] = count;
        }
        // Built outside the lock; only the count needs it.
        return MaxLogged == 1
            ? $"failed {doing} (reported once): {ex}"
            : $"failed {doing} (logged {count} of {MaxLogged}): {ex}";
    }
}
