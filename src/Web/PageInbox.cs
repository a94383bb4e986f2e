/*
 * Sorts the Web UI's page messages into mailboxes by the prefix each one starts with, before the
 * game's own handler sees them. Apply patches the web view's message handler so that every message
 * passes first through Route. Route hands a match to its mailbox and keeps the game from seeing
 * it. Listen adds mailboxes and prefixes under one lock and publishes fresh route and mailbox
 * arrays, so Route and Deliver can read them without locking. Deliver then hands queued messages
 * to the mailboxes that have handlers, and the other mailboxes keep theirs for taking.
 */
using System.Diagnostics;
using HarmonyLib;
using Vuplex.WebView.Internal;

namespace SoldeZo.Web;

/// <summary>Lets each piece of the mod hear the messages sent to its own part of the Web UI, and live through a broken one.</summary>
public static class PageInbox
{
    /// <summary>
    /// Has one of the broken-message log lines been made, so a repeated break leaves only one.
    /// A line written afresh for every break could fill the disk on its own,
    /// and logging has to survive the breaks it is recording.
    /// </summary>
    private static int _hasReportedFailure;

    /// <summary>Whether the page's messages are hooked.</summary>
    public static bool IsListening { get; internal set; }

    /// <summary>Hooks the web view's message handler, so our messages are taken before the game reads them.</summary>
    internal static void Apply(Harmony harmony, Action<string> log)
    {
        // Set before patching, so a failure reported by a message that arrives right after the
        // patch goes to this log.
        UseLog(log);
        try
        {
            harmony.Patch(
                original: AccessTools.Method(typeof(BaseWebView), "HandleMessageEmitted"),
                prefix: new HarmonyMethod(typeof(PageInbox), nameof(TakeOurs)));
            // Reached only once Patch has returned, so a hook that failed leaves this false.
            IsListening = true;
            log("listening for page messages");
        }
        catch (Exception ex)
        {
            log("could not hook page messages, so toasts will not show and mod windows will not answer clicks (mods are still told about toasts): "
                + ex.Message);
        }
    }

    /// <summary>Takes our messages before the game sees them, passes on the rest, and leaves one that broke reading to the game.</summary>
    private static bool TakeOurs(string serializedMessage)
    {
        // As a Harmony prefix, returning false skips the game's handler. A routed message gives
        // false and an unrouted one gives true, and a throw also gives true so the game still
        // reads the message.
        try   { return !Route(serializedMessage); }
        catch (Exception ex) { ReportRouteFailureOnce(ex); return true; }
    }

    /// <summary>Listens for the messages that start with one prefix.</summary>
    /// <param name="prefix">What the messages this mailbox hears all start with.</param>
    public static PageMailbox Listen(string prefix)
        => Listen(new[] { prefix });

    /// <summary>Listens for the messages that start with one prefix, handing each to <paramref name="onMessage"/>.</summary>
    /// <param name="prefix">What the messages this mailbox hears all start with.</param>
    /// <param name="onMessage">Called with each message as it comes, with nothing to fetch.</param>
    public static PageMailbox Listen(string prefix, Action<string> onMessage)
    {
        var mailbox = Listen(prefix);
        // The assignment replaces any handler the same mailbox already had, because a prefix that
        // is already heard gives back its existing mailbox.
        mailbox.OnMessage = onMessage ?? throw new ArgumentNullException(nameof(onMessage));
        return mailbox;
    }

    /// <summary>Hears out any one of the prefixes given, answering with one mailbox whichever came in.</summary>
    /// <param name="prefixes">Each prefix on its own, every one non-empty.</param>
    public static PageMailbox Listen(params string[] prefixes)
    {
        CheckPrefixes(prefixes);
        lock (Gate)
        {
            // A mailbox that already owns any of the prefixes is reused, and the other prefixes
            // are added to it; otherwise a new mailbox is named after the first prefix. Example:
            // after Listen("a:"), Listen("b:", "a:") gives back the "a:" mailbox, which now also
            // hears "b:".
            var mailbox = ExistingFor(prefixes) ?? AddMailbox(prefixes[0]);
            foreach (var prefix in prefixes) AddRoute(prefix, mailbox);
            return mailbox;
        }
    }

    /// <summary>Gives one message to the mailbox whose kind it starts with, and whether there was one, so nothing else reads it.</summary>
    internal static bool Route(string message)
    {
        if (message == null) return false;
        // The array is read once for the loop, so a table swapped in by AddRoute meanwhile does
        // not change this pass. The table is sorted longest first, so the first match is the
        // longest: with "ab" and "abc:" both routed, "abc:x" goes to "abc:".
        foreach (var route in _routes)
        {
            if (!message.StartsWith(route.Prefix, StringComparison.Ordinal)) continue;
            // Stamped in Stopwatch ticks, the same clock Clock.Now divides by its frequency.
            route.Mailbox.Put(message, Stopwatch.GetTimestamp());
            return true;
        }
        return false;
    }

    /// <summary>Hands the waiting messages of every mailbox that has a handler to that handler.</summary>
    internal static void Deliver()
    {
        foreach (var mailbox in _mailboxes)
        {
            // A mailbox without a handler keeps its messages for TryTake.
            var handler = mailbox.OnMessage;
            if (handler != null) mailbox.DeliverTo(handler, _log);
        }
    }
    
    /// <summary>Sets where failures are logged.</summary>
    internal static void UseLog(Action<string> log) => _log = log;

    /// <summary>Makes the line about an unreadable message once, and nothing again for any break after it.</summary>
    internal static void ReportRouteFailureOnce(Exception ex)
    {
        // Exchange lets only the first caller see 0, even when two threads fail at once.
        if (Interlocked.Exchange(ref _hasReportedFailure, 1) == 0)
            _log("reading a page message failed, the game handles it instead (reported once): " + ex.Message);
    }

    private static void CheckPrefixes(string[] prefixes)
    {
        // An empty prefix would match every message, since every string starts with an empty one.
        if (prefixes == null || prefixes.Length == 0)
            throw new ArgumentException("at least one prefix is needed", nameof(prefixes));
        foreach (var prefix in prefixes)
            if (string.IsNullOrEmpty(prefix)) throw new ArgumentException("a prefix may not be empty", nameof(prefixes));
    }

    private static PageMailbox ExistingFor(string[] prefixes)
    {
        PageMailbox existing = null;
        foreach (var prefix in prefixes)
        {
            var owner = OwnerOf(prefix);
            if (owner == null) continue;
            // Prefixes held by two different mailboxes cannot be joined into one, so this throws
            // before anything is changed.
            if (existing != null && !ReferenceEquals(existing, owner))
                throw new ArgumentException("these prefixes already belong to two different mailboxes: "
                    + string.Join(", ", prefixes), nameof(prefixes));
            existing = owner;
        }
        return existing;
    }

    /// <summary>The mailbox a kind of message already answers to, and null for a kind nothing has heard of yet.</summary>
    private static PageMailbox OwnerOf(string prefix)
    {
        foreach (var route in _routes)
            if (route.Prefix == prefix) return route.Mailbox;
        return null;
    }

    private static PageMailbox AddMailbox(string firstPrefix)
    {
        var mailbox = new PageMailbox(firstPrefix);
        // Copied and replaced rather than grown in place, so Deliver always walks a complete
        // array.
        var more = new PageMailbox[_mailboxes.Length + 1];
        _mailboxes.CopyTo(more, 0);
        more[more.Length - 1] = mailbox;
        _mailboxes = more;
        return mailbox;
    }

    /// <summary>Builds the whole table of kinds of message afresh, so a message already on its way has an old one to finish in.</summary>
    private static void AddRoute(string prefix, PageMailbox mailbox)
    {
        // A prefix that is already routed stays with its mailbox, and ExistingFor has already made
        // sure that mailbox is this one.
        if (OwnerOf(prefix) != null) return;
        var routes = new List<PrefixRoute>(_routes) { new(prefix, mailbox) };
        // Two prefixes of equal length can never both match one message, so the order the sort
        // leaves them in does not matter.
        routes.Sort((a, b) => b.Prefix.Length.CompareTo(a.Prefix.Length));
        // The prefix is listed on its mailbox before the new table is published, so it shows in
        // Prefixes by the time its first message arrives.
        mailbox.AddPrefix(prefix);
        _routes = routes.ToArray();
    }

    /// <summary>Serialises adding mailboxes and routes.</summary>
    private static readonly object Gate = new();

    /// <summary>Every route, the longest kind first so one that shares a start cannot hide another.</summary>
    private static volatile PrefixRoute[] _routes = Array.Empty<PrefixRoute>();

    /// <summary>Every mailbox made, so <see cref="Deliver"/> can reach each.</summary>
    private static volatile PageMailbox[] _mailboxes = Array.Empty<PageMailbox>();

    /// <summary>Empty unless <see cref="UseLog"/> gave this one a log of its own, so it never has to test for nothing.</summary>
    private static Action<string> _log = _ => { };

    /// <summary>One kind of message, and the mailbox it goes to.</summary>
    private sealed record PrefixRoute(string Prefix, PageMailbox Mailbox);
}
