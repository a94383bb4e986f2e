/*
 * Wraps an enumerator of steps. Each Advance pulls steps until the enumerator ends, a step yields
 * false, or the caller's check says the frame's share is spent. The next Advance carries on from
 * the step after that. Once done, the job stays done.
 */
using System;
using System.Collections.Generic;

namespace SoldeZo.Kit;

/// <summary>
/// A job that runs a little at a time instead of all at once, so it cannot steal a whole frame from the game.
/// </summary>
/// <remarks>
/// It is enumerator based because an iterator can stop with its work left over and carry on from exactly there next frame, which is what "a little at a time" needs without the caller having to remember where it was. The budget is the caller's, because only the caller knows what else is running in the frame and how much of it that frame can spare.
/// </remarks>
public sealed class SlicedJob
{
    private readonly IEnumerator<bool> _steps;

    /// <param name="steps">One value for each step: <c>true</c> to go on while the slice allows, <c>false</c> to end the slice there. The enumerator is kept and never disposed, which is enough for an iterator that holds nothing open, and disposing it would throw away whatever state it had reached.</param>
    public SlicedJob(IEnumerable<bool> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);
        _steps = steps.GetEnumerator();
    }

    /// <summary>Whether there is nothing left to do.</summary>
    public bool IsDone { get; private set; }

    /// <summary>Runs until the job is done, a step ends the slice, or <paramref name="isSliceSpent"/> says the frame has given enough.</summary>
    /// <returns>Whether the job is done.</returns>
    public bool Advance(Func<bool> isSliceSpent)
    {
        while (!IsDone)
        {
            // After the end is reached, later calls return true at once, without touching the
            // enumerator again.
            if (!_steps.MoveNext()) { IsDone = true; break; }
            // The check runs only after a step that yielded true, so every Advance runs at least
            // one step. A step that yields false ends the slice without the caller being asked.
            if (!_steps.Current || isSliceSpent()) break;
        }
        return IsDone;
    }
}
