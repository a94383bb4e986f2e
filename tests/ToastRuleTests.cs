/*
 * The rules the toast jobs rest on: the board's merges, replaces, waiting line and lost closes, the
 * center's threads and listeners, the script the page is sent and the relay's wire format.
 */
using SoldeZo.Core;
using Xunit;

namespace SoldeZo.Tests;

/// <summary>
/// Tests for the toast board's merging, replacing, waiting line and timeouts, for the center's
/// threading, listeners and settings, and for the page script and the relay's byte format.
/// </summary>
public sealed class ToastRuleTests
{
    /// <summary>
    /// Every toast built here shares the same source, kind and empty body, so two toasts with the
    /// same title have equal content and can merge.
    /// </summary>
    private static ToastContent Content(string title) => new("Mod", title, "", ToastKind.Info, "");

    private static ToastId Id(long value) => new(value);

    [Fact]
    public void BoardMergesAtOnceButWritesAMergeAtMostEveryInterval()
    {
        var board = new ToastBoard(4);
        var ops = new List<PageOp>();
        board.Add(Id(1), Content("A"), null, 5000, false, 0, ops);
        // Same content merges into toast 1 even under a different key. The result reports toast 1
        // with count 2, and the newer toast's click flag is carried over.
        Assert.Equal(new Placed(Id(1), 2, true), board.Add(Id(2), Content("A"), "other key", 5000, true, 100, ops));
        // At 150 no merge is due and only the first Show is in ops. At 200 the merge is written.
        board.SendDueMerges(150, ops);
        Assert.Single(ops);
        board.SendDueMerges(200, ops);
        var merge = Assert.IsType<PageOp.Merge>(ops[^1]);
        Assert.Equal((Id(1), 2, true), (merge.Toast.Id, merge.Toast.Count, merge.Toast.HasClick));
    }

    [Fact]
    public void BoardReplacesByKeyInPlaceOnThePageAndInTheLine()
    {
        var board = new ToastBoard(2);
        var ops = new List<PageOp>();
        board.Add(Id(1), Content("A"), "k", 5000, false, 0, ops);
        board.Add(Id(2), Content("B"), null, 5000, false, 0, ops);
        board.Add(Id(3), Content("C"), "q", 5000, false, 0, ops);
        // Key "k" replaces toast 1 in its own slot: the result is id 4 with count 1, a Replace op
        // names the old id, and the visible order stays [4, 2].
        Assert.Equal(new Placed(Id(4), 1, false), board.Add(Id(4), Content("D"), "k", 5000, false, 0, ops));
        Assert.Equal(Id(1), Assert.IsType<PageOp.Replace>(ops[^1]).OldId);
        Assert.Equal([Id(4), Id(2)], board.VisibleIds);
        // With both slots full, toast 3 waits. Key "q" replaces it in the waiting line rather than
        // on the page.
        board.Add(Id(5), Content("E"), "q", 5000, false, 0, ops);
        Assert.Equal([Id(5)], board.WaitingIds);
        // Closing toast 2 frees a slot, and the waiting toast 5 is shown.
        Assert.True(board.Dismiss(Id(2), 1, isClosedByPlayer: true, 10, ops));
        Assert.Equal(Id(5), Assert.IsType<PageOp.Show>(ops[^1]).Toast.Id);
    }

    [Fact]
    public void BoardWaitingLineGivesUpOnTheOldestPastItsLength()
    {
        var board = new ToastBoard(0);
        var ops = new List<PageOp>();
        // A capacity of 0 still shows one toast. Of the MaxWaiting+1 that wait, the oldest (2) is
        // given up, so the line starts at 3.
        for (int i = 1; i <= ToastBoard.MaxWaiting + 2; i++) board.Add(Id(i), Content("T" + i), null, 5000, false, 0, ops);
        Assert.Equal([Id(1)], board.VisibleIds);
        Assert.Equal(ToastBoard.MaxWaiting, board.WaitingIds.Count);
        Assert.Equal(Id(3), board.WaitingIds[0]);
        // Growing to 3 slots pulls the two oldest waiting toasts onto the page in order.
        board.Resize(3, 0, ops);
        Assert.Equal([Id(1), Id(3), Id(4)], board.VisibleIds);
    }

    [Fact]
    public void BoardTakesDownLostClosesAndReArmsAStaleTimeout()
    {
        var board = new ToastBoard(1);
        var ops = new List<PageOp>();
        board.Add(Id(1), Content("A"), null, 1000, false, 0, ops);
        board.Add(Id(2), Content("B"), null, 1000, false, 0, ops);
        // The page gets LateMilliseconds past the 1000 ms timeout to report the close. One
        // millisecond short of that, toast 1 is still counted as visible.
        board.Expire(1000 + ToastBoard.LateMilliseconds - 1, ops);
        Assert.Equal([Id(1)], board.VisibleIds);
        // At the limit the board removes toast 1 itself and shows the waiting toast 2.
        board.Expire(1000 + ToastBoard.LateMilliseconds, ops);
        Assert.Equal(Id(1), Assert.IsType<PageOp.Remove>(ops[^2]).Id);
        Assert.Equal(Id(2), Assert.IsType<PageOp.Show>(ops[^1]).Toast.Id);

        board.Add(Id(3), Content("B"), null, 1000, false, 40_000, ops);
        // Toast 3 merged into toast 2, so a timeout reporting count 1 is stale. It is refused, and
        // a Merge with count 2 re-sends the toast. The count-2 report then succeeds, and an
        // unknown id returns false.
        Assert.False(board.Dismiss(Id(2), 1, isClosedByPlayer: false, 40_100, ops));
        Assert.Equal(2, Assert.IsType<PageOp.Merge>(ops[^1]).Toast.Count);
        Assert.True(board.Dismiss(Id(2), 2, isClosedByPlayer: false, 40_200, ops));
        Assert.False(board.Dismiss(Id(9), 1, isClosedByPlayer: true, 40_200, ops));
    }

    [Fact]
    public void BoardReshowsWhatIsLeftOfEachToastAndAtLeastAShortWhile()
    {
        var board = new ToastBoard(2);
        var ops = new List<PageOp>();
        board.Add(Id(1), Content("A"), null, 7000, false, 0, ops);
        board.Add(Id(2), Content("B"), null, 7000, false, 4000, ops);
        ops.Clear();
        // At 6000, toast 1 has 7000-6000=1000 ms left but gets the 1500 ms floor. Toast 2 has
        // 4000+7000-6000=5000 ms left.
        board.Reshow(6000, ops);
        Assert.Equal([1500, 5000], ops.Cast<PageOp.Show>().Select(show => show.Toast.Milliseconds));
    }

    private sealed class Center
    {
        public long Now;
        public bool IsMain = true;
        public readonly List<string> Log = [];
        public readonly ToastCenter Toasts;

        public Center(bool isEnabled = true) =>
            Toasts = new(new ToastSettings(ToastPosition.Hud, 7, 4, isEnabled), new ToastClock(() => Now, () => DateTime.UnixEpoch),
                () => IsMain, Log.Add);
    }

    [Fact]
    public void CenterNumbersAndReportsToastsWhileDisabledButShowsNone()
    {
        var center = new Center(isEnabled: false);
        var heard = new List<ToastRecord>();
        // While disabled, identical toasts are not merged: each gets its own id and count 1. The
        // listeners still hear them, but Pump returns no page ops.
        var first = center.Toasts.Show(new ToastRequest("Mod", "A"));
        var second = center.Toasts.Show(new ToastRequest("Mod", "A"));
        Assert.Empty(center.Toasts.Pump([heard.Add]));
        Assert.Equal([Id(1), Id(2)], new[] { first, second });
        Assert.Equal([1, 1], heard.Select(record => record.Count));
        // A null request is refused with ToastId.None and a log line.
        Assert.Equal(ToastId.None, center.Toasts.Show(null!));
        Assert.Contains("without saying what it is", center.Log[0]);
    }

    [Fact]
    public void CenterRunsClicksOnTheMainThreadOnlyAndForgetsThemOnceTheirToastHasGone()
    {
        var center = new Center();
        int runs = 0;
        var id = center.Toasts.Show(new ToastRequest("Mod", "A") { OnClick = () => runs++ });
        var failing = center.Toasts.Show(new ToastRequest("Mod", "B") { OnClick = () => throw new InvalidOperationException("boom") });
        var timedOut = center.Toasts.Show(new ToastRequest("Mod", "D") { OnClick = () => runs++ });
        var lost = center.Toasts.Show(new ToastRequest("Mod", "E") { OnClick = () => runs++ });
        center.IsMain = false;
        // Off the main thread, Activate accepts the click but does not run it. The next Pump runs
        // it.
        Assert.True(center.Toasts.Activate(id));
        Assert.Equal(0, runs);
        center.Toasts.Pump([]);
        Assert.Equal(1, runs);
        // A run click takes its toast down, so a second Activate fails and the next Pump removes
        // the toast from the page.
        Assert.False(center.Toasts.Activate(id));
        Assert.Contains(new PageOp.Remove(id), center.Toasts.Pump([]));
        center.IsMain = true;
        Assert.True(center.Toasts.Activate(failing));
        // A throwing click still counts as activated, and the failure is logged with the toast's
        // id.
        Assert.Contains("the click action of toast 2 failed", center.Log.Single());
        // A toast with no OnClick cannot be activated.
        Assert.False(center.Toasts.Activate(center.Toasts.Show(new ToastRequest("Mod", "C"))));
        // Both a toast reported timed out and one the board took down after the late limit lose
        // their click actions, so runs stays at 1.
        center.Toasts.Gone(timedOut, 1, isClosedByPlayer: false);
        center.Now = 7000 + ToastBoard.LateMilliseconds;
        center.Toasts.Pump([]);
        Assert.False(center.Toasts.Activate(timedOut) || center.Toasts.Activate(lost));
        Assert.Equal(1, runs);
    }

    [Fact]
    public void CenterLogsAFailingListenerInFullOnceThenAtPowersOfTen()
    {
        var center = new Center();
        var heard = new List<string>();
        Action<ToastRecord> failing = _ => throw new InvalidOperationException("listener");
        // Ten failures from the same listener give one full log line and a count line at the
        // tenth. The other listener still hears all ten records.
        for (int i = 0; i < 10; i++) center.Toasts.Show(new ToastRequest("Mod", "T" + i));
        center.Toasts.Pump([failing, record => heard.Add(record.Title)]);
        Assert.Equal(10, heard.Count);
        Assert.Equal(2, center.Log.Count);
        Assert.Contains("repeats are counted, not logged in full", center.Log[0]);
        Assert.EndsWith("has now failed 10 times with InvalidOperationException", center.Log[1]);
    }

    [Fact]
    public void CenterMovesThePageOnlyWhenThePositionChangesAndResizesTheBoard()
    {
        var center = new Center();
        // Shrinking to one slot with the same position sends no Place, only the single Show.
        center.Toasts.Configure(new ToastSettings(ToastPosition.Hud, 7, 1, true));
        for (int i = 0; i < 3; i++) center.Toasts.Show(new ToastRequest("Mod", "T" + i));
        Assert.IsType<PageOp.Show>(Assert.Single(center.Toasts.Pump([])));
        // Moving to TopRight sends Place first, and the larger capacity shows the two waiting
        // toasts.
        center.Toasts.Configure(new ToastSettings(ToastPosition.TopRight, 7, 9, true));
        var ops = center.Toasts.Pump([]);
        Assert.Equal(ToastPosition.TopRight, Assert.IsType<PageOp.Place>(ops[0]).Position);
        Assert.Equal(2, ops.OfType<PageOp.Show>().Count());
    }

    [Fact]
    public void SettingsClampTimesAndFallBackOnUnknownPositions()
    {
        var settings = new ToastSettings(ToastPosition.Hud, double.NaN, 4, true);
        // Seconds are clamped to 1000–120000 ms: 0.25 s becomes 1000 and 300 s becomes 120000.
        // Null falls back to 7000 even though the default given was NaN, and 2.5 s becomes 2500.
        Assert.Equal([1000, 120_000, 7000, 2500], new double?[] { 0.25, 300, null, 2.5 }.Select(settings.Milliseconds));
        // An undefined enum value falls back to Hud.
        Assert.Equal(ToastPosition.Hud, ToastSettings.KnownPosition((ToastPosition)42));
    }

    [Fact]
    public void ClickActionsForgetTheOldestPastTheirCapacity()
    {
        var actions = new ClickActions(capacity: 2);
        actions.Set(Id(1), () => { });
        actions.Set(Id(2), () => { });
        // Setting id 1 again renews its age, so adding id 3 evicts id 2, now the oldest.
        actions.Set(Id(1), () => { });
        actions.Set(Id(3), () => { });
        Assert.False(actions.TryGet(Id(2), out _));
        Assert.True(actions.TryGet(Id(1), out _));
        // Setting null removes the action. A failed TryGet returns a no-op that is safe to call.
        actions.Set(Id(1), null!);
        Assert.False(actions.TryGet(Id(1), out var none));
        none();
    }

    [Fact]
    public void ScriptCarriesOpsInOrderWithTheLastMergeOfEachToast()
    {
        var view = new ToastView(Id(3), Content("A\"<") with { Items = ToastItems.From([new ToastItem("Wood") { Count = 2 }, new ToastItem("")]) }, 2, 7000, true);
        // Coalesce drops the earlier merge of toast 3 and keeps the last one at its own position,
        // so the remove comes first. The item with an empty label is left out of the script, and
        // the title's quote and '<' are escaped.
        var ops = PageOp.Coalesce([new PageOp.Merge(view with { Count = 1 }), new PageOp.Remove(Id(1)), new PageOp.Merge(view)]);
        Assert.Equal(
            "window.__soldezo?window.__soldezo.apply([{\"op\":\"remove\",\"id\":1},{\"op\":\"merge\",\"id\":3,\"source\":\"Mod\",\"title\":\"A\\\"\\u003c\",\"body\":\"\"," +
            "\"kind\":\"info\",\"icon\":\"\",\"count\":2,\"ms\":7000,\"click\":true,\"items\":[{\"label\":\"Wood\",\"icon\":\"\",\"count\":2}]}])" +
            ":window.vuplex&&window.vuplex.postMessage('slmod|toolkit|noscript')",
            ToastScript.Apply(ops));
    }

    [Fact]
    public void ClickAreaGoesStaleAfterThreeSecondsAndMapsFromTheTop()
    {
        var area = new HitArea([new NormalRect(0, 0, 0.5, 0.25)]);
        // Pivot 0.5 on 200×100 puts (-50, 40) at 50/200 = 0.25 across and (50-40)/100 = 0.1 down
        // from the top, inside the box. At y = -40 the point is 0.9 down, outside. A zero width
        // never hits.
        Assert.True(area.ContainsLocalPoint(-50, 40, 200, 100, 0.5, 0.5));
        Assert.False(area.ContainsLocalPoint(-50, -40, 200, 100, 0.5, 0.5));
        Assert.False(area.ContainsLocalPoint(-50, 40, 0, 100, 0.5, 0.5));
        var heard = new ClickArea();
        // A heard area stays current for three seconds: at 13 it is returned, and at 13.01 it is
        // empty.
        heard.Heard(area, 10);
        Assert.Same(area, heard.At(13));
        Assert.True(heard.At(13.01).IsEmpty);
    }

    [Fact]
    public void RelayWireRoundTripsAndRefusesWhatItCannotRead()
    {
        var request = new ToastRequest("Mod", "Title")
        {
            Body = "", Kind = ToastKind.Warning, Seconds = 2.5, Key = "k",
            Items = [new ToastItem("Wood") { Icon = "w.png", Count = 3 }],
        };
        // The click id, an empty body, a null icon, the kind, the seconds, the key and the items
        // all round-trip.
        Assert.True(ToastRelay.TryRead(ToastRelay.Write(request, 42), out var read, out long click));
        Assert.Equal((42L, "", null, ToastKind.Warning, 2.5, "k"), (click, read.Body, read.Icon, read.Kind, read.Seconds, read.Key));
        Assert.Equal(request.Items, read.Items);
        // Twenty items come back as twelve.
        var body = ToastRelay.Write(request with { Items = Enumerable.Range(0, 20).Select(i => new ToastItem("i" + i)).ToList() }, 0);
        Assert.True(ToastRelay.TryRead(body, out read, out _));
        Assert.Equal(12, read.Items!.Count);
        // Changing the first byte or cutting the bytes to 20 makes the read fail.
        body[0] = 2;
        Assert.False(ToastRelay.TryRead(body, out _, out _));
        Assert.False(ToastRelay.TryRead(ToastRelay.Write(request, 1)[..20], out _, out _));
        var tooMany = ToastRelay.Write(request with { Items = null }, 0);
        // With no items, writing 13 into the last four bytes makes the read fail.
        BitConverter.GetBytes(13).CopyTo(tooMany, tooMany.Length - 4);
        Assert.False(ToastRelay.TryRead(tooMany, out _, out _));
        var badKind = ToastRelay.Write(request with { Kind = (ToastKind)99 }, 0);
        // An unknown kind does not fail the read; it falls back to Info.
        Assert.True(ToastRelay.TryRead(badKind, out read, out _));
        Assert.Equal(ToastKind.Info, read.Kind);
    }
}
