/*
 * The rules the game-side and mod-side jobs rest on: the hotkey holds, the live settings queue,
 * world rules' codec and book, the claims' order, the other players' roles and queue, the key
 * book, the failure counts and the log files.
 */
using SoldeZo.Core;
using SoldeZo.Game;
using SoldeZo.Kit;
using Xunit;

namespace SoldeZo.Tests;

public sealed class GameRuleTests
{
    /// <summary>
    /// Holding the same name twice counts once: after "b" is released at frame 10, frame 12 already
    /// lets the game run although "a" had two holds and one release. The release of "nobody" at
    /// frame 50 changes nothing, or frame 12 would still be blocked. Frame 11 stays blocked, one
    /// frame past the last release at 10, and frame 5 runs.
    /// </summary>
    [Fact]
    public void KeyHoldsKeepTheGameOffOneFrameAfterTheLastRelease()
    {
        var holds = new KeyHolds();
        holds.Hold("a");
        holds.Hold("a");
        holds.Hold("b");
        holds.Release("a", () => 10);
        Assert.False(holds.LetsGameRun(() => 20));
        holds.Release("b", () => 10);
        holds.Release("nobody", () => 50);
        Assert.Equal([false, true, true], new[] { 11, 12, 5 }.Select(frame => holds.LetsGameRun(() => frame)));
    }

    /// <summary>
    /// Two watched objects change before the first Run, and a is listed twice, yet "both" runs
    /// once. The "b" watcher marks b again while running, and that mark waits for the next Run, so
    /// each counter reaches 2 only there. The failing watcher leaves one log line and stops no
    /// other watcher.
    /// </summary>
    [Fact]
    public void LiveQueueRunsEachDueWatcherOnceAndNeverAfterItsDisposal()
    {
        var queue = new LiveQueue();
        object a = new(), b = new();
        int both = 0, onlyB = 0;
        var log = new List<string>();
        queue.Watch([a, b, a], () => both++, "both");
        var second = queue.Watch([b], () => { onlyB++; queue.Changed(b); }, "b");
        queue.Watch([a], () => throw new InvalidOperationException("apply"), "failing");
        queue.Changed(a);
        queue.Changed(b);
        queue.Changed(new object());
        queue.Run(log.Add);
        Assert.Equal((1, 1), (both, onlyB));
        Assert.StartsWith("applying the live settings failing failed", Assert.Single(log));
        queue.Run(log.Add);
        Assert.Equal((2, 2), (both, onlyB));
        second.Dispose();
        queue.Run(log.Add);
        Assert.Equal(2, onlyB);
        Assert.True(queue.IsWatched(a));
        Assert.False(queue.IsWatched(new object()));
    }

    /// <summary>
    /// Numbers are stored in thousandths: " 2.50 " becomes 2500 and decodes as "2.5", while
    /// "0.0004" rounds to 0. A string rule with no word list is read as a number, so "12.5" becomes
    /// 12500. Surrounding spaces and letter case are ignored, and bool and enum values decode in
    /// their own spelling.
    /// </summary>
    [Theory]
    [InlineData(typeof(bool), " TRUE ", 1, "true")]
    [InlineData(typeof(int), "-7", -7, "-7")]
    [InlineData(typeof(float), " 2.50 ", 2500, "2.5")]
    [InlineData(typeof(double), "0.0004", 0, "0")]
    [InlineData(typeof(ToastPosition), "hud", 4, "Hud")]
    [InlineData(typeof(string), "12.5", 12500, "12.5")]
    public void RuleCodecsEncodeAndDecodeInTheirOwnSpelling(Type type, string text, int stored, string decoded)
    {
        var codec = RuleCodec.For(type, null)!;
        Assert.True(codec.TryEncode(text, out int encoded));
        Assert.Equal(stored, encoded);
        Assert.True(codec.TryDecode(encoded, out var back));
        Assert.Equal(decoded, back);
    }

    /// <summary>
    /// With a word list, the stored value is the word's index, matched without regard to case, so
    /// "high" is 1; an unknown word and index 2 are refused. A bool decodes only 0 or 1. At
    /// thousandths, 3000000 would be 3e9, past int's 2147483647, so it is refused, as is NaN. The
    /// flags enum AttributeTargets and DateTime get no codec.
    /// </summary>
    [Fact]
    public void RuleCodecsRefuseWhatTheyCannotHold()
    {
        var words = RuleCodec.For(typeof(string), ["Low", "High"])!;
        Assert.True(words.TryEncode("high", out int index) && index == 1);
        Assert.False(words.TryEncode("Mid", out _));
        Assert.False(words.TryDecode(2, out _));
        Assert.False(RuleCodec.For(typeof(bool), null)!.TryDecode(2, out _));
        Assert.False(RuleCodec.For(typeof(float), null)!.TryEncode("3000000", out _));
        Assert.False(RuleCodec.For(typeof(float), null)!.TryEncode("NaN", out _));
        Assert.Null(RuleCodec.For(typeof(AttributeTargets), null));
        Assert.Null(RuleCodec.For(typeof(DateTime), null));
    }

    /// <summary>
    /// The smallest rule the book can lend: its value lives in a string that Read and Write reach
    /// directly, with an int codec.
    /// </summary>
    private sealed class Rule(string id, string value) : IRuleSetting
    {
        public string Value = value;
        public string Id { get; } = id;
        public RuleCodec Codec { get; } = RuleCodec.For(typeof(int), null)!;
        public string Read() => Value;
        public void Write(string serialized) => Value = serialized;
    }

    /// <summary>
    /// SetWorld fails while no world is open. Begin returns how many rules it lent, and a second
    /// Begin first puts back what the last one lent, so speed returns to "1". Reporting the same
    /// outside value twice raises one event. SetGlobal on a lent rule leaves the world value "4" in
    /// place, and only one of the two calls saves; End then brings back the new global "9".
    /// ClearWorld refuses a rule that was not lent.
    /// </summary>
    [Fact]
    public void WorldRuleBookLendsRestoresFirstAndAdoptsOutsideChanges()
    {
        var book = new WorldRuleBook();
        var changes = new List<(string, int?)>();
        book.WorldValueChanged += (id, value) => changes.Add((id, value));
        Rule speed = new("speed", "1"), size = new("size", "5");
        Assert.False(book.SetWorld(speed, "3"));
        Assert.Equal(1, book.Begin([speed, size], new Dictionary<string, int> { ["speed"] = 2 }));
        Assert.Equal(("2", "1", null), (speed.Value, book.GlobalOf(speed), book.HeldGlobal(size)));
        Assert.Equal(0, book.Begin([speed, size], new Dictionary<string, int>()));
        Assert.Equal("1", speed.Value);
        book.Begin([speed], new Dictionary<string, int> { ["speed"] = 2 });
        speed.Value = "4";
        book.Changed(speed);
        book.Changed(speed);
        Assert.Equal([("speed", 4)], changes);
        int saves = 0;
        book.SetGlobal(speed, "9", () => saves++);
        book.SetGlobal(size, "6", () => saves++);
        Assert.Equal(("4", "6", 1), (speed.Value, size.Value, saves));
        Assert.False(book.ClearWorld(size));
        book.End();
        Assert.Equal(("9", false), (speed.Value, book.InWorld));
    }

    /// <summary>
    /// Rows come back sorted by text, not in the order they were added. Every change takes the next
    /// order number, so the field's last write gets 3 after the list's 2. An empty AddTo leaves no
    /// entry, and byte claims on the same place from two guids are both kept, sorted by guid.
    /// </summary>
    [Fact]
    public void ClaimBookListsRowsByTextAndWritesByTheirLastChange()
    {
        var book = new ClaimBook();
        book.AddRows("m", "T", ["b", "a"]);
        book.Write("m", "T", "1", "x", "first");
        book.AddTo("m", "T", "1", "list", ["e"]);
        book.Write("m", "T", "1", "x", "again");
        book.AddTo("m", "T", "2", "list", []);
        book.ChangeBytes("n", "M.A", 8, 2);
        book.ChangeBytes("m", "M.A", 8, 4);
        var all = book.All();
        Assert.Equal(["a", "b"], all.Rows.Select(row => row.Row));
        Assert.Equal((2L, 3L, "again"), (all.Entries.Single().Order, all.Fields.Single().Order, all.Fields.Single().Value));
        Assert.Equal(["m", "n"], all.Bytes.Select(claim => claim.Guid));
    }

    /// <summary>
    /// Unwatched, each KeyFor call reads again, giving 2 reads. Once watched, action 1 and action 0
    /// are each read once, and the null answer for 0 is kept too, so 3 more reads make 5. Forget
    /// drops everything kept: actions 2 and 1 are read afresh, giving 7.
    /// </summary>
    [Fact]
    public void KeyBookReadsOnceWhileWatchedAndAgainAfterForget()
    {
        int reads = 0;
        var book = new KeyBook(action => { reads++; return action == 0 ? null : action * 10; });
        book.KeyFor(1);
        book.KeyFor(1);
        Assert.Equal(2, reads);
        book.IsWatched = true;
        Assert.Equal([10, 10, null, null], new[] { 1, 1, 0, 0 }.Select(book.KeyFor));
        Assert.Equal(5, reads);
        book.Forget();
        Assert.Equal(20, book.KeyFor(2));
        book.KeyFor(1);
        Assert.Equal(7, reads);
    }

    /// <summary>
    /// Each kind of failure is logged up to a limit of 3, so five key failures and one mouse
    /// failure give 3 + 1 lines. A limit of 1 is worded "reported once", and 0 is refused. A logger
    /// that throws must not carry its exception out of Fail.
    /// </summary>
    [Fact]
    public void FailuresAreLoggedUpToTheirLimitForEachKind()
    {
        var lines = new List<string>();
        var kit = new PatchKit(new HarmonyLib.Harmony("test.failures"), lines.Add, DeviceReads.Session);
        for (int i = 0; i < 5; i++) kit.Fail("reading keys", new InvalidOperationException("x"));
        kit.Fail("reading mouse", new InvalidOperationException("y"));
        Assert.Equal(4, lines.Count);
        Assert.StartsWith("failed reading keys (logged 3 of 3)", lines[2]);
        Assert.StartsWith("failed reading keys (reported once)", new FailureCounts(1).LineFor("reading keys", new Exception()));
        Assert.Throws<ArgumentOutOfRangeException>(() => new FailureCounts(0));
        new PatchKit(new HarmonyLib.Harmony("test.failures"), _ => throw new IOException()).Fail("logging", new Exception());
    }

    /// <summary>
    /// Only the first line of a batch makes Add return true, so a caller can tell when to start a
    /// write. The stamp shows milliseconds, here ".006". The file keeps lines only while IsOn is
    /// true, and at 1000 bytes it stays far from its limit, so no ".1" file is made.
    /// </summary>
    [Fact]
    public void LogLinesAreStampedInOneBatchAndTheFileWaitsForALimit()
    {
        var lines = new LogLines();
        Assert.Null(lines.Take());
        Assert.True(lines.Add(new DateTime(2026, 1, 2, 3, 4, 5, 6, DateTimeKind.Utc), "one"));
        Assert.False(lines.Add(DateTime.UtcNow, "two"));
        var text = lines.Take()!;
        Assert.EndsWith(".006 one" + Environment.NewLine, text.Split("two")[0].Split(Environment.NewLine)[0] + Environment.NewLine);
        Assert.True(lines.IsEmpty);

        var path = Path.Combine(Path.GetTempPath(), "soldezo-logfile-" + Guid.NewGuid().ToString("N") + ".log");
        var file = new LogFile(path) { MaxBytes = 1000, WritesAtOnce = true };
        file.Add(DateTime.UtcNow, "kept");
        file.IsOn = false;
        file.Add(DateTime.UtcNow, "dropped");
        Assert.DoesNotContain("dropped", File.ReadAllText(path));
        Assert.False(File.Exists(path + ".1"));
    }
}

/// <summary>
/// OtherPlayers is static, so these tests share the toolkit collection and clear its state in
/// finally blocks.
/// </summary>
[Collection(ToolkitCollection.Name)]
public sealed class OtherPlayersRuleTests(Toolkit toolkit)
{
    /// <summary>
    /// A negative count becomes 0, and with no other players nobody can be busy. As a guest the
    /// count is at least 1. A guest sends to the host only, and MaxBodyBytes itself still fits.
    /// RunFor on a guest runs the action here, without the link.
    /// </summary>
    [Fact]
    public void RolesFollowTheReport()
    {
        try
        {
            OtherPlayers.Report(-3, isGuest: false, isAnyBusy: true);
            Assert.Equal((0, false, false), (OtherPlayers.Count, OtherPlayers.IsHost, OtherPlayers.IsAnyBusy));
            OtherPlayers.Report(0, isGuest: true, isAnyBusy: true);
            Assert.Equal((1, true, false, true), (OtherPlayers.Count, OtherPlayers.IsGuest, OtherPlayers.IsHost, OtherPlayers.IsAnyBusy));
            var link = new PlayerLink { ActingFor = 3 };
            OtherPlayers.Connect(link);
            Assert.Null(OtherPlayers.ActingFor);
            Assert.False(OtherPlayers.SendTo(1, "c", []));
            Assert.True(OtherPlayers.SendToHost("c", new byte[OtherPlayers.MaxBodyBytes]));
            int ran = 0;
            Assert.True(OtherPlayers.RunFor(4, () => ran++));
            Assert.Equal((1, 0), (ran, link.Calls.Count));
            OtherPlayers.Disconnect(link);
        }
        finally
        {
            OtherPlayers.Clear();
        }
    }

    /// <summary>
    /// Once a new link is connected, messages delivered by the old one are not passed on, nor is
    /// one with a null body. Only message 4 is heard, at the next frame even though both listeners
    /// came after its delivery. The throwing listener is logged and does not stop the other.
    /// Disposing twice is harmless, and after disposal message 5 is not heard.
    /// </summary>
    [Fact]
    public void OnlyTheConnectedLinkQueuesAndAFailingListenerStopsNoOther()
    {
        PlayerLink old = new(), link = new();
        var heard = new List<string>();
        OtherPlayers.Connect(old);
        OtherPlayers.Deliver(old, new PlayerMessage("rule", 1, [1]));
        OtherPlayers.Connect(link);
        OtherPlayers.Disconnect(old);
        OtherPlayers.Deliver(old, new PlayerMessage("rule", 2, [1]));
        OtherPlayers.Deliver(link, new PlayerMessage("rule", 3, null!));
        OtherPlayers.Deliver(link, new PlayerMessage("rule", 4, [1]));
        var failing = OtherPlayers.Listen("rule", _ => throw new InvalidOperationException("listener"));
        var listening = OtherPlayers.Listen("rule", message => heard.Add("heard " + message.From));
        toolkit.Frame();
        failing.Dispose();
        listening.Dispose();
        listening.Dispose();
        OtherPlayers.Deliver(link, new PlayerMessage("rule", 5, [1]));
        toolkit.Frame();
        OtherPlayers.Disconnect(link);
        Assert.Equal(["heard 4"], heard);
        Assert.Contains("a listener on rule failed: System.InvalidOperationException: listener", toolkit.LogText);
    }
}
