/*
 * Each Tick keeps the Mods menu page installed, handles its messages, forwards Escape while the
 * menu is open, and at most every quarter second sends the entry list that ModsMenu says is
 * pending. Open messages from the page set `_isOpen`, which also holds or releases the hotkeys
 * under one holder name. A NoScript reload marks the menu closed before reinstalling, so the
 * hotkeys are never left held for a page that has gone. Failures in entries' own code are logged
 * once per kind, up to twenty kinds.
 */
using System;
using System.Collections.Generic;
using SoldeZo.Core;
using SoldeZo.Game;
using SoldeZo.Web;
using UnityEngine;

namespace SoldeZo.Adapters;

/// <summary>
/// Runs <see cref="ModsMenu"/> against its page: keeps the menu's entry list there in step with it and its language, does what it is asked to when one is picked, and holds the hotkeys back while it is open.
/// </summary>
/// <remarks>
/// A mod says what to show and what picking a line does, once; changing the language repaints it.
/// </remarks>
internal sealed class MenuRunner
{
    private const float SyncSeconds = 0.25f;
    /// <summary>
    /// One fixed holder name, so Hold and Release always refer to the same hold.
    /// </summary>
    private const string Holder = "soldezo.modsmenu";
    private const int MaxReportedFailures = 20;
    private readonly WebPage _page;
    private readonly Action<string> _log;
    private float _nextSyncAt;
    /// <summary>
    /// Follows the page's last Open message. Escape is forwarded only while it is true.
    /// </summary>
    private bool _isOpen;

    private readonly PageMailbox _mailbox = PageInbox.Listen("slmod|toolkitmenu|");
    private readonly HashSet<string> _reportedFailures = new();

    public MenuRunner(WebPage page, Action<string> log)
    {
        _page = page;
        _log = log;
    }

    public void Tick(float now)
    {
        _page.KeepInstalled(now);
        while (_mailbox.TryTake(out string message)) Handle(MenuCommand.Parse(message));

        // Escape closes the open menu even when the page itself does not have the keyboard.
        if (_isOpen && Input.GetKeyDown(KeyCode.Escape)) _page.Send(MenuScript.Close);

        if (now < _nextSyncAt) return;
        // At now = 3.0 a sync runs and the next is due at 3.25.
        _nextSyncAt = now + SyncSeconds;
        Sync();
    }

    private void Sync()
    {
        string? script = ModsMenu.Pending(GameLanguage.IsChinese(), IsShown);
        // ModsMenu is told the script was shown only when Send reports success.
        if (script != null && _page.Send(script)) ModsMenu.Shown(script);
    }

    private void Handle(MenuCommand command)
    {
        switch (command)
        {
            case MenuCommand.Ready:
                // A page put in again remembered none of what was shown, so comes again in full.
                ModsMenu.PageReset();
                // A due time of zero lets the sync check further down this same Tick pass.
                _nextSyncAt = 0;
                break;
            case MenuCommand.NoScript:
                // Put in again, closed.
                ModsMenu.PageReset();
                // Releases the hotkey hold along with marking the menu closed.
                SetOpen(false);
                _page.Install();
                break;
            case MenuCommand.Run run:
                Click(run.Id);
                break;
            case MenuCommand.Open open:
                SetOpen(open.IsOpen);
                break;
            case MenuCommand.Diagnostic diagnostic:
                LogOnce("diag " + diagnostic.Text, "Mods menu page: " + diagnostic.Text);
                break;
            case MenuCommand.Unknown unknown:
                LogOnce("unknown " + unknown.Text, "unknown message from the Mods menu page: " + unknown.Text);
                break;
            default:
                // Thrown to the caller of Tick, which catches and reports it.
                throw new ArgumentOutOfRangeException(nameof(command), command, null);
        }
    }

    private void SetOpen(bool isOpen)
    {
        _isOpen = isOpen;
        if (isOpen) HotkeyGate.Hold(Holder);
        else HotkeyGate.Release(Holder);
    }

    private void Click(string id)
    {
        ModsMenuEntry? entry = ModsMenu.Find(id);
        // An id with no matching entry is ignored.
        if (entry == null) return;

        try { entry.OnClick(); }
        catch (Exception ex) { LogOnce("click " + id + ex.GetType().Name, $"Mods menu entry {id} failed when picked (each kind logged once): {ex}"); }
    }

    private bool IsShown(ModsMenuEntry entry)
    {
        // An entry with no visibility check is always shown.
        if (entry.IsShown == null) return true;
        try { return entry.IsShown(); }
        catch (Exception ex)
        {
            LogOnce("shown " + entry.Id + ex.GetType().Name, $"Mods menu entry {entry.Id} could not say whether to show, so it is hidden (each kind logged once): {ex}");
            // An entry whose check throws is hidden.
            return false;
        }
    }

    private void LogOnce(string key, string message)
    {
        // The key includes the exception type, so one entry can log once for each distinct
        // exception type. Past twenty keys nothing more is logged.
        if (_reportedFailures.Count >= MaxReportedFailures || !_reportedFailures.Add(key)) return;
        _log(message);
    }
}
