/*
 * Tracks who holds the keyboard and for how long the game's hotkeys stay off. Holders are a set of
 * names, so holding twice under one name needs one release. Release records the frame after the
 * current one. LetsGameRun refuses until no holder remains and that frame has passed, then clears
 * the recorded frame.
 */
using System;
using System.Collections.Generic;

namespace SoldeZo.Game;

/// <summary>
/// Which holders currently hold the keyboard, and the frame through which the game's hotkeys stay off after the last release.
/// </summary>
internal sealed class KeyHolds
{
    private readonly HashSet<string> _holders = [];
    /// <summary>
    /// -1 means no release is pending, so LetsGameRun need not read the frame.
    /// </summary>
    private int _heldThroughFrame = -1;

    public bool IsHeld => _holders.Count > 0;

    public bool IsHeldBy(string holder) => _holders.Contains(holder);

    public void Hold(string holder) => _holders.Add(holder ?? throw new ArgumentNullException(nameof(holder)));

    public void Release(string holder, Func<int> frame)
    {
        // Releasing a name that holds nothing returns early and leaves the pending frame
        // unchanged.
        if (!_holders.Remove(holder ?? throw new ArgumentNullException(nameof(holder))))
            return;
        // The key that ended the hold may still be seen by the game's update, so the next frame stays held too.
        _heldThroughFrame = frame() + 1;
    }

    /// <summary>
    /// Whether the game's hotkeys may run now: nothing is held and the frame after the last release has passed.
    /// </summary>
    public bool LetsGameRun(Func<int> frame)
    {
        if (_holders.Count > 0)
            return false;
        if (_heldThroughFrame < 0)
            return true;
        // Released at frame 10, the hold lasts through 11. A call at frame 11 returns false, and
        // one at 12 returns true.
        if (frame() <= _heldThroughFrame)
            return false;
        // Cleared once passed, so later calls answer true without reading the frame.
        _heldThroughFrame = -1;
        return true;
    }
}
