/*
 * The rules the page jobs rest on: what the pages' messages parse to, the menus' boards, the sizes
 * and looks sent to the page, the script text, and how WebPage and PageInbox send and route.
 */
using System.Globalization;
using SoldeZo.Core;
using SoldeZo.Web;
using Xunit;

namespace SoldeZo.Tests;

/// <summary>
/// Tests that pin down how page, menu and game-menu messages are parsed, how the menu board orders
/// and resends its rows, the size and look scripts, JavaScript string quoting, how WebPage and
/// PageInbox deliver scripts and route messages.
/// </summary>
public sealed class PageRuleTests
{
    /// <summary>
    /// Each message is parsed and compared by the record's ToString. Any malformed message becomes
    /// Unknown carrying the whole text. Click ids of 0 or -3 are refused, a gone count of 0 or a
    /// reason other than closed or timeout is refused, and ready takes no argument. Rects refuses
    /// negative width, NaN and three-field boxes, but an empty list is accepted. The Rects row
    /// shows the list's type name because a list's ToString does not expand its items.
    /// </summary>
    [Theory]
    [InlineData("slmod|toolkit|ready", "Ready { }")]
    [InlineData("slmod|toolkit|click|12", "Click { Id = ToastId { Value = 12, IsNone = False } }")]
    [InlineData("slmod|toolkit|gone|7|2|closed", "Gone { Id = ToastId { Value = 7, IsNone = False }, Count = 2, IsClosedByPlayer = True }")]
    [InlineData("slmod|toolkit|gone|7|2|timeout", "Gone { Id = ToastId { Value = 7, IsNone = False }, Count = 2, IsClosedByPlayer = False }")]
    [InlineData("slmod|toolkit|typing|0", "Typing { IsTyping = False }")]
    [InlineData("slmod|toolkit|rects|", "Rects { Boxes = System.Collections.Generic.List`1[SoldeZo.Core.NormalRect] }")]
    [InlineData("slmod|toolkit|click|0", "Unknown { Text = slmod|toolkit|click|0 }")]
    [InlineData("slmod|toolkit|click|-3", "Unknown { Text = slmod|toolkit|click|-3 }")]
    [InlineData("slmod|toolkit|gone|7|0|closed", "Unknown { Text = slmod|toolkit|gone|7|0|closed }")]
    [InlineData("slmod|toolkit|gone|7|1|later", "Unknown { Text = slmod|toolkit|gone|7|1|later }")]
    [InlineData("slmod|toolkit|ready|1", "Unknown { Text = slmod|toolkit|ready|1 }")]
    [InlineData("slmod|toolkit|typing|yes", "Unknown { Text = slmod|toolkit|typing|yes }")]
    [InlineData("slmod|toolkit|rects|0,0,-1,1", "Unknown { Text = slmod|toolkit|rects|0,0,-1,1 }")]
    [InlineData("slmod|toolkit|rects|0,0,NaN,1", "Unknown { Text = slmod|toolkit|rects|0,0,NaN,1 }")]
    [InlineData("slmod|toolkit|rects|0,0,1", "Unknown { Text = slmod|toolkit|rects|0,0,1 }")]
    [InlineData("other|ready", "Unknown { Text = other|ready }")]
    public void PageCommandsParse(string message, string parsed) => Assert.Equal(parsed, PageCommand.Parse(message).ToString());

    [Fact]
    public void PageCommandRectsAreFractionsUpToALimit()
    {
        // Boxes are split on ';' and fields on ','. Numbers are read with exponents, so 1e-1
        // becomes 0.1, and a negative x of -0.1 is accepted even though a negative width is not.
        var rects = Assert.IsType<PageCommand.Rects>(PageCommand.Parse("slmod|toolkit|rects|-0.1,0.2,0.5,1e-1;0,0,1,1"));
        Assert.Equal([new NormalRect(-0.1, 0.2, 0.5, 0.1), new NormalRect(0, 0, 1, 1)], rects.Boxes);
        // One more box than MaxRects makes the whole message Unknown, not a truncated list.
        var tooMany = string.Join(";", Enumerable.Repeat("0,0,1,1", PageCommand.MaxRects + 1));
        Assert.IsType<PageCommand.Unknown>(PageCommand.Parse("slmod|toolkit|rects|" + tooMany));
    }

    /// <summary>
    /// Menu ids may hold dots and hyphens but not spaces. Open takes only 1 or 0, so 2 is refused.
    /// Diag keeps everything after it, including further pipes, but needs some text. A
    /// toolkit-prefixed message is not a menu message.
    /// </summary>
    [Theory]
    [InlineData("slmod|toolkitmenu|ready", "Ready { }")]
    [InlineData("slmod|toolkitmenu|noscript", "NoScript { }")]
    [InlineData("slmod|toolkitmenu|run|my.mod-1", "Run { Id = my.mod-1 }")]
    [InlineData("slmod|toolkitmenu|open|1", "Open { IsOpen = True }")]
    [InlineData("slmod|toolkitmenu|diag|a|b", "Diagnostic { Text = a|b }")]
    [InlineData("slmod|toolkitmenu|run|bad id", "Unknown { Text = slmod|toolkitmenu|run|bad id }")]
    [InlineData("slmod|toolkitmenu|open|2", "Unknown { Text = slmod|toolkitmenu|open|2 }")]
    [InlineData("slmod|toolkitmenu|diag", "Unknown { Text = slmod|toolkitmenu|diag }")]
    [InlineData("slmod|toolkit|ready", "Unknown { Text = slmod|toolkit|ready }")]
    public void MenuCommandsParse(string message, string parsed) => Assert.Equal(parsed, MenuCommand.Parse(message).ToString());

    /// <summary>
    /// Game-menu ids may hold underscores but must be non-empty and free of pipes. A message with
    /// the plain menu prefix is refused here.
    /// </summary>
    [Theory]
    [InlineData("slmod|toolkitgamemenu|ready", "Ready { }")]
    [InlineData("slmod|toolkitgamemenu|run|a_b", "Run { Id = a_b }")]
    [InlineData("slmod|toolkitgamemenu|diag|x|y", "Diagnostic { Text = x|y }")]
    [InlineData("slmod|toolkitgamemenu|run|a|b", "Unknown { Text = slmod|toolkitgamemenu|run|a|b }")]
    [InlineData("slmod|toolkitgamemenu|run|", "Unknown { Text = slmod|toolkitgamemenu|run| }")]
    [InlineData("slmod|toolkitmenu|run|a", "Unknown { Text = slmod|toolkitmenu|run|a }")]
    public void GameMenuCommandsParse(string message, string parsed) => Assert.Equal(parsed, GameMenuCommand.Parse(message).ToString());

    [Fact]
    public void MenuBoardSortsByOrderThenIdAndSendsOnlyWhatChanged()
    {
        var board = new MenuBoard();
        // Ids are case-sensitive, so "b" and "B" are two separate items.
        board.Put(new MenuItem("b", "B", "乙", "", "", "", 10));
        board.Put(new MenuItem("B", "Upper", "", "", "", "", 10));
        board.Put(new MenuItem("z", "Z", "", "", "", "", 5));
        // Rows sort by order, then by id in ordinal order: z at 5 comes first, then "B" before "b"
        // at 10. With the first argument true, a row shows its third field ("乙") when that field
        // is set and otherwise falls back to the label ("Upper").
        Assert.Equal(["Z", "Upper", "乙"], board.Rows(true, _ => true).Select(row => row.Label));
        // The predicate marks which ids are wanted, so z is written with "wanted":false.
        var script = board.Pending(false, id => id != "z")!;
        Assert.Contains("\"id\":\"z\",\"label\":\"Z\",\"title\":\"\",\"icon\":\"\",\"order\":5,\"wanted\":false", script);
        // Once a script is marked as shown, the same inputs produce nothing pending. Switching the
        // first argument produces a fresh script.
        board.Shown(script);
        Assert.Null(board.Pending(false, id => id != "z"));
        Assert.NotNull(board.Pending(true, id => id != "z"));
        // After PageReset the board forgets what the page holds, so the identical script is
        // pending again.
        board.PageReset();
        Assert.Equal(script, board.Pending(false, id => id != "z"));
        // A 65-character id is refused when it is put.
        Assert.Throws<ArgumentException>(() => board.Put(new MenuItem(new string('a', 65), "", "", "", "", "", 0)));
    }

    /// <summary>
    /// An empty accent is allowed. Otherwise an accent is '#' followed by three or six hex digits
    /// in either case. A missing '#', four digits or null gives false rather than throwing.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("#abc", true)]
    [InlineData("#a1B2c3", true)]
    [InlineData("abc", false)]
    [InlineData("#abcd", false)]
    [InlineData(null, false)]
    public void GameMenuAccentsArePlainHexColours(string? accent, bool isValid) => Assert.Equal(isValid, GameMenuBoard.IsValidAccent(accent!));

    [Fact]
    public void SizesAreClampedAndWrittenInvariantly()
    {
        var culture = CultureInfo.CurrentCulture;
        // German culture writes decimals with a comma. The '.' in every expected script therefore
        // shows the numbers are formatted invariantly. The finally block restores the culture so
        // other tests are unaffected.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The value 10 is raised to 75 and written as 0.75. ModScript divides by 100 (125
            // gives 1.25) but floors at 0, so -5 gives 0. ButtonSize caps 200 at 150 (1.5) and
            // raises 0 to 50.
            Assert.Equal("window.ExiledUi&&window.ExiledUi.set(0.75)", Core.UiSize.SetScript(10));
            Assert.Equal("window.ExiledUi&&window.ExiledUi.mod&&window.ExiledUi.mod(\"a.b\",1.25)", Core.UiSize.ModScript("a.b", 125));
            Assert.Equal("window.ExiledUi&&window.ExiledUi.mod&&window.ExiledUi.mod(\"a\",0)", Core.UiSize.ModScript("a", -5));
            Assert.Equal("window.__soldezodock&&window.__soldezodock.size&&window.__soldezodock.size(1.5)", ButtonSize.SetScript(200));
            Assert.Equal(50, ButtonSize.Clamp(0));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        // Names are refused when empty or when they contain a double quote, which would end the
        // quoted name in the script.
        Assert.Throws<ArgumentException>(() => Core.UiSize.CheckedName("a\"b"));
        Assert.Throws<ArgumentException>(() => Core.UiSize.CheckedName(""));
        // Spaces go before a capital that follows a lowercase letter or a digit ("MyModV2" gives
        // "My Mod V2", "Mod2Go" gives "Mod2 Go"). A run of capitals such as "HTTPServer" stays
        // whole.
        Assert.Equal(["My Mod V2", "Mod2 Go", "HTTPServer"], new[] { "MyModV2", "Mod2Go", "HTTPServer" }.Select(Core.UiSize.DisplayName));
    }

    [Fact]
    public void HudLooksFallBackToTheDefaults()
    {
        // Style names are trimmed and matched without case. An unknown name or null falls back to
        // Lamplight.
        Assert.Equal(["FieldKit", "Lamplight", "Lamplight"], new[] { " fieldkit ", "Neon", null }.Select(v => HudStyle.KnownStyle(v!)));
        // "ONE" maps to One, and an empty value falls back to PerTool.
        Assert.Equal(["One", "PerTool"], new[] { "ONE", "" }.Select(HudStyle.KnownIconColours));
        // The style is normalised to 'Classic', and the icon-colour choice is sent as a boolean:
        // true for "one". The last flag passes through as given.
        Assert.Equal("window.__soldezodock&&window.__soldezodock.look&&window.__soldezodock.look('Classic',true,false)",
            HudStyle.SetScript("classic", "one", false));
        // Half of 0xff is 127.5, which rounds to 128 (0x80), so mixing red halfway toward black
        // gives #800000.
        Assert.Equal("#800000", HudStyle.Mix("#ff0000", .5, "#000000"));
        Assert.Contains("fill=\"#ddd\"", HudStyle.Preview("Classic"));
    }

    [Fact]
    public void JsTextQuotesEveryCharacterThatCouldBreakOut()
    {
        Assert.Equal("\"a\\\"b\\\\c\\u000a\\u003c/script\\u2028\"", JsText.Literal("a\"b\\c\n</script\u2028"));
        Assert.Equal("\"\"", JsText.Literal(null!));
    }

    /// <summary>
    /// Records every script the runner accepts. Throws is handed back as the failure, and Reaches
    /// false fails with no exception.
    /// </summary>
    private sealed class Runner
    {
        public readonly List<string> Sent = [];
        public bool Reaches = true;
        public Exception? Throws;

        public bool Run(string javaScript, out Exception? failure)
        {
            failure = Throws;
            // Only successful runs are recorded, which is what the later tests count.
            if (Reaches && Throws == null) Sent.Add(javaScript);
            return Reaches && Throws == null;
        }
    }

    [Fact]
    public void WebPageChecksOnItsOwnScheduleAndLogsOneFailure()
    {
        var runner = new Runner();
        var log = new List<string>();
        var page = new WebPage(typeof(PageRuleTests).Assembly, "ModPage.js", "window.P", "p|noscript", log.Add, runner.Run, null)
            { CheckSeconds = 2, CheckOffset = 1 };
        // Checks are spaced CheckSeconds after the previous check: the first is at 11, after 11
        // the next is due at 13 (so 12.5 is refused), and a late check at 20 pushes the next to
        // 22.
        Assert.Equal([false, true, false, true, true], new[] { 10, 11, 12.5, 13, 20 }.Select(now => page.KeepInstalled(now)));
        Assert.False(page.KeepInstalled(21));
        Assert.True(page.KeepInstalled(22));
        // A thrown failure fails both runs but is logged only once. HasWebView stays true because
        // the runner was reached.
        runner.Throws = new InvalidOperationException("gone");
        Assert.False(page.Run("x"));
        Assert.False(page.Run("y"));
        Assert.True(page.HasWebView);
        Assert.Equal(["could not run the page script in the web UI (reported once): gone"], log);
        runner.Throws = null;
        // A run that does not reach the page clears HasWebView.
        runner.Reaches = false;
        Assert.False(page.Run("z"));
        Assert.False(page.HasWebView);
        // An empty global name is refused at construction.
        Assert.Throws<ArgumentException>(() => new WebPage(typeof(PageRuleTests).Assembly, "ModPage.js", "", "p|noscript", log.Add));
    }

    [Fact]
    public void WebPageSendsItsWordsOncePerLanguageAndAgainAfterAnInstall()
    {
        var runner = new Runner();
        bool chinese = false;
        var page = new WebPage(typeof(PageRuleTests).Assembly, "ModPage.js", "window.P", "p|noscript", _ => { }, runner.Run, () => chinese)
            { Words = zh => zh ? "zh;" : "en;" };
        // The run at "a" never reaches the page, so the words are not counted as sent. "b" carries
        // the English words and "c" carries none. The switch to Chinese sends them again with "d",
        // and Install makes "e" carry them once more. Split(':') keeps only the part before the
        // ternary's fallback.
        runner.Reaches = false;
        page.Call("a()");
        runner.Reaches = true;
        page.Call("b()");
        page.Call("c()");
        chinese = true;
        page.Call("d()");
        page.Install();
        page.Call("e()");
        Assert.Equal(["en;window.P?window.P.b()", "window.P?window.P.c()", "zh;window.P?window.P.d()", "zh;window.P?window.P.e()"],
            runner.Sent.Where(s => s.Contains("?window.P.")).Select(s => s.Split(':')[0]));
        // The fourth recorded script is the one Install sent: the embedded page script, identified
        // by its opening comment.
        Assert.StartsWith("// A mod's own page script", runner.Sent[3]);
        // A resource that is not embedded fails at Install, naming the resource and the assembly.
        var missing = new WebPage(typeof(PageRuleTests).Assembly, "Missing.js", "window.P", "p|noscript", _ => { }, runner.Run, null);
        Assert.Equal("Missing.js is not embedded in SoldeZo.Tests", Assert.Throws<InvalidOperationException>(() => missing.Install()).Message);
    }
}

/// <summary>
/// PageInbox is static and shared, so these tests use prefixes ("rule|", "rulefail|") that no other
/// test listens on.
/// </summary>
[Collection(ToolkitCollection.Name)]
public sealed class PageInboxRuleTests(Toolkit toolkit)
{
    [Fact]
    public void RoutesToTheLongestPrefixAndJoinsPrefixesInOneMailbox()
    {
        var shorter = PageInbox.Listen("rule|");
        var longer = PageInbox.Listen("rule|long|");
        // Listening again with a prefix already held, plus a new one, returns the same mailbox and
        // adds the new prefix to it.
        Assert.Same(shorter, PageInbox.Listen("rule2|", "rule|"));
        Assert.Equal(["rule|", "rule2|"], shorter.Prefixes);
        // "rule|long|x" matches both prefixes and goes to the longer one. Route returns false when
        // no prefix matches.
        Assert.True(PageInbox.Route("rule|long|x"));
        Assert.True(PageInbox.Route("rule2|y"));
        Assert.False(PageInbox.Route("unrouted|z"));
        Assert.True(longer.TryTake(out var message) && message == "rule|long|x");
        Assert.True(shorter.TryTake(out message) && message == "rule2|y");
        // An empty mailbox returns false and sets the message to an empty string rather than null.
        Assert.False(shorter.TryTake(out message));
        Assert.Equal("", message);
        // Prefixes held by two different mailboxes cannot be joined, and an empty prefix is
        // refused.
        Assert.Throws<ArgumentException>(() => PageInbox.Listen("rule|", "rule|long|"));
        Assert.Throws<ArgumentException>(() => PageInbox.Listen(""));
    }

    [Fact]
    public void AFailingHandlerIsLoggedOnceAndTheOthersStillHear()
    {
        var heard = new List<string>();
        // This handler records the message and then throws on every call.
        PageInbox.Listen("rulefail|", message => { heard.Add(message); throw new InvalidOperationException("handler"); });
        toolkit.Frame("page rulefail|1");
        toolkit.Frame("page rulefail|2");
        Assert.Equal(["rulefail|1", "rulefail|2"], heard);
        // Two failures produce only one log line for this prefix.
        Assert.Single(toolkit.LogText.Split("a handler for page messages starting rulefail| failed").Skip(1));
        // A message that reached a handler, even one that failed, is not passed on to the view as
        // unhandled. A message with no listener is passed on.
        Assert.DoesNotContain("rulefail|1", toolkit.Host.View.Unhandled);
        toolkit.Frame("page game|own");
        Assert.Contains("game|own", toolkit.Host.View.Unhandled);
    }
}
