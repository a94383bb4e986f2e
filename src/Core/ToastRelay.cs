/*
 * Moves toasts between machines. Show either draws a toast here or, on the host while it acts for
 * a guest, hands it to SendTo. SendTo files the click closure under a fresh number with Keep and
 * encodes the toast with Write. On the guest, Heard decodes the body with TryRead and swaps the
 * click for one that posts the number back. On the host, Clicked looks the number up, checks the
 * sender and runs the closure. The click table, its queue and the counter are only touched under
 * _gate, and Write and TryRead must keep the same field order.
 */
using System.IO;
using System.Text;
using SoldeZo.Game;

namespace SoldeZo.Core;

/// <summary>
/// Carries a <see cref="ToastRequest"/> from the host to another player as one byte stream on a channel name
/// (<see cref="OtherPlayers.SendTo"/> from the host, <see cref="OtherPlayers.Listen"/> on each guest). A
/// clickable toast keeps its closure on the host: only a click number rides along with the toast, the guest
/// that clicks sends that number back, and the host runs the closure as that guest's character
/// (<see cref="OtherPlayers.RunFor"/>), so it acts for the guest that sent it and nobody else.
/// </summary>
internal sealed class ToastRelay
{
    /// <summary>Carries a toast from the host.</summary>
    public const string ToastChannel = "com.dev.survivallog.soldezo.toast";

    // The number rides on each toast, and the host keeps the number it handed out, so only a click of a toast
    // that was sent to that player runs.
    /// <summary>Carries a guest's click back to the host.</summary>
    public const string ClickChannel = "com.dev.survivallog.soldezo.toastclick";

    /// <summary>
    /// The first byte of every body. TryRead refuses any body whose first byte differs, so a change
    /// to the layout needs a new value here.
    /// </summary>
    private const byte Format = 1;
    /// <summary>
    /// Bounds the click table: once 500 numbers are held, each new one pushes out the oldest, so
    /// clicking a toast that has 500 newer clickable toasts after it does nothing.
    /// </summary>
    private const int MaxKeptClicks = 500;
    /// <summary>
    /// Caps the item list on both sides: Write sends at most 12 items and TryRead rejects a body
    /// that claims more.
    /// </summary>
    private const int MaxItems = 12;

    /// <summary>
    /// Draws a toast on this machine's screen; it is used for every toast that is not relayed and
    /// for each toast a guest hears.
    /// </summary>
    private readonly Func<ToastRequest, ToastId> _showHere;
    /// <summary>
    /// Relaying is only tried when this returns true; otherwise Show draws locally without looking
    /// at whom the host acts for.
    /// </summary>
    private readonly Func<bool> _isMainThread;
    private readonly Action<string> _log;

    private readonly object _gate = new object();
    /// <summary>
    /// Maps a click number to the guest it was sent to and the closure to run. An entry stays after
    /// it is clicked, until newer ones push it out.
    /// </summary>
    private readonly Dictionary<long, (long Friend, Action OnClick)> _clicks = new Dictionary<long, (long, Action)>();
    /// <summary>
    /// Numbers in the order Keep handed them out, so the oldest is the first one evicted.
    /// </summary>
    private readonly Queue<long> _clickOrder = new Queue<long>();
    /// <summary>
    /// Incremented before use from 0, so 0 is never a real click and can mean no click on the wire.
    /// </summary>
    private long _lastClick;

    public ToastRelay(Func<ToastRequest, ToastId> showHere, Func<bool> isMainThread, Action<string> log)
    {
        _showHere = showHere;
        _isMainThread = isMainThread;
        _log = log;
    }

    /// <summary>Turns both directions on.</summary>
    public IDisposable Listen() =>
        new Both(OtherPlayers.Listen(ToastChannel, Heard), OtherPlayers.Listen(ClickChannel, Clicked));

    /// <summary>
    /// Shows a toast the way a caller asked for it. While the host acts for another player, the toast is sent
    /// to that player instead of being shown here; otherwise, or when it cannot be sent, it is shown here.
    /// </summary>
    public ToastId Show(ToastRequest request)
    {
        // A null request or a call off the main thread goes straight to the local display, with no
        // relaying.
        if (request == null || !_isMainThread())
            return _showHere(request);
        try
        {
            // Acting as another player: the toast is for THAT player and no one else.
            if (OtherPlayers.IsHost && OtherPlayers.ActingFor is { } friend)
            {
                SendTo(friend, request);
                // None tells the caller that no toast was drawn on this screen.
                return ToastId.None;
            }
            return _showHere(request);
        }
        catch (Exception e)
        {
            // A toast that cannot be addressed shows here rather than vanishing.
            _log($"a toast could not be sent to a friend, so it shows here: {e}");
            return _showHere(request);
        }
    }

    private void SendTo(long friend, ToastRequest request)
    {
        // Keeps the click's closure here and sends only its number; the guest sends the click back by that
        // number. Done before the send, so the click cannot beat the record of it.
        long click = Keep(friend, request.OnClick);
        // A false result from the send is only logged; the click kept just before it stays in the
        // table until it is evicted.
        if (!OtherPlayers.SendTo(friend, ToastChannel, Write(request, click)))
            _log($"a toast for player {friend} could not be sent, so nobody sees it: {request.Title}");
    }

    private long Keep(long friend, Action onClick)
    {
        // A toast without a click costs no table entry and travels with number 0.
        if (onClick == null)
            return 0;
        lock (_gate)
        {
            // The first kept click is 1, the 501st evicts 1, and so on.
            long id = ++_lastClick;
            _clicks[id] = (friend, onClick);
            _clickOrder.Enqueue(id);
            // A click that is never clicked must not be kept forever: only the newest ones are.
            while (_clickOrder.Count > MaxKeptClicks)
                _clicks.Remove(_clickOrder.Dequeue());
            return id;
        }
    }

    private void Heard(PlayerMessage message)
    {
        // Only a guest shows a heard toast.
        if (!OtherPlayers.IsGuest)
            return;
        // TryRead rejects a body with a different format byte or one that ends early.
        if (!TryRead(message.Body, out ToastRequest request, out long click))
        {
            _log("a toast from the host could not be read; it was made by a different Toolkit version");
            return;
        }
        // Clicking it here sends that same number back, where the closure waits. No number, no click.
        if (click != 0)
            request = request with {
                OnClick = () => OtherPlayers.SendToHost(ClickChannel, BitConverter.GetBytes(click))
            };
        // This machine's own screen draws it once.
        _showHere(request);
    }

    private void Clicked(PlayerMessage message)
    {
        // Only the host runs clicks, and only an 8-byte body can hold the Int64 that Heard sends
        // through BitConverter.
        if (!OtherPlayers.IsHost || message.Body.Length != 8)
            return;
        long click = BitConverter.ToInt64(message.Body, 0);
        Action run;
        lock (_gate)
        {
            // An unknown or already evicted number is dropped without a log.
            if (!_clicks.TryGetValue(click, out var held))
                return;
            // Only the player a toast went to may click it.
            if (held.Friend != message.From)
                return;
            // The closure is copied out so that it runs after the gate is released; a slow closure
            // then does not hold up Keep or other clicks.
            run = held.OnClick;
        }
        // Runs as the player who clicked.
        try
        {
            // A false result is only logged.
            if (!OtherPlayers.RunFor(message.From, run))
                _log($"player {message.From} clicked a toast, but the game doesn't know their character");
        }
        catch (Exception e)
        {
            // Any exception from the closure is caught and logged, so one failing click does not
            // escape the listener.
            _log($"a toast click for player {message.From} failed: {e}");
        }
    }

    /// <summary>The wire body of a toast with this click number. Format 1.</summary>
    internal static byte[] Write(ToastRequest request, long click)
    {
        // The order is: format byte, source, title, optional body, kind as int, optional icon, a
        // seconds flag and then the seconds, optional key, click number, items. Every field is
        // always written, so the reader can read them in the same fixed order.
        using var bytes = new MemoryStream();
        // The stream is the owner of the bytes; the writer is only a view over them.
        using (var writer = new BinaryWriter(bytes, Encoding.UTF8))
        {
            writer.Write(Format);
            // A null source or title travels as an empty string and is read back as empty, not
            // null.
            writer.Write(request.Source ?? "");
            writer.Write(request.Title ?? "");
            WriteOptional(writer, request.Body);
            writer.Write((int)request.Kind);
            WriteOptional(writer, request.Icon);
            writer.Write(request.Seconds.HasValue);
            // The double is written even without seconds, 0 then, so the layout never changes; the
            // flag decides on read.
            writer.Write(request.Seconds ?? 0);
            WriteOptional(writer, request.Key);
            writer.Write(click);
            WriteItems(writer, request.Items);
        }
        // ToArray runs after the writer is disposed, so everything the writer buffered is already
        // in the stream.
        return bytes.ToArray();
    }

    /// <summary>
    /// Reads a toast and its click number back off the wire. Returns false for a body it does not
    /// understand, so it is skipped rather than half-read or crashed on.
    /// </summary>
    internal static bool TryRead(byte[] body, out ToastRequest request, out long click)
    {
        // Sets defaults so the out values are assigned even when reading fails.
        request = new ToastRequest("", "");
        click = 0;
        try
        {
            using var reader = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
            if (reader.ReadByte() != Format)
                return false;
            string source = reader.ReadString();
            string title = reader.ReadString();
            string? toastBody = ReadOptional(reader);
            // A number outside ToastKind, such as 99, becomes Info below instead of failing the
            // read.
            var kind = (ToastKind)reader.ReadInt32();
            string? icon = ReadOptional(reader);
            bool hasSeconds = reader.ReadBoolean();
            double seconds = reader.ReadDouble();
            string? key = ReadOptional(reader);
            click = reader.ReadInt64();
            var items = ReadItems(reader);
            request = new ToastRequest(source, title)
            {
                Body = toastBody,
                Kind = Enum.IsDefined(typeof(ToastKind), kind) ? kind : ToastKind.Info,
                Icon = icon,
                Seconds = hasSeconds ? seconds : null,
                Key = key,
                Items = items
            };
            return true;
        }
        catch (EndOfStreamException)
        {
            // A body that ends before all fields are read lands here.
            return false;
        }
        catch (IOException)
        {
            // This also catches the item count above 12 that ReadItems throws.
            return false;
        }
        catch (FormatException)
        {
            // Catches a string length prefix that is not a valid 7-bit encoded number.
            return false;
        }
    }

    private static void WriteItems(BinaryWriter writer, IReadOnlyList<ToastItem>? items)
    {
        // Items beyond 12 are dropped without notice; a null list writes count 0.
        int count = items == null ? 0 : Math.Min(items.Count, MaxItems);
        writer.Write(count);
        for (int i = 0; i < count; i++)
        {
            // A null entry travels as an empty label, no icon and count 0.
            var item = items![i];
            writer.Write(item?.Label ?? "");
            WriteOptional(writer, item?.Icon);
            writer.Write(item?.Count ?? 0);
        }
    }

    private static IReadOnlyList<ToastItem>? ReadItems(BinaryReader reader)
    {
        int count = reader.ReadInt32();
        // Zero or a negative count reads back as null, not as an empty list.
        if (count <= 0)
            return null;
        // The count is checked before the list is allocated, so a corrupt count cannot ask for a
        // huge list.
        if (count > MaxItems)
            throw new IOException("too many items");
        var items = new List<ToastItem>(count);
        // The initializer runs in source order, which keeps the wire order: label, then icon
        // presence and text, then count.
        for (int i = 0; i < count; i++)
            items.Add(new ToastItem(reader.ReadString()) { Icon = ReadOptional(reader), Count = reader.ReadInt32() });
        return items;
    }

    private static void WriteOptional(BinaryWriter writer, string? value)
    {
        // The presence flag comes first, then the text, which is empty when absent. This way null
        // and empty round-trip as different values.
        writer.Write(value != null);
        writer.Write(value ?? "");
    }

    private static string? ReadOptional(BinaryReader reader)
    {
        bool present = reader.ReadBoolean();
        // The text is always read, even when absent, to stay in step with WriteOptional.
        string value = reader.ReadString();
        return present ? value : null;
    }

    /// <summary>
    /// Lets Listen return one handle that ends both subscriptions: the toast channel first, then
    /// the click channel.
    /// </summary>
    private sealed class Both : IDisposable
    {
        private readonly IDisposable _first;
        private readonly IDisposable _second;
        public Both(IDisposable first, IDisposable second) { _first = first; _second = second; }
        public void Dispose() { _first.Dispose(); _second.Dispose(); }
    }
}
