/*
 * PageMessages turns raw toast-page messages into PageCommand values. ToastTicker's Update runs
 * every frame. It first records the main thread, applies live settings, and delivers page and
 * player messages, the menus and the typing gate, each in its own catch. Only when a toast center
 * and a toast page both exist does it handle toast commands, pump toasts to the page and update
 * the click area. The static pages and runners are assigned from elsewhere and are skipped while
 * null. Every failure goes through ReportOnce, which logs each kind once, up to twenty kinds.
 */
using System;
using System.Collections.Generic;
using SoldeZo.Core;
using SoldeZo.Game;
using SoldeZo.Kit;
using SoldeZo.Web;
using UnityEngine;

namespace SoldeZo.Adapters;

internal static class PageMessages
{
    private static readonly PageMailbox Mailbox = PageInbox.Listen("slmod|toolkit|");

    /// <summary>
    /// Fills the out parameter when nothing was taken. Callers act on the return value, not on
    /// this.
    /// </summary>
    private static readonly PageCommand Nothing = new PageCommand.Unknown("");

    public static bool TryTake(out PageCommand command)
    {
        // Parsed here, at the edge, so nothing further in has to know how the page marks its messages or how many pieces each one has.
        if (Mailbox.TryTake(out string message)) { command = PageCommand.Parse(message); return true; }
        command = Nothing;
        return false;
    }
}

/// <summary>
/// Runs <see cref="Toasts.Center"/> against its page.
/// </summary>
/// <remarks>
/// Each frame it delivers what the pages have sent, keeps the menus and the typing gate running, and then pumps the toasts to the toast page and keeps the clickable area in step with it.
/// </remarks>
public sealed class ToastTicker : MonoBehaviour
{
    private const int MaxReportedFailures = 20;

    internal static WebPage? Page;

    /// <summary>The dock's page: its own browser view, installed with the toasts' and sharing nothing with them.</summary>
    internal static DockPage? Dock;

    /// <summary>The phone page; put in again whenever the toast page is.</summary>
    internal static WebPage? Phone;

    /// <summary>The size control's page.</summary>
    internal static UiSizePage? Ui;

    /// <summary>The typing gate's page.</summary>
    internal static WebPage? Typing;

    /// <summary>The API page.</summary>
    internal static WebPage? Api;

    /// <summary>The Mods menu's runner.</summary>
    internal static MenuRunner? Menu;

    /// <summary>The title page's menu runner; null until it is built.</summary>
    internal static GameMenuRunner? GameMenu;

    /// <summary>
    /// A no-op until assigned, so lines logged before then are dropped.
    /// </summary>
    internal static Action<string> Log = _ => { };
    private static readonly HashSet<string> ReportedFailures = new(StringComparer.Ordinal);
    private static readonly ClickArea Area = new();

    /// <summary>
    /// Volatile because IsMainThread may be called from any thread while Update writes this value
    /// on the main thread.
    /// </summary>
    private static volatile int _mainThreadId;

    /// <summary>
    /// Il2CppInterop uses this pointer constructor to wrap the native object of an injected type.
    /// </summary>
    public ToastTicker(IntPtr pointer) : base(pointer) { }

    internal static bool IsMainThread() => Environment.CurrentManagedThreadId == _mainThreadId;

    /// <summary>On the way out: whatever was logged but not yet written.</summary>
    private void OnApplicationQuit()
    {
        try { LogWriter.WriteAll(); }
        catch (Exception) { } // Nothing is running by now that could be told, and a failure here must not be one more thing that prevents exiting.
    }

    private void Update()
    {
        // Read once, so the null check and everything below use the same center and page for the
        // whole frame.
        ToastCenter? center = Toasts.Center;
        WebPage? page = Page;
        // Recorded at the start of every Update, so IsMainThread reflects the thread Unity runs
        // updates on.
        _mainThreadId = Environment.CurrentManagedThreadId;

        LiveSettings.Run(Log);
        DeliverPageMessages();
        DeliverPlayerMessages();
        RunMenu();
        RunTypingGate();

        if (center == null || page == null) return;
        try
        {
            // Unscaled real time, so timing keeps running when the game's time scale is changed or
            // set to zero.
            float now = Time.realtimeSinceStartup;
            page.KeepInstalled(now);
            while (PageMessages.TryTake(out PageCommand command)) Handle(command, center, page, now);

            // The center's output for this frame goes straight to the page.
            page.Apply(center.Pump(Toasts.Listeners()));
            // Without a web view the last boxes heard are dropped, so clicks are not routed to an
            // area that is no longer drawn.
            if (!page.HasWebView) Area.Forget();
            ClickRouting.SetArea(Area.At(now));
        }
        catch (Exception ex) { ReportOnce(ex); }
    }

    /// <summary>Hands on what has been heard about the other players.</summary>
    /// <remarks>
    /// Before the toast page's own guard, because it draws nothing, so there is nothing for it to wait for.
    /// </remarks>
    private static void DeliverPlayerMessages()
    {
        try { OtherPlayers.Pump(); }
        catch (Exception ex) { ReportOnce(ex); }
    }

    /// <summary>Delivers what each page has given back, so a caller only ever finds its answer already there.</summary>
    /// <remarks>
    /// Before the toast page's own guard, so the other pages are answered even while the toast page is not there.
    /// </remarks>
    private static void DeliverPageMessages()
    {
        try { PageInbox.Deliver(); }
        catch (Exception ex) { ReportOnce(ex); }
    }

    /// <summary>Keeps the Mods menu and the title page's menu running.</summary>
    /// <remarks>
    /// Before the toast page's own guard, because each menu has a page of its own. Each is wrapped on its own, so neither can take the other down.
    /// </remarks>
    private static void RunMenu()
    {
        try { Menu?.Tick(Time.realtimeSinceStartup); }
        catch (Exception ex) { ReportOnce(ex); }
        try { GameMenu?.Tick(Time.realtimeSinceStartup); }
        catch (Exception ex) { ReportOnce(ex); }
    }

    /// <summary>Keeps the typing gate current, independently of the toast page's own guard below.</summary>
    private static void RunTypingGate()
    {
        try { TypingGate.Tick(Typing); }
        catch (Exception ex) { ReportOnce(ex); }
    }

    private static void Handle(PageCommand command, ToastCenter center, WebPage page, float now)
    {
        switch (command)
        {
            case PageCommand.Ready:
                // The boxes came from the page before it reloaded, so they are dropped.
                Area.Forget();
                center.PageReady();
                break;
            case PageCommand.NoScript:
                Area.Forget();
                // Every page is put in again, with the toast page after the API and size pages and
                // before the dock, phone and typing pages.
                Api?.Install();
                Ui?.Install();
                page.Install();
                Dock?.Install();
                Phone?.Install();
                Typing?.Install();
                TypingGate.Set(false); // A fresh page load has nothing typing, so the gate hides.
                break;
            case PageCommand.Click click:
                center.Activate(click.Id);
                break;
            case PageCommand.Gone gone:
                center.Gone(gone.Id, gone.Count, gone.IsClosedByPlayer);
                break;
            case PageCommand.Rects rects:
                // Stamped with the frame time, so Area.At can compare it with later frames.
                Area.Heard(new HitArea(rects.Boxes), now);
                break;
            case PageCommand.Typing typing:
                TypingGate.Set(typing.IsTyping);
                break;
            case PageCommand.Unknown unknown:
                Log("unknown message from the toast page: " + unknown.Text);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(command), command, null);
        }
    }

    private static void ReportOnce(Exception ex)
    {
        // The key is the type plus the message, so one exception type with two different messages
        // counts as two kinds.
        string key = ex.GetType().Name + ": " + ex.Message;
        if (ReportedFailures.Count >= MaxReportedFailures || !ReportedFailures.Add(key)) return;
        Log("toast update failed (each kind of failure is logged once): " + ex);
    }
}
