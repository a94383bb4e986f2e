/*
 * Lets mod windows turn off the game's hotkeys by holding KeyHolds under their own names. A prefix
 * on HotKeyManager.Update asks KeyHolds whether the game may run this frame, and Harmony skips the
 * game's update when it returns false. Releases pass the current Unity frame so the hold can reach
 * one frame past the last release.
 */
using GameCore.HotUpdate.Battle.Show;
using HarmonyLib;
using System;

namespace SoldeZo.Game;

/// <summary>
/// While a mod's window holds the keyboard, the game's own hotkeys stay off.
/// The game polls its hotkeys in Update, so the frame after the last release is skipped too.
/// </summary>
public static class HotkeyGate
{
    private static readonly KeyHolds Holds = new();
    /// <summary>
    /// A delegate, so KeyHolds reads the frame only when it needs one.
    /// </summary>
    private static readonly Func<int> Frame = UnityFrame.Count;

    public static bool IsHeld => Holds.IsHeld;

    public static void Hold(string holder) => Holds.Hold(holder);

    public static void Release(string holder) => Holds.Release(holder, Frame);

    internal static void Apply(Harmony harmony, Action<string> log)
    {
        try
        {
            harmony.Patch(AccessTools.Method(typeof(HotKeyManager), nameof(HotKeyManager.Update)),
                          prefix: new HarmonyMethod(typeof(HotkeyGate), nameof(SkipWhileHeld)));
            log("game hotkeys can be held by mod windows");
        }
        catch (Exception ex)
        {
            log("could not hook the game's hotkeys, so keys pressed in a mod window also reach the game: " + ex.Message);
        }
    }

    /// <summary>
    /// Returning false from a Harmony prefix skips HotKeyManager.Update for this frame.
    /// </summary>
    private static bool SkipWhileHeld() => Holds.LetsGameRun(Frame);
}
