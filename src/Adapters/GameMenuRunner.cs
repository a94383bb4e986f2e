/*
 * Each Tick keeps the title page installed and handles every message waiting in its mailbox. At
 * most every quarter second it asks GameMenu for a script that matches the current language and
 * which buttons are shown. GameMenu is told the script was shown only when Send reports success.
 * Ready and NoScript both reset what GameMenu thinks the page holds. Failures in buttons' own code
 * are caught and logged once per kind, up to a fixed number of kinds.
 */
using System;
using System.Collections.Generic;
using SoldeZo.Core;
using SoldeZo.Game;
using SoldeZo.Web;

namespace SoldeZo.Adapters;

/// <summary>
/// Runs <see cref="GameMenu"/> against the game's title page: keeps the entries there in step with it and its language, and does what it is asked when one is picked.
/// </summary>
/// <remarks>
/// A mod says what to show and what a pick does, once; changing the language repaints it. The calls, the answers and the logging about what goes wrong all live here, once.
/// </remarks>
internal sealed class GameMenuRunner
{
    private const float SyncSeconds = 0.25f;
    /// <summary>
    /// The most distinct keys ever logged. Once this many have been logged, every later failure
    /// goes unlogged, even a new kind.
    /// </summary>
    private const int MaxReportedFailures = 20;
    private readonly WebPage _page;
    private readonly Action<string> _log;
    private float _nextSyncAt;

    private readonly PageMailbox _mailbox = PageInbox.Listen("slmod|toolkitgamemenu|");
    private readonly HashSet<string> _reportedFailures = new();

    public GameMenuRunner(WebPage page, Action<string> log)
    {
        _page = page;
        _log = log;
    }

    public void Tick(float now)
    {
        _page.KeepInstalled(now);
        while (_mailbox.TryTake(out string message)) Handle(GameMenuCommand.Parse(message));

        // At now = 10.0 a sync runs and the next is due at 10.25. Ticks before that only handle
        // messages.
        if (now < _nextSyncAt) return;
        _nextSyncAt = now + SyncSeconds;
        Sync();
    }

    private void Sync()
    {
        string? script = GameMenu.Pending(GameLanguage.IsChinese(), IsShown);
        if (script != null && _page.Send(script)) GameMenu.Shown(script);
    }

    private void Handle(GameMenuCommand command)
    {
        switch (command)
        {
            case GameMenuCommand.Ready:
                GameMenu.PageReset();
                // A due time of zero makes the check further down this same Tick pass, so the page
                // is filled at once.
                _nextSyncAt = 0;
                break;
            case GameMenuCommand.NoScript:
                GameMenu.PageReset();
                // The reset comes before the reinstall, so the fresh page is sent everything
                // again.
                _page.Install();
                break;
            case GameMenuCommand.Run run:
                Click(run.Id);
                break;
            case GameMenuCommand.Diagnostic diagnostic:
                LogOnce("diag " + diagnostic.Text, "game menu page: " + diagnostic.Text);
                break;
            case GameMenuCommand.Unknown unknown:
                LogOnce("unknown " + unknown.Text, "unknown message from the game menu page: " + unknown.Text);
                break;
            default:
                // Thrown to the caller of Tick, which catches and reports it.
                throw new ArgumentOutOfRangeException(nameof(command), command, null);
        }
    }

    private void Click(string id)
    {
        GameMenuButton? button = GameMenu.Find(id);
        // An id that no longer matches a button is ignored.
        if (button == null) return;

        try { button.OnClick(); }
        catch (Exception ex) { LogOnce("click " + id + ex.GetType().Name, $"menu button {id} failed when clicked (each kind logged once): {ex}"); }
    }

    private bool IsShown(GameMenuButton button)
    {
        // A button with no visibility check is always shown.
        if (button.IsShown == null) return true;
        try { return button.IsShown(); }
        catch (Exception ex)
        {
            LogOnce("shown " + button.Id + ex.GetType().Name, $"menu button {button.Id} could not say whether to show, so it is hidden (each kind logged once): {ex}");
            return false;
        }
    }

    private void LogOnce(string key, string message)
    {
        // The key includes the exception's type name, so the same button failing with two
        // different exception types is logged twice.
        if (_reportedFailures.Count >= MaxReportedFailures || !_reportedFailures.Add(key)) return;
        _log(message);
    }
}
