/*
 * Keeps keys typed into a page's text box from reaching the game while it is typing. Set flips the
 * shared IsActive flag and holds or releases the game's hotkeys through HotkeyGate under one
 * holder name. The camera hooks read the same flag on every CameraManager.Update. The prefix
 * blocks keyboard movement and the postfix undoes only a block the prefix itself set. Tick runs
 * each frame and ends the typing on a click away from the game's UI. Apply must run before the
 * camera is blocked; without it only the hotkeys are held.
 */
using SoldeZo.Core;
using SoldeZo.Game;
using SoldeZo.Web;
using GameCore.HotUpdate.Battle.Show;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoldeZo.Adapters;

/// <summary>
/// While a text box on one of our pages has the keyboard, the game's hotkeys are held and the camera's keyboard movement is blocked, so keys typed into the box do not move the camera.
/// </summary>
internal static class TypingGate
{
    /// <summary>
    /// One fixed holder name, so TypingGate never holds HotkeyGate more than once, and one Release
    /// always ends its hold.
    /// </summary>
    private const string Holder = "a text box";

    /// <summary>
    /// Keyed by exception type name plus message, so each distinct failure is logged once. The set
    /// grows with every new kind of failure.
    /// </summary>
    private static readonly HashSet<string> ReportedFailures = [];

    /// <summary>
    /// Does nothing until Apply replaces it, so ReportOnce is harmless before the hooks are placed.
    /// </summary>
    private static Action<string> _log = static _ => { };

    /// <summary>
    /// Read by both camera hooks and by Tick; only Set changes it.
    /// </summary>
    public static bool IsActive { get; private set; }

    public static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        try
        {
            harmony.Patch(AccessTools.Method(typeof(CameraManager), nameof(CameraManager.Update)),
                          prefix: new HarmonyMethod(typeof(TypingGate), nameof(BlockCameraKeys)),
                          postfix: new HarmonyMethod(typeof(TypingGate), nameof(RestoreCameraKeys)) { priority = Priority.Last });
            log("camera keys stop while a text box has the keyboard");
        }
        catch (Exception ex)
        {
            log("could not hook the camera, so keys typed in a text box also move it: " + ex.Message);
        }
    }

    public static void Set(bool isTyping)
    {
        // Repeated calls with the same value return early, so Hold and Release to HotkeyGate
        // always alternate and stay balanced.
        if (isTyping == IsActive)
            return;
        IsActive = isTyping;
        if (isTyping)
            HotkeyGate.Hold(Holder);
        else
            HotkeyGate.Release(Holder);
    }

    /// <summary>
    /// A click outside the game's UI ends the typing and takes the focus off the box.
    /// </summary>
    public static void Tick(WebPage page)
    {
        if (!IsActive)
            return;
        // Reacts only on the frame a left or right button goes down, not while it is held.
        if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1))
            return;
        // A click on the game's own UI keeps the typing going; only clicks elsewhere end it.
        if (MouseRaycastService.IsPointerOverUI())
            return;
        // The script blurs the box only when the page has defined that object. The flag is cleared
        // even when page is null.
        page?.Send(TypingScript.Blur);
        Set(false);
    }

    private static void BlockCameraKeys(CameraManager __instance, out bool __state)
    {
        // False tells RestoreCameraKeys that this call set nothing, so there is nothing to undo.
        __state = false;
        if (!IsActive)
            return;
        try
        {
            // When the game has already blocked keyboard movement, the block is the game's own, so
            // __state stays false and the postfix leaves it in place.
            if (__instance.isKeyboardMoveBlocked)
                return;
            __instance.isKeyboardMoveBlocked = true;
            // Also clears the moving flag, so a movement that began before typing does not carry
            // on during the blocked update.
            __instance._isKeyboardMoving_k__BackingField = false;
            __state = true;
        }
        catch (Exception ex)
        {
            ReportOnce(ex);
        }
    }

    /// <summary>
    /// Runs last among postfixes, so later hooks on the same update still see the block. It clears
    /// only a block that BlockCameraKeys set in this same call.
    /// </summary>
    private static void RestoreCameraKeys(CameraManager __instance, bool __state)
    {
        if (!__state)
            return;
        try
        {
            __instance.isKeyboardMoveBlocked = false;
        }
        catch (Exception ex)
        {
            ReportOnce(ex);
        }
    }

    private static void ReportOnce(Exception ex)
    {
        if (!ReportedFailures.Add(ex.GetType().Name + ": " + ex.Message))
            return;
        _log("camera key block failed (each kind of failure is logged once): " + ex);
    }
}
