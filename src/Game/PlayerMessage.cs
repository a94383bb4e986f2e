/*
 * Holds the session's state (the others' count, the guest role, the busy flag and the connected
 * link) behind one lock, and routes messages by channel. Sends check the body size and this
 * machine's role before handing off to the connected link. The link calls Deliver, ReportJoined or
 * ReportLeft from any thread to queue what arrives. Pump drains that queue and calls listeners and
 * Joined/Left handlers after the lock is released. Connect and Disconnect swap the link and empty
 * the queue, and anything reported by a link that isn't connected is ignored.
 */
using System;
using System.Collections.Generic;

namespace SoldeZo.Game;

/// <summary>One message from another player's toolkit, as it arrived.</summary>
/// <param name="Channel">The channel it was sent on.</param>
/// <param name="From">The id of whoever sent it.</param>
/// <param name="Body">The message's payload.</param>
public sealed record PlayerMessage(string Channel, long From, byte[] Body);

/// <summary>
/// The other players; talking to them. <see cref="IPlayerLink"/> is whatever actually delivers
/// the bytes; <see cref="Deliver"/> and the two report methods are how it hands them back.
/// </summary>
public static class OtherPlayers
{
    /// <summary>The largest body that is sent; a larger one is refused.</summary>
    public const int MaxBodyBytes = 64 * 1024;

    /// <summary>
    /// Every read or write of the fields below takes Gate; listeners, handlers and link calls run
    /// only after it is released.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Channels match by exact characters, so "Chat" and "chat" are separate; each list keeps
    /// listeners in the order they subscribed.
    /// </summary>
    private static readonly Dictionary<string, List<Action<PlayerMessage>>> Listeners = new(StringComparer.Ordinal);
    /// <summary>
    /// First in, first out, so Pump hands over messages, joins and leaves in the order the link
    /// reported them.
    /// </summary>
    private static readonly Queue<Arrival> Arrivals = new();

    private static int _count;
    private static bool _isGuest;
    private static bool _isAnyBusy;
    private static IPlayerLink? _link;

    /// <summary>
    /// Receives the text of a listener or handler failure; it does nothing until replaced.
    /// </summary>
    internal static Action<string> Log = _ => { };

    /// <summary>How many others are in the session. <c>0</c> before the first report.</summary>
    public static int Count
    {
        get { lock (Gate) return _count; }
    }

    /// <summary><c>true</c> on a guest's toolkit.</summary>
    public static bool IsGuest
    {
        get { lock (Gate) return _isGuest; }
    }

    /// <summary>
    /// <c>true</c> only when there is someone else in the session and this machine isn't a guest.
    /// </summary>
    public static bool IsHost
    {
        // For example, a count of 2 on a non-guest gives true, while a count of 0 gives false even
        // though this machine isn't a guest.
        get { lock (Gate) return _count > 0 && !_isGuest; }
    }

    /// <summary><c>true</c> when any machine in the session is busy.</summary>
    public static bool IsAnyBusy
    {
        get { lock (Gate) return _isAnyBusy; }
    }

    /// <summary>
    /// Whose turn the host is taking right now, by wire id, as its link reports it. <c>null</c>
    /// on a guest, when alone, or when no link is connected.
    /// </summary>
    public static long? ActingFor
    {
        get
        {
            IPlayerLink? link;
            lock (Gate)
            {
                // The same test as HostLink, so ActingFor is only asked of a link that sends could
                // also reach.
                if (_count == 0 || _isGuest) return null;
                link = _link;
            }
            // Read outside the gate: asking can send a message, and a reply comes back to Pump,
            // which takes the gate to read _link.
            return link?.ActingFor;
        }
    }

    /// <summary>A player's seat in this session came into being. Raised from <see cref="Pump"/>, in order with the messages.</summary>
    public static event Action<long>? Joined;

    /// <summary>A player's seat went. Raised from <see cref="Pump"/>.</summary>
    public static event Action<long>? Left;

    /// <summary>Sets the count and role; a guest always counts at least one.</summary>
    public static void Report(int count, bool isGuest, bool isAnyBusy)
    {
        // Negative counts become 0, and a guest with 0 becomes 1 because a guest always has a
        // host: Report(0, true, true) stores count 1, guest, busy.
        var held = count < 0 ? 0 : count;
        if (isGuest && held == 0) held = 1;
        lock (Gate)
        {
            _count = held;
            _isGuest = isGuest;
            // Busy is dropped when nobody else is there: Report(0, false, true) stores busy false.
            _isAnyBusy = held > 0 && isAnyBusy;
        }
    }

    /// <summary>Back to a lone player - a session going away.</summary>
    public static void Clear() => Report(0, false, false);

    /// <summary>Connects <paramref name="link"/> and drops everything queued for the old one.</summary>
    public static void Connect(IPlayerLink link)
    {
        if (link == null) throw new ArgumentNullException(nameof(link));
        lock (Gate)
        {
            _link = link;
            // Arrivals queued by the previous link are dropped so nothing from it is delivered
            // after the switch.
            Arrivals.Clear();
        }
    }

    /// <summary>Disconnects <paramref name="link"/> if it is the connected one and drops what was queued for it.</summary>
    public static void Disconnect(IPlayerLink link)
    {
        lock (Gate)
        {
            // A late Disconnect from a link that was already replaced leaves the current link and
            // its queue alone.
            if (!ReferenceEquals(_link, link)) return;
            _link = null;
            Arrivals.Clear();
        }
    }

    /// <summary>Hears <paramref name="channel"/> until disposed. Called from <see cref="Pump"/>.</summary>
    public static IDisposable Listen(string channel, Action<PlayerMessage> heard)
    {
        if (channel == null) throw new ArgumentNullException(nameof(channel));
        if (heard == null) throw new ArgumentNullException(nameof(heard));
        lock (Gate)
        {
            // The first listener on a channel creates its list.
            if (!Listeners.TryGetValue(channel, out var all)) Listeners[channel] = all = [];
            all.Add(heard);
        }
        // The handle holds this exact delegate; List.Remove drops one equal entry, so a delegate
        // added twice needs two disposals.
        return new Listening(channel, heard);
    }

    /// <summary>
    /// Sends to the host. <c>false</c> when this isn't a guest, nothing is connected, or the
    /// message is refused.
    /// </summary>
    public static bool SendToHost(string channel, byte[] body)
    {
        // LinkFor gives null for a null channel or body, or a body over 65,536 bytes, so a refused
        // message never reaches the link.
        var link = LinkFor(isGuest: true, channel, body);
        return link is not null && link.SendToHost(channel, body);
    }

    /// <summary>Sends to one guest's toolkit, by character id. On the host only.</summary>
    public static bool SendTo(long character, string channel, byte[] body)
    {
        var link = LinkFor(isGuest: false, channel, body);
        return link is not null && link.SendTo(character, channel, body);
    }

    /// <summary>Sends to every guest's toolkit. On the host only.</summary>
    public static bool SendToEveryone(string channel, byte[] body)
    {
        var link = LinkFor(isGuest: false, channel, body);
        return link is not null && link.SendToEveryone(channel, body);
    }

    /// <summary>
    /// Runs <paramref name="run"/> as that player would, through the link. Anywhere but on the
    /// host this just runs it here and returns <c>true</c>. See <see cref="IPlayerLink.RunFor"/>.
    /// </summary>
    public static bool RunFor(long character, Action run)
    {
        if (run == null) throw new ArgumentNullException(nameof(run));
        // Null on a guest, when alone, or with no link connected; in each case run executes right
        // here, synchronously.
        var link = HostLink();
        if (link is null)
        {
            run();
            return true;
        }
        return link.RunFor(character, run);
    }

    /// <summary>An id as the host knows it, or <c>null</c> when the seat it named is gone. Off a guest this is the id itself.</summary>
    public static long? HostIdOf(long id)
    {
        // On the host or a lone player GuestLink is null, so the id passes through unchanged.
        var link = GuestLink();
        return link is null ? id : link.HostIdOf(id);
    }

    /// <summary>An id as a guest knows it, or <c>null</c> when the seat is gone. Off a guest this is the host-side id itself.</summary>
    public static long? LocalIdOf(long hostId)
    {
        var link = GuestLink();
        return link is null ? hostId : link.LocalIdOf(hostId);
    }

    /// <summary>Where a message that has arrived is put for <see cref="Pump"/> to deliver. Safe from any thread; one from a link that isn't connected is dropped.</summary>
    public static void Deliver(IPlayerLink link, PlayerMessage message)
    {
        // A message with a null channel or body is dropped; Character is unused for messages.
        if (message?.Channel is null || message.Body is null) return;
        Enqueue(link, new Arrival(message, 0, IsJoin: false));
    }

    /// <summary>A player's seat in this session came into being. Queued like <see cref="Deliver"/>.</summary>
    public static void ReportJoined(IPlayerLink link, long character)
        => Enqueue(link, new Arrival(null, character, IsJoin: true));

    /// <summary>A player's seat went. Queued like <see cref="Deliver"/>.</summary>
    public static void ReportLeft(IPlayerLink link, long character)
        => Enqueue(link, new Arrival(null, character, IsJoin: false));

    /// <summary>Hands what has arrived to whoever is listening, on the caller's thread.</summary>
    internal static void Pump()
    {
        while (true)
        {
            Arrival next;
            // Stays empty when nobody listens, so such a message is dequeued and discarded.
            Action<PlayerMessage>[] heard = [];
            lock (Gate)
            {
                // Returns only once the queue is empty, so arrivals queued by a callback are
                // delivered in the same call.
                if (Arrivals.Count == 0) return;
                next = Arrivals.Dequeue();
                // A snapshot, so callbacks may subscribe or dispose without disturbing the loop;
                // one disposed mid-pump still gets this message.
                if (next.Message is not null && Listeners.TryGetValue(next.Message.Channel, out var all))
                    heard = all.ToArray();
            }

            // Each listener runs in its own Call, so one that throws doesn't stop the rest.
            if (next.Message is { } message)
                foreach (var listener in heard)
                    Call(() => listener(message), "a listener on " + message.Channel);
            else
            {
                // Read into a local once, so an unsubscribe during the check can't leave a null to
                // invoke.
                var handler = next.IsJoin ? Joined : Left;
                if (handler is not null)
                    Call(() => handler(next.Character), next.IsJoin ? "a Joined handler" : "a Left handler");
            }
        }
    }

    private static void Enqueue(IPlayerLink link, Arrival arrival)
    {
        // Checked under the same lock as Connect and Disconnect, so nothing enters the queue after
        // its link was swapped out.
        lock (Gate) if (link is not null && ReferenceEquals(_link, link)) Arrivals.Enqueue(arrival);
    }

    private static void Call(Action call, string what)
    {
        // Failures are logged and swallowed so Pump keeps draining.
        try { call(); }
        catch (Exception exception) { Log($"{what} failed: {exception}"); }
    }

    private static IPlayerLink? LinkFor(bool isGuest, string? channel, byte[]? body)
    {
        // The limit is inclusive: exactly 65,536 bytes is sent.
        if (channel is null || body is null || body.Length > MaxBodyBytes) return null;
        return isGuest ? GuestLink() : HostLink();
    }

    private static IPlayerLink? HostLink()
    {
        lock (Gate) return _count > 0 && !_isGuest ? _link : null;
    }

    private static IPlayerLink? GuestLink()
    {
        lock (Gate) return _isGuest ? _link : null;
    }

    private static void StopListening(string channel, Action<PlayerMessage> heard)
    {
        lock (Gate)
        {
            if (!Listeners.TryGetValue(channel, out var all)) return;
            all.Remove(heard);
            // An emptied channel is removed so Pump's lookup finds nothing for it.
            if (all.Count == 0) Listeners.Remove(channel);
        }
    }

    /// <summary>
    /// A message sets Message; otherwise Character with IsJoin picks Joined or Left, and Pump tests
    /// Message first because Deliver also passes IsJoin false.
    /// </summary>
    private sealed record Arrival(PlayerMessage? Message, long Character, bool IsJoin);

    private sealed class Listening(string channel, Action<PlayerMessage> heard) : IDisposable
    {
        private string? _channel = channel;

        public void Dispose()
        {
            // Clearing the channel makes a second Dispose do nothing.
            var held = _channel;
            _channel = null;
            if (held is not null) StopListening(held, heard);
        }
    }
}
