/*
 * Keeps log lines in a locked queue with the moment each was logged, and hands them all back as
 * one block of text. Add answers true only when it finds the queue empty, so the main thread is
 * woken once per batch and not once per line. Take swaps the two lists under the lock and formats
 * the taken one outside it. Because `_taking` and `_batch` are then used with no lock held, Take
 * relies on having a single caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SoldeZo.Kit;

/// <summary>
/// The queue behind an on-disk log file, kept apart from the file itself so its rules can be tested without touching the disk.
/// </summary>
/// <remarks>
/// Lines arrive from whichever thread logs them and leave on the main thread, so the queue is locked. Each leaves carrying the moment it was logged, because the file is written in batches and a batch is when a line would otherwise be stamped.
/// </remarks>
public sealed class LogLines
{
    /// <summary>How a line's moment is printed. Millisecond precision is what tells apart lines logged close together, and with it the order a chain of events happened in.</summary>
    public const string StampFormat = "yyyy-MM-dd HH:mm:ss.fff";

    /// <summary>Records a line. Answers <c>true</c> for the line that found the queue empty, the only one that needs the main thread woken to write it.</summary>
    public bool Add(DateTime atUtc, string message)
    {
        lock (_gate)
        {
            _pending.Add((atUtc, message));
            // A count of one means this line found the queue empty. Three lines added before a
            // Take answer true, false, false.
            return _pending.Count == 1;
        }
    }

    /// <summary>Whether there is anything to write.</summary>
    public bool IsEmpty { get { lock (_gate) { return _pending.Count == 0; } } }

    /// <summary>Takes every waiting line, stamped in local time, one per line; <c>null</c> when there were none. The stamps come from the moments the lines were logged, not the moment the file is written.</summary>
    public string? Take()
    {
        lock (_gate)
        {
            // With nothing waiting the lists are left unswapped, and no text is built.
            if (_pending.Count == 0) return null;
            (_pending, _taking) = (_taking, _pending);
        }
        // Outside the lock: writing the batch can wait on the disk, and a thread logging at that moment must not be held up for it.
        _batch.Clear();
        // Each moment is stored as UTC and turned into local time only here. A line logged at
        // 10:00:00.120 UTC is stamped with that moment, even if the batch is written a frame
        // later.
        foreach (var (at, message) in _taking) _batch.Append(at.ToLocalTime().ToString(StampFormat, CultureInfo.InvariantCulture)).Append(' ').Append(message).Append(Environment.NewLine);
        // Cleared so that this list comes back empty when the next swap makes it the pending list
        // again.
        _taking.Clear();
        return _batch.ToString();
    }

    private readonly object _gate = new();
    private readonly StringBuilder _batch = new();
    /// <summary>
    /// The two lists trade places on every Take, so lines keep arriving into an empty list while
    /// the other one is being written.
    /// </summary>
    private List<(DateTime At, string Message)> _pending = new();
    private List<(DateTime At, string Message)> _taking = new();
}
