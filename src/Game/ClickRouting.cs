/*
 * Widens what the page's UI layer claims as its own when the game asks whether a raycast hits it.
 * The postfix on WebUILayer.ValidateRaycast turns a miss into a hit in two cases: any window has
 * registered through Capture, or the point falls inside the toast hit area given by SetArea. It
 * never turns a hit into a miss. Capture and SetArea may be called at any time, and each raycast
 * sees their latest state.
 */
using SoldeZo.Core;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoldeZo.Game;

/// <summary>
/// Lets clicks on the toasts reach the page instead of the game: the page's UI layer claims a click inside the hit area, or any click while a window captures clicks.
/// </summary>
public static class ClickRouting
{
    /// <summary>
    /// A set, so a window captured twice is still released by one Capture(window, false).
    /// </summary>
    private static readonly HashSet<string> Capturers = [];

    /// <summary>
    /// Volatile, and replaced whole by SetArea. Each raycast reads one complete area.
    /// </summary>
    private static volatile HitArea _area = HitArea.Empty;

    private static Action<string> _log = static _ => { };
    private static bool _hasReportedFailure;

    public static bool IsCapturing => Capturers.Count > 0;

    internal static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        try
        {
            harmony.Patch(AccessTools.Method(typeof(WebUILayer), nameof(WebUILayer.ValidateRaycast)),
                          postfix: new HarmonyMethod(typeof(ClickRouting), nameof(RouteClicksToToasts)));
            log("routing clicks to toasts");
        }
        catch (Exception ex)
        {
            log("could not hook clicks for toasts, so clicking one does nothing and the click goes to the game: " + ex.Message);
        }
    }

    internal static void SetArea(HitArea area) => _area = area;

    /// <summary>
    /// While any window captures, every click goes to the page.
    /// </summary>
    public static void Capture(string window, bool isCapturing)
    {
        if (window is null)
            throw new ArgumentNullException(nameof(window));
        if (isCapturing)
            Capturers.Add(window);
        else
            Capturers.Remove(window);
    }

    private static void RouteClicksToToasts(WebUILayer __instance, Vector2 screenPoint, Camera eventCamera, ref bool __result)
    {
        // Read once, so every check in this call uses the same area even if SetArea runs
        // meanwhile.
        var area = _area;
        // The game already routes this click to the page, so nothing is changed.
        if (__result)
            return;
        if (Capturers.Count > 0)
        {
            __result = true;
            return;
        }
        if (area.IsEmpty)
            return;
        try
        {
            // Points are tested in the local space of the layer's static mask. Without a mask
            // there is no space to test against, and the game's answer stands.
            var mask = __instance.cachedStaticMask?.Rect;
            if (mask == null)
                return;
            // A false return means the point could not be mapped onto the mask's plane, so the
            // click is left to the game.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(mask, screenPoint, eventCamera, out var local))
                return;
            var rect = mask.rect;
            var pivot = mask.pivot;
            // HitArea gets the mask's size and pivot so it can place the point within the rect,
            // since the local point is measured from the pivot.
            if (area.ContainsLocalPoint(local.x, local.y, rect.width, rect.height, pivot.x, pivot.y))
                __result = true;
        }
        catch (Exception ex)
        {
            ReportFailureOnce(ex);
        }
    }

    /// <summary>
    /// Only the first failure is logged. Later failures are silent, and each one leaves the game's
    /// result unchanged.
    /// </summary>
    private static void ReportFailureOnce(Exception ex)
    {
        if (_hasReportedFailure)
            return;
        _hasReportedFailure = true;
        _log("checking a click against the toasts failed (reported once), the game decides where it goes: " + ex.Message);
    }
}
