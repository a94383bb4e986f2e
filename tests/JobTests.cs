/*
 * One short test a job of shared/JOBS.md, through the toolkit as the host loads and runs it: its
 * frames, the page's messages through the web view, the game's calls and the mods' public API.
 */
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.Battle.Show;
using GameCore.HotUpdate.ReduxUI;
using GameCore.Scripts;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SoldeZo.Core;
using SoldeZo.Game;
using SoldeZo.Kit;
using SoldeZo.Web;
using UnityEngine;
using Xunit;

namespace SoldeZo.Tests;

/// <summary>
/// Every test drives the one shared toolkit: Frame runs a frame with an optional host command, Mark
/// and Since cut out the scripts sent to the web view from a point on, and settings changed here
/// are set back at the end.
/// </summary>
[Collection(ToolkitCollection.Name)]
public sealed class JobTests(Toolkit toolkit)
{
    /// <summary>
    /// The camera passed to ValidateRaycast; the raycast tests check only the point.
    /// </summary>
    private static readonly Camera Eye = new();

    private ToastId Show(string title, Action? onClick = null, string? key = null) =>
        Toasts.Show(new ToastRequest("Job", title) { OnClick = onClick, Key = key });

    /// <summary>
    /// A toast leaves the queue when the page reports it gone, so each id gets a "gone … closed"
    /// page message in its own frame.
    /// </summary>
    private void Close(params ToastId[] ids)
    {
        foreach (var id in ids) toolkit.Frame($"page slmod|toolkit|gone|{id.Value}|1|closed");
    }

    /// <summary>
    /// Startup writes each setting both to the log and to the config file with its defaults. After
    /// 2.5 seconds of frames the toast probe script is sent to the page.
    /// </summary>
    [Fact]
    public void Start()
    {
        var log = toolkit.LogText;
        foreach (var line in new[] { "===== Exiled's Toolkit 0.30.2 started", "listening for page messages", "routing clicks to toasts",
                     "game hotkeys can be held by mod windows", "camera keys stop while a text box has the keyboard",
                     "world rules: the cfg keeps global values", "game keys: each is read once",
                     "toasts shown True, position Hud, 7 s, up to 4 at once", "mod windows drawn at 100%",
                     "HUD buttons drawn at 80%", "HUD buttons in the Lamplight style, icon colours PerTool, extras True" })
            Assert.Contains(line, log);
        var config = toolkit.ConfigText;
        foreach (var setting in new[] { "Position = Hud", "Seconds = 7", "MaxVisible = 4", "Enabled = true",
                     "UiScale = 100", "HudButtonSize = 80", "HudButtonStyle = Lamplight", "HudIconColours = PerTool", "HudButtonExtras = true" })
            Assert.Contains(setting, config);
        int mark = toolkit.Mark();
        toolkit.Frame(seconds: 2.5f);
        Assert.Contains(ToastScript.Probe, toolkit.Since(mark));
    }

    /// <summary>
    /// The page's "noscript" message sends the scripts again. Each part must appear, so no index is
    /// -1, and in this order: the indexes must already be sorted. The menu and game-menu pages are
    /// sent only on their own "noscript" messages.
    /// </summary>
    [Fact]
    public void PagesInstalled()
    {
        int mark = toolkit.Mark();
        toolkit.Frame("page slmod|toolkit|noscript");
        var sent = toolkit.Since(mark);
        var order = new[] { "The page API", "window.ExiledUi = {", "window.ExiledUi&&window.ExiledUi.set(", "window.__soldezo = {",
            "window.__soldezodock = {", "window.__soldezodock&&window.__soldezodock.size", "window.__soldezodock&&window.__soldezodock.look", "The phone apps page", "window.__soldezotyping = {" }
            .Select(part => sent.IndexOf(part, StringComparison.Ordinal)).ToArray();
        Assert.DoesNotContain(-1, order);
        Assert.Equal(order.Order(), order);
        toolkit.Frame("page slmod|toolkitmenu|noscript");
        toolkit.Frame("page slmod|toolkitgamemenu|noscript");
        Assert.Contains("window.__soldezomenu = {", toolkit.Since(mark));
        Assert.Contains("window.__soldezogamemenu = {", toolkit.Since(mark));
    }

    [Fact]
    public void ToastsShowMergeReplaceWaitAndClose()
    {
        var heard = new List<ToastRecord>();
        Action<ToastRecord> listen = heard.Add;
        Toasts.Raised += listen;
        toolkit.Frame("page slmod|toolkit|ready");
        int mark = toolkit.Mark();
        int clicks = 0;
        var first = Show("First", () => clicks++);
        toolkit.Frame();
        Assert.Contains($"\"op\":\"show\",\"id\":{first.Value},\"source\":\"Job\",\"title\":\"First\"", toolkit.Since(mark));

        // The same title again returns the first toast's id, and the raised record counts 2 and is
        // marked a merge.
        Assert.Equal(first, Show("First", () => clicks++));
        toolkit.Frame();
        Assert.Equal((2, true), (heard[^1].Count, heard[^1].IsMerge));

        var keyed = Show("Keyed", key: "k");
        var swapped = Show("Swapped", key: "k");
        toolkit.Frame();
        Assert.Contains($"\"op\":\"replace\",\"old\":{keyed.Value},\"id\":{swapped.Value}", toolkit.Since(mark));

        // Four toasts already show (First, Swapped, Third and Fourth), the MaxVisible default, so
        // "Waiting" is held back. Activating First works once, and removing it frees the slot that
        // "Waiting" takes.
        var third = Show("Third", () => clicks++);
        var fourth = Show("Fourth");
        var waiting = Show("Waiting");
        toolkit.Frame();
        Assert.DoesNotContain("\"title\":\"Waiting\"", toolkit.Since(mark));
        Assert.True(Toasts.Activate(first));
        Assert.False(Toasts.Activate(first));
        toolkit.Frame();
        Assert.Contains($"{{\"op\":\"remove\",\"id\":{first.Value}}}", toolkit.Since(mark));
        Assert.Contains($"\"op\":\"show\",\"id\":{waiting.Value}", toolkit.Since(mark));

        // "Last" waits as the fifth. Clicking Third counts, which makes 2 clicks with First's
        // activation, and once the page reports Third gone, "Last" is shown.
        var last = Show("Last");
        toolkit.Frame($"page slmod|toolkit|click|{third.Value}");
        toolkit.Frame($"page slmod|toolkit|gone|{third.Value}|1|closed");
        Assert.Equal(2, clicks);
        Assert.Contains($"\"op\":\"show\",\"id\":{last.Value}", toolkit.Since(mark));
        Close(swapped, fourth, waiting, last);

        // While toasts are turned off, a toast is still raised to listeners but never sent to the
        // page.
        toolkit.Setting<bool>("Toasts", "Enabled").Value = false;
        toolkit.Frame();
        mark = toolkit.Mark();
        Show("Unseen");
        toolkit.Frame();
        toolkit.Setting<bool>("Toasts", "Enabled").Value = true;
        toolkit.Frame();
        Toasts.Raised -= listen;
        Assert.Equal("Unseen", heard[^1].Title);
        Assert.DoesNotContain("Unseen", toolkit.Since(mark));
    }

    /// <summary>
    /// Settings take effect on the next frame without a restart. 300 seconds is logged as 120 and 9
    /// visible as 4, so both are held to those limits; the position goes out at once as a "place"
    /// op.
    /// </summary>
    [Fact]
    public void ToastSettingsLive()
    {
        int mark = toolkit.Mark();
        toolkit.Setting<ToastPosition>("Toasts", "Position").Value = ToastPosition.TopLeft;
        toolkit.Setting<float>("Toasts", "Seconds").Value = 300;
        toolkit.Setting<int>("Toasts", "MaxVisible").Value = 9;
        toolkit.Frame();
        Assert.Contains("{\"op\":\"place\",\"pos\":\"top-left\"}", toolkit.Since(mark));
        Assert.Contains("toasts shown True, position TopLeft, 120 s, up to 4 at once", toolkit.LogText);
        toolkit.Setting<ToastPosition>("Toasts", "Position").Value = ToastPosition.Hud;
        toolkit.Setting<float>("Toasts", "Seconds").Value = 7;
        toolkit.Setting<int>("Toasts", "MaxVisible").Value = 4;
        toolkit.Frame();
    }

    /// <summary>
    /// A button size of 120 is sent as the factor 1.2. "Signal" is taken as a style, but "Neon" is
    /// not taken as an icon colour, so the log keeps PerTool. The look is sent again after a
    /// "noscript" reinstall. The icon colour was never changed, so only size and style are set
    /// back.
    /// </summary>
    [Fact]
    public void HudDock()
    {
        int mark = toolkit.Mark();
        toolkit.Setting<int>("Interface", "HudButtonSize").Value = 120;
        toolkit.Setting<string>("Interface", "HudButtonStyle").Value = "Signal";
        toolkit.Setting<string>("Interface", "HudIconColours").Value = "Neon";
        toolkit.Frame();
        Assert.Contains("window.__soldezodock.size(1.2)", toolkit.Since(mark));
        Assert.Contains("window.__soldezodock.look('Signal',false,true)", toolkit.Since(mark));
        Assert.Contains("HUD buttons in the Signal style, icon colours PerTool, extras True", toolkit.LogText);
        mark = toolkit.Mark();
        toolkit.Frame("page slmod|toolkit|noscript");
        Assert.Contains("window.__soldezodock.look('Signal',false,true)", toolkit.Since(mark));
        toolkit.Setting<int>("Interface", "HudButtonSize").Value = 80;
        toolkit.Setting<string>("Interface", "HudButtonStyle").Value = "Lamplight";
        toolkit.Frame();
    }

    /// <summary>
    /// A UiScale of 300 becomes 200%, so the factor is 2. A mod's own size of 150 is sent as 1.5,
    /// and 0 as 0, which makes the mod follow UiScale. 20 is sent as 0.75, so low sizes are raised.
    /// </summary>
    [Fact]
    public void UiSize()
    {
        int mark = toolkit.Mark();
        toolkit.Setting<int>("Interface", "UiScale").Value = 300;
        toolkit.Frame();
        Assert.Contains("window.ExiledUi&&window.ExiledUi.set(2)", toolkit.Since(mark));
        Assert.Contains("mod windows drawn at 200%", toolkit.LogText);
        var modConfig = new ConfigFile(Path.Combine(toolkit.Folder, "BepInEx", "config", "job6.cfg"), false);
        var own = ModUiSize.Bind(modConfig, "JobSix");
        own.Value = 150;
        toolkit.Frame();
        own.Value = 0;
        toolkit.Frame();
        ModUiSize.Set("Other", 20);
        var sent = toolkit.Since(mark);
        Assert.Contains("window.ExiledUi.mod(\"JobSix\",1.5)", sent);
        Assert.Contains("window.ExiledUi.mod(\"JobSix\",0)", sent);
        Assert.Contains("window.ExiledUi.mod(\"Other\",0.75)", sent);
        Assert.Contains("JobSix windows follow UiScale", toolkit.LogText);
        toolkit.Setting<int>("Interface", "UiScale").Value = 100;
        toolkit.Frame();
    }

    /// <summary>
    /// An entry without an Order is sent with 500, and IsShown false sends it as not wanted. The
    /// Chinese label is used after the language switches and a frame passes. Opening the menu holds
    /// the game's hotkeys and closing it lets them go, while Escape asks the page to close it. An
    /// entry that throws is logged once across two picks.
    /// </summary>
    [Fact]
    public void ModsMenu()
    {
        int runs = 0;
        SoldeZo.ModsMenu.Add(new ModsMenuEntry("job7", "Seven", () => runs++) { ChineseLabel = "七", Order = 1 });
        SoldeZo.ModsMenu.Add(new ModsMenuEntry("job7.hidden", "Hidden", () => { }) { IsShown = () => false });
        SoldeZo.ModsMenu.Add(new ModsMenuEntry("job7.broken", "Broken", () => throw new InvalidOperationException("no")));
        int mark = toolkit.Mark();
        toolkit.Frame();
        Assert.Contains("{\"id\":\"job7\",\"label\":\"Seven\",\"title\":\"\",\"icon\":\"\",\"order\":1,\"wanted\":true", toolkit.Since(mark));
        Assert.Contains("{\"id\":\"job7.hidden\",\"label\":\"Hidden\",\"title\":\"\",\"icon\":\"\",\"order\":500,\"wanted\":false", toolkit.Since(mark));
        toolkit.Frame("lang zh-CN");
        toolkit.Frame();
        Assert.Contains("\"label\":\"七\"", toolkit.Since(mark));
        toolkit.Frame("lang en");

        toolkit.Frame("page slmod|toolkitmenu|run|job7");
        Assert.Equal(1, runs);
        toolkit.Frame("page slmod|toolkitmenu|open|1");
        Assert.True(HotkeyGate.IsHeld);
        mark = toolkit.Mark();
        toolkit.Frame("key Escape");
        Assert.Contains("window.__soldezomenu&&window.__soldezomenu.close()", toolkit.Since(mark));
        toolkit.Frame("page slmod|toolkitmenu|open|0");
        Assert.False(HotkeyGate.IsHeld);

        toolkit.Frame("page slmod|toolkitmenu|run|job7.broken");
        toolkit.Frame("page slmod|toolkitmenu|run|job7.broken");
        Assert.Single(toolkit.LogText.Split("Mods menu entry job7.broken failed when picked").Skip(1));
        foreach (var id in new[] { "job7", "job7.hidden", "job7.broken" }) SoldeZo.ModsMenu.Remove(id);
    }

    /// <summary>
    /// Buttons are sent sorted by Order, so job8 comes first though it was added second. Add
    /// refuses an id with a space, an accent that is not a "#" colour code, and a place outside the
    /// enum.
    /// </summary>
    [Fact]
    public void GameMenuButtons()
    {
        int runs = 0;
        SoldeZo.GameMenu.Add(new GameMenuButton("job8.b", "Later", GameMenuPlace.PauseBottom, () => { }) { Order = 2 });
        SoldeZo.GameMenu.Add(new GameMenuButton("job8", "Eight", GameMenuPlace.PauseBottom, () => runs++) { Order = 1, Accent = "#abc" });
        int mark = toolkit.Mark();
        toolkit.Frame();
        Assert.Contains("{\"id\":\"job8\",\"label\":\"Eight\",\"spot\":\"bottom\",\"order\":1,\"accent\":\"#abc\",\"wanted\":true},{\"id\":\"job8.b\"",
            toolkit.Since(mark));
        toolkit.Frame("page slmod|toolkitgamemenu|run|job8");
        Assert.Equal(1, runs);
        Assert.Throws<ArgumentException>(() => SoldeZo.GameMenu.Add(new GameMenuButton("bad id", "x", GameMenuPlace.Title, () => { })));
        Assert.Throws<ArgumentException>(() => SoldeZo.GameMenu.Add(new GameMenuButton("job8.c", "x", GameMenuPlace.Title, () => { }) { Accent = "red" }));
        Assert.Throws<ArgumentOutOfRangeException>(() => SoldeZo.GameMenu.Add(new GameMenuButton("job8.d", "x", (GameMenuPlace)9, () => { })));
        SoldeZo.GameMenu.Remove("job8");
        SoldeZo.GameMenu.Remove("job8.b");
    }

    /// <summary>
    /// While a text box is typing, W moves no camera and B fires no hotkey. This is done without
    /// the camera's own keyboard block flag. A mouse click ends the typing and tells the page to
    /// blur. After one empty frame, each key acts once.
    /// </summary>
    [Fact]
    public void TypingGate()
    {
        var host = toolkit.Host;
        toolkit.Frame("page slmod|toolkit|typing|1");
        Assert.True(Typing.IsActive);
        int moves = host.Camera.Moves, fired = host.Hotkeys.Fired.Count;
        toolkit.Frame("key W");
        toolkit.Frame("key B");
        Assert.Equal((moves, fired), (host.Camera.Moves, host.Hotkeys.Fired.Count));
        Assert.False(host.Camera.isKeyboardMoveBlocked);
        int mark = toolkit.Mark();
        toolkit.Frame("mouse 0");
        Assert.False(Typing.IsActive);
        Assert.Contains("window.__soldezotyping&&window.__soldezotyping.blur()", toolkit.Since(mark));
        toolkit.Frame();
        toolkit.Frame("key W");
        toolkit.Frame("key B");
        Assert.Equal((moves + 1, fired + 1), (host.Camera.Moves, host.Hotkeys.Fired.Count));
    }

    /// <summary>
    /// An open mod window claims the raycast and stops the key. The B pressed in the frame right
    /// after closing still does not fire, as a hold lasts one frame past its release, but the next
    /// B does.
    /// </summary>
    [Fact]
    public void ModWindowInput()
    {
        var hotkeys = toolkit.Host.Hotkeys.Fired;
        InputGate.Opened("job10");
        Assert.True(toolkit.Host.Layer.ValidateRaycast(new Vector2(1000, 500), Eye));
        int fired = hotkeys.Count;
        toolkit.Frame("key B");
        InputGate.Closed("job10");
        toolkit.Frame("key B");
        Assert.Equal(fired, hotkeys.Count);
        Assert.False(toolkit.Host.Layer.ValidateRaycast(new Vector2(1000, 500), Eye));
        toolkit.Frame("key B");
        Assert.Equal(fired + 1, hotkeys.Count);
    }

    /// <summary>
    /// The rects the page reports claim the points inside them. After 3.5 seconds without new
    /// rects, they claim nothing.
    /// </summary>
    [Fact]
    public void ClicksOnToasts()
    {
        var layer = toolkit.Host.Layer;
        toolkit.Frame("page slmod|toolkit|rects|0.1,0.1,0.2,0.2");
        Assert.True(layer.ValidateRaycast(new Vector2(288, 918), Eye));
        Assert.False(layer.ValidateRaycast(new Vector2(1000, 500), Eye));
        toolkit.Frame(seconds: 3.5f);
        Assert.False(layer.ValidateRaycast(new Vector2(288, 918), Eye));
    }

    /// <summary>
    /// As host, SendTo goes through the link and SendToHost fails. A body one byte over
    /// MaxBodyBytes is refused before it reaches the link, so Calls has only the send and the run.
    /// Join, message and leave reach listeners in that order at the next frame. Host ids map to
    /// themselves on the host; on a guest they go through the link, where this link adds 100 and
    /// LocalIdOf subtracts it.
    /// </summary>
    [Fact]
    public void OtherPlayersSendPumpAndMap()
    {
        var link = new PlayerLink();
        OtherPlayers.Connect(link);
        OtherPlayers.Report(2, isGuest: false, isAnyBusy: false);
        var heard = new List<string>();
        using var listening = OtherPlayers.Listen("job12", message => heard.Add($"{message.From}:{Encoding.UTF8.GetString(message.Body)}"));
        Action<long> joined = id => heard.Add("joined " + id), left = id => heard.Add("left " + id);
        OtherPlayers.Joined += joined;
        OtherPlayers.Left += left;
        try
        {
            Assert.True(OtherPlayers.SendTo(5, "job12", [1]));
            Assert.False(OtherPlayers.SendToHost("job12", [1]));
            Assert.False(OtherPlayers.SendToEveryone("job12", new byte[OtherPlayers.MaxBodyBytes + 1]));
            OtherPlayers.ReportJoined(link, 5);
            OtherPlayers.Deliver(link, new PlayerMessage("job12", 5, Encoding.UTF8.GetBytes("hi")));
            OtherPlayers.ReportLeft(link, 5);
            toolkit.Frame();
            Assert.Equal(["joined 5", "5:hi", "left 5"], heard);
            Assert.True(OtherPlayers.RunFor(5, () => heard.Add("ran")));
            Assert.Equal(["send 5 job12", "run for 5"], link.Calls);
            Assert.Equal(9, OtherPlayers.HostIdOf(9));
            OtherPlayers.Report(1, isGuest: true, isAnyBusy: false);
            Assert.Equal(109, OtherPlayers.HostIdOf(9));
            Assert.Equal(-91, OtherPlayers.LocalIdOf(9));
        }
        finally
        {
            OtherPlayers.Joined -= joined;
            OtherPlayers.Left -= left;
            OtherPlayers.Disconnect(link);
            OtherPlayers.Clear();
        }
    }

    /// <summary>
    /// As host with a link acting for player 7, the toast goes to 7 instead of showing here, so
    /// Show returns None. A click from player 8 is ignored and one from 7 runs the handler. As a
    /// guest, the relayed toast shows after two frames, and activating it sends the click channel
    /// to the host.
    /// </summary>
    [Fact]
    public void ToastsForAGuest()
    {
        var link = new PlayerLink { ActingFor = 7 };
        OtherPlayers.Connect(link);
        OtherPlayers.Report(1, isGuest: false, isAnyBusy: false);
        try
        {
            toolkit.Frame();
            int clicks = 0;
            Assert.Equal(ToastId.None, Show("For seven", () => clicks++));
            var (to, body) = Assert.Single(link.Sent);
            Assert.Equal(7, to);
            Assert.True(ToastRelay.TryRead(body, out var request, out long click));
            Assert.Equal("For seven", request.Title);
            OtherPlayers.Deliver(link, new PlayerMessage(ToastRelay.ClickChannel, 8, BitConverter.GetBytes(click)));
            toolkit.Frame();
            Assert.Equal(0, clicks);
            OtherPlayers.Deliver(link, new PlayerMessage(ToastRelay.ClickChannel, 7, BitConverter.GetBytes(click)));
            toolkit.Frame();
            Assert.Equal(1, clicks);

            OtherPlayers.Report(1, isGuest: true, isAnyBusy: false);
            var heard = new List<ToastRecord>();
            Action<ToastRecord> listen = heard.Add;
            Toasts.Raised += listen;
            OtherPlayers.Deliver(link, new PlayerMessage(ToastRelay.ToastChannel, 0, body));
            toolkit.Frame();
            toolkit.Frame();
            Toasts.Raised -= listen;
            var shown = Assert.Single(heard);
            Assert.True(Toasts.Activate(shown.Id));
            Assert.Equal(ToastRelay.ClickChannel, link.ToHost);
            Close(shown.Id);
        }
        finally
        {
            OtherPlayers.Disconnect(link);
            OtherPlayers.Clear();
        }
    }

    /// <summary>
    /// Values are kept as text, so 1.5 becomes "1.5". Rows 2, "2" and 1 give only "1" and "2". A
    /// hook is named "Type.Method". After each claim is undone by its matching call, no claim text
    /// names job14.
    /// </summary>
    [Fact]
    public void ClaimsListedAndTakenBack()
    {
        Claims.Wrote("job14.a", "Items", 5, "Price", 1.5);
        Claims.AddedRows("job14.a", "Items", new object[] { 2, "2", 1 });
        Claims.AddedTo("job14.b", "Items", 5, "Tags", new[] { "x", "y" });
        Claims.Hooked("job14.b", typeof(Claims), "All");
        Claims.ChangedBytes("job14.b", typeof(Claims), "All", 0, 4);
        var all = Claims.All();
        Assert.Equal(["1", "2"], all.Rows.Where(r => r.Guid == "job14.a").Select(r => r.Row));
        Assert.Contains(all.Fields, f => f is { Guid: "job14.a", Row: "5", Field: "Price", Value: "1.5" });
        Assert.Contains(all.Entries, e => e.Entries.SequenceEqual(["x", "y"]));
        Assert.Contains(new HookClaim("job14.b", "Claims.All"), all.Hooks);
        Assert.Contains(new BytesClaim("job14.b", "Claims.All", 0, 4), all.Bytes);
        Claims.PutBack("job14.a", "Items", 5, "Price");
        Claims.RemovedRows("job14.a", "Items", new[] { 1, 2 });
        Claims.TookOut("job14.b", "Items", 5, "Tags");
        Claims.Unhooked("job14.b", typeof(Claims), "All");
        Claims.RestoredBytes("job14.b", typeof(Claims), "All", 0);
        all = Claims.All();
        Assert.DoesNotContain(all.Rows.Cast<object>().Concat(all.Fields).Concat(all.Hooks).Concat(all.Bytes).Concat(all.Entries),
            claim => claim.ToString()!.Contains("job14"));
    }

    /// <summary>
    /// World values are in thousandths, so 2500 sets 2.5 while the cfg keeps the global 1.5. A
    /// world change reports 3000. SetGlobal writes the cfg but leaves the world value 3 in force,
    /// and ClearWorld drops to that global 2. End puts 2 back although the world had set 4, and the
    /// mod applies it on the next frame. The finally block closes the world and sets 1.5 back.
    /// </summary>
    [Fact]
    public void WorldRulesLendAndGiveBack()
    {
        var speed = WorldMod.Speed;
        var id = WorldMod.Guid + "|Rules|Speed";
        Assert.Contains(speed, WorldRules.All());
        Assert.Equal(id, WorldRules.IdOf(speed));
        var changes = new List<(string, int?)>();
        Action<string, int?> changed = (rule, value) => changes.Add((rule, value));
        WorldRules.WorldValueChanged += changed;
        try
        {
            Assert.Equal(1, WorldRules.Begin(new Dictionary<string, int> { [id] = 2500 }));
            Assert.Equal(2.5f, speed.Value);
            Assert.Contains("Speed = 1.5", Toolkit.Read(speed.ConfigFile.ConfigFilePath));
            Assert.True(WorldRules.SetWorld(speed, "3"));
            Assert.Equal((id, 3000), changes.Single());
            Assert.True(WorldRules.SetGlobal(speed, "2"));
            Assert.Equal((3f, "2"), (speed.Value, WorldRules.GlobalValue(speed)));
            Assert.Contains("Speed = 2", Toolkit.Read(speed.ConfigFile.ConfigFilePath));
            Assert.True(WorldRules.ClearWorld(speed));
            Assert.Equal(2f, speed.Value);
            Assert.True(WorldRules.SetWorld(speed, "4"));
            WorldRules.End();
            Assert.Equal(2f, speed.Value);
            toolkit.Frame();
            Assert.Equal(2f, WorldMod.Applied);
        }
        finally
        {
            WorldRules.WorldValueChanged -= changed;
            WorldRules.End();
            speed.Value = 1.5f;
        }
    }

    /// <summary>
    /// Watch calls the handler at once with the current value 3. Changes reach it only during
    /// frames, and after two frames only the latest, 5, has arrived, once.
    /// </summary>
    [Fact]
    public void LiveSettingsForAMod()
    {
        var config = new ConfigFile(Path.Combine(toolkit.Folder, "BepInEx", "config", "job16.cfg"), false);
        var size = config.Bind("General", "Size", 3, "How big.");
        var seen = new List<int>();
        using var watch = LiveSettings.Watch(size, seen.Add);
        Assert.Equal([3], seen);
        size.Value = 4;
        size.Value = 5;
        Assert.Equal([3], seen);
        toolkit.Frame();
        toolkit.Frame();
        Assert.Equal([3, 5], seen);
    }

    /// <summary>
    /// A bind saved straight into the settings is not seen, since the key was read once. The "bind"
    /// command makes it read again, and the hotkey is then reported as Mouse2 and changed. The last
    /// frame binds M back.
    /// </summary>
    [Fact]
    public void GameKeysReadOnceAndAfterSaves()
    {
        Assert.Equal(KeyCode.M, GameKeys.KeyFor(HotKeyAction.OpenMap));
        Assert.Contains(new GameHotkey("OpenMap", KeyCode.M, "Open Map", false), GameKeys.All());
        toolkit.Host.Settings.SetKeyBind(HotKeyAction.OpenMap, KeyCode.Mouse2);
        Assert.Equal(KeyCode.M, GameKeys.KeyFor(HotKeyAction.OpenMap));
        toolkit.Frame("bind OpenMap Mouse2");
        Assert.Contains(new GameHotkey("OpenMap", KeyCode.Mouse2, "Open Map", true), GameKeys.All());
        toolkit.Frame("bind OpenMap M");
    }

    [Fact]
    public void GameLanguage()
    {
        toolkit.Frame("lang zh-CN");
        Assert.Equal((true, "zh-CN"), (SoldeZo.Game.GameLanguage.IsChinese(), SoldeZo.Game.GameLanguage.Key()));
        toolkit.Frame("lang en");
        Assert.Equal((false, "en"), (SoldeZo.Game.GameLanguage.IsChinese(), SoldeZo.Game.GameLanguage.Key()));
    }

    /// <summary>
    /// A key without a translation gives null from Translate, so ItemName returns the key itself
    /// for item 2. A blank local name is passed over, while item 3's "Stone" is used. An unknown id
    /// gives null.
    /// </summary>
    [Fact]
    public void GameNames()
    {
        var config = new ConfigManager();
        config.Texts[("item.wood", LanguageType.English)] = "Wood";
        config.Texts[("item.wood", LanguageType.ChineseSimplified)] = "木头";
        config._Config_Item_Dict[1] = new Config_Item { _ItemName_k__BackingField = "item.wood" };
        config._Config_Item_Dict[2] = new Config_Item { _ItemName_k__BackingField = "item.none", _ItemName_Local_k__BackingField = " " };
        config._Config_Item_Dict[3] = new Config_Item { _ItemName_k__BackingField = "item.stone", _ItemName_Local_k__BackingField = "Stone" };
        Assert.Equal("Wood", SoldeZo.Game.GameNames.Translate(config, "item.wood"));
        Assert.Equal("木头", SoldeZo.Game.GameNames.Translate(config, "item.wood", LanguageType.ChineseSimplified));
        Assert.Null(SoldeZo.Game.GameNames.Translate(config, "item.none"));
        Assert.Equal(["Wood", "item.none", "Stone", null], new[] { 1, 2, 3, 4 }.Select(id => SoldeZo.Game.GameNames.ItemName(config, id)));
    }

    /// <summary>
    /// Existing must not create the save manager, and no save means no slot key. TimeScale.Hold
    /// sets all four scales to the same 0.5.
    /// </summary>
    [Fact]
    public void GameState()
    {
        Assert.Null(GameSingleton.Existing<GameSaveManager>());
        Assert.False(BaseSingleton<GameSaveManager>.IsInstanceCreated);
        Assert.Null(SaveSlot.CurrentKey());
        Assert.Equal(ReduxUISystem.Instance.Pointer, GameSingleton.Pointer<ReduxUISystem>());
        GameSaveManager.Instance.gameSave = new GameSave { FileName = "slot1" };
        Assert.Equal("slot1", SaveSlot.CurrentKey());
        var time = new GameTimeManager();
        TimeScale.Hold(time, 0.5f);
        Assert.Equal((0.5f, 0.5f, 0.5f, 0.5f), (time.BattleTimeScale, TimeManager.BattleTimeScale, time.MaxDeltaTimeScale, time.CountDownTimerScale));
    }

    /// <summary>
    /// Learn goes by field names: _buckets, _entries and _count make a dictionary, and _items and
    /// _size make a list. NativeCount has _count and _size but neither set, so both Learn calls
    /// return null. A zero class pointer gives null, and a missing field gives the offset -1.
    /// </summary>
    [Fact]
    public void NativeLayouts()
    {
        Assert.Null(RawDictionary.Learn(IntPtr.Zero));
        Assert.NotNull(RawDictionary.Learn(Il2CppClassPointerStore<NativeDictionary>.NativeClassPtr));
        Assert.Null(RawDictionary.Learn(Il2CppClassPointerStore<NativeList>.NativeClassPtr));
        Assert.NotNull(RawList.Learn(Il2CppClassPointerStore<NativeList>.NativeClassPtr));
        Assert.Null(RawList.Learn(Il2CppClassPointerStore<NativeDictionary>.NativeClassPtr));
        Assert.Null(RawList.Learn(Il2CppClassPointerStore<NativeCount>.NativeClassPtr));
        Assert.Null(RawDictionary.Learn(Il2CppClassPointerStore<NativeCount>.NativeClassPtr));
        Assert.True(RawDictionary.FieldOffset(Il2CppClassPointerStore<NativeList>.NativeClassPtr, "_size") > 0);
        Assert.Equal(-1, RawDictionary.FieldOffset(Il2CppClassPointerStore<NativeList>.NativeClassPtr, "_count"));
    }

    /// <summary>
    /// Lines are stamped with date, time and milliseconds. StartFresh moves the old file to ".1".
    /// At 40 bytes the third write passes the limit, so "second" moves to ".1" and the earlier ".1"
    /// is replaced.
    /// </summary>
    [Fact]
    public void ModLogLinesAndMovingAside()
    {
        var log = new ModLog(new ManualLogSource("Job22"), "job22.log") { WritesAtOnce = true };
        Assert.Equal(Path.Combine(BepInEx.Paths.BepInExRootPath, "job22.log"), log.Path);
        log.Write("first line");
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} first line", File.ReadAllText(log.Path));
        log.StartFresh();
        log.Write("second");
        Assert.Contains("first line", File.ReadAllText(log.Path + ".1"));
        log.MaxFileBytes = 40;
        log.Write("third, long enough to pass the limit");
        Assert.Contains("second", File.ReadAllText(log.Path + ".1"));
        Assert.DoesNotContain("second", File.ReadAllText(log.Path));
    }

    /// <summary>
    /// Unpack finds the code inside other text and skips the whitespace put into it. The third
    /// number limits the code's length and the fourth the unpacked text, as the cases with 5 and
    /// 100 show. Escaping covers %, tab and newline.
    /// </summary>
    [Fact]
    public void ShareCodes()
    {
        var code = ShareCodec.Pack("MOD1:", "a\tlist\nof lines");
        Assert.Equal(("a\tlist\nof lines", (ShareProblem?)null), ShareCodec.Unpack("see: " + code.Insert(8, "\n  ") + " !", "MOD1:", 1000, 1000));
        Assert.Equal(ShareProblem.Empty, ShareCodec.Unpack(" ", "MOD1:", 1000, 1000).Problem);
        Assert.Equal(ShareProblem.NotACode, ShareCodec.Unpack("OTHER:abc", "MOD1:", 1000, 1000).Problem);
        Assert.Equal(ShareProblem.Broken, ShareCodec.Unpack("MOD1:abcde", "MOD1:", 1000, 1000).Problem);
        Assert.Equal(ShareProblem.TooBig, ShareCodec.Unpack(code, "MOD1:", 5, 1000).Problem);
        Assert.Equal(ShareProblem.TooBig, ShareCodec.Unpack(ShareCodec.Pack("MOD1:", new string('a', 5000)), "MOD1:", 1000, 100).Problem);
        Assert.Equal("a%25b%09c%0Ad", ShareCodec.EscapeField("a%b\tc\nd"));
        Assert.Equal("a%b\tc\nd", ShareCodec.UnescapeField("a%25b%09c%0Ad"));
    }

    /// <summary>
    /// Lists keep their first order and drop words, negatives, blanks and repeats. Counts drop
    /// zero, malformed pairs and a later repeat of an id, so 3:9 gives way to 3:2.
    /// </summary>
    [Fact]
    public void ItemLists()
    {
        Assert.Equal([3, 1, 20], ItemValues.ParseList(" 3,1, x,3,-2,,20 "));
        Assert.Equal([new ItemCount(3, 2), new ItemCount(5, 1)], ItemValues.ParseCounts("3:2,4:0,5:1,3:9,6,a:1"));
        Assert.Equal("3,1", ItemValues.FormatList([3, 1, 3, -1]));
        Assert.Equal("3:2,5:1", ItemValues.FormatCounts([new(3, 2), new(4, 0), new(5, 1), new(3, 7)]));
    }

    [Fact]
    public void Wordings()
    {
        var items = new Counted(new Phrase("{0} item in {1}", "{1}里有{0}件"), new Phrase("{0} items in {1}", "{1}里有{0}件"));
        Assert.Equal("1 item in bag", items.Say(false, 1, "bag"));
        Assert.Equal("3 items in bag", items.Say(false, 3, "bag"));
        Assert.Equal("包里有3件", items.Say(true, 3, "包"));
        Assert.Equal("Wood", Phrase.FromGame("Wood").Pick(true));
    }

    /// <summary>
    /// Budget check: the first Advance stops once the check says yes after two steps. A step that
    /// yields false ends the slice at once, here after step 3, even though the check never stops
    /// it. Advance returns true only when the steps run out.
    /// </summary>
    [Fact]
    public void SlicedWork()
    {
        var done = new List<int>();
        IEnumerable<bool> Steps()
        {
            for (int i = 0; i < 5; i++) { done.Add(i); yield return i != 3; }
        }
        var job = new SlicedJob(Steps());
        int budget = 0;
        Assert.False(job.Advance(() => ++budget >= 2));
        Assert.Equal([0, 1], done);
        Assert.False(job.Advance(() => false));
        Assert.Equal([0, 1, 2, 3], done);
        Assert.True(job.Advance(() => false));
        Assert.True(job.IsDone);
    }

    /// <summary>
    /// A key of None never fires, and neither does a blocked key. An unbound hotkey never asks
    /// whether it is pressed, or the throwing function would fail the test. Clock.Now counts
    /// seconds, so 20 ms is at least 0.015.
    /// </summary>
    [Fact]
    public void KeyRules()
    {
        Assert.True(KeyGate.Fires(KeyCode.K, KeyCode.None, key => key == KeyCode.K, () => false));
        Assert.False(KeyGate.Fires(KeyCode.None, KeyCode.None, _ => true, () => false));
        Assert.False(KeyGate.Fires(KeyCode.K, KeyCode.None, _ => true, () => true));
        Assert.False(KeyGate.Fires(isBound: true, isPressed: false, () => false));
        Assert.False(Hotkey.Fires(false, () => throw new InvalidOperationException("asked"), () => false));
        Assert.True(Hotkey.Fires(true, () => true, () => Typing.IsActive));
        double before = Clock.Now;
        Thread.Sleep(20);
        Assert.InRange(Clock.Now - before, 0.015, 5);
    }

    /// <summary>
    /// Install sends the toolkit scripts first, then the page. KeepInstalled sends only a check
    /// that posts "noscript" if the page is missing. The words go with the first Call and not the
    /// second, and the log says once that the script was sent.
    /// </summary>
    [Fact]
    public void AModsOwnPage()
    {
        var lines = new List<string>();
        var page = new WebPage(typeof(JobTests).Assembly, "ModPage.js", "window.MyMod", "mymod|noscript", lines.Add)
        {
            Name = "my mod",
            ToolkitScripts = [WebPage.Editor],
            Words = isChinese => "window.MyModWords=" + JsText.Literal(isChinese ? "中" : "en\"") + ";",
        };
        int mark = toolkit.Mark();
        Assert.True(page.Install());
        Assert.True(page.KeepInstalled(100));
        Assert.True(page.Call("open(1)"));
        Assert.True(page.Call("open(2)"));
        var sent = toolkit.Host.View.Scripts.Skip(mark).ToList();
        Assert.Matches(@"The editor script[\s\S]*\n;// A mod's own page script", sent[0]);
        Assert.Equal("window.MyMod||window.vuplex&&window.vuplex.postMessage(\"mymod|noscript\")", sent[1]);
        Assert.Equal("window.MyModWords=\"en\\\"\";window.MyMod?window.MyMod.open(1):window.vuplex&&window.vuplex.postMessage(\"mymod|noscript\")", sent[2]);
        Assert.StartsWith("window.MyMod?window.MyMod.open(2)", sent[3]);
        Assert.Equal(["my mod script sent to the web UI"], lines);

        // The longer prefix takes "said|hello", so the mailbox's first message is "mymod|other".
        // Replies answer waiting scripts oldest first: "2" goes to the slot and "4" to the
        // callback.
        var heard = new List<string>();
        PageInbox.Listen("mymod|said|", heard.Add);
        var mailbox = PageInbox.Listen("mymod|");
        toolkit.Frame("page mymod|said|hello");
        toolkit.Frame("page mymod|other");
        Assert.Equal(["mymod|said|hello"], heard);
        Assert.True(mailbox.TryTake(out var taken));
        Assert.Equal("mymod|other", taken);

        var slot = new ReplySlot();
        Assert.True(WebUi.TryRun("1+1", slot, out _));
        string? result = null;
        Assert.True(WebUi.TryRun("2+2", (Il2CppSystem.Action<string>)(Action<string>)(r => result = r), out _));
        toolkit.Frame("reply 2");
        toolkit.Frame("reply 4");
        Assert.Equal(("2", "4"), (slot.Take(), result));
    }

    /// <summary>
    /// Claims do not stack: one Release after two Claims turns the layer keyboard, the IME guard
    /// and the claim all off.
    /// </summary>
    [Fact]
    public void WebKeyboard()
    {
        var layer = toolkit.Host.Layer;
        var keyboard = new SoldeZo.Web.WebKeyboard();
        keyboard.Claim();
        Assert.True(layer.IsKeyboardEnabled && ImeGuard.IsEnabled && keyboard.IsClaimed);
        keyboard.Claim();
        keyboard.Release();
        Assert.False(layer.IsKeyboardEnabled || ImeGuard.IsEnabled || keyboard.IsClaimed);
    }

    /// <summary>
    /// Only .png files count, so there are 2 icons. A bare name resolves without regard to case, a
    /// path from the page is trimmed to its "Res/" part, and a text file never resolves.
    /// </summary>
    [Fact]
    public async Task WebIconsFoundByName()
    {
        var res = Path.Combine(Application.streamingAssetsPath, "WebUI", "Res");
        Directory.CreateDirectory(Path.Combine(res, "items"));
        Directory.CreateDirectory(Path.Combine(res, "tools"));
        File.WriteAllBytes(Path.Combine(res, "items", "Sword.png"), []);
        File.WriteAllBytes(Path.Combine(res, "tools", "sword.png"), []);
        File.WriteAllBytes(Path.Combine(res, "items", "notes.txt"), []);
        var (index, description) = await WebIcons.StartScan();
        Assert.Equal("2 web icons found under " + res, description);
        Assert.Equal("Res/items/Sword.png", WebIcons.Icons.Resolve("SWORD"));
        Assert.Equal("Res/tools/sword.png", index.Resolve("ui/Res/tools/sword.png"));
        Assert.Null(index.Resolve("notes"));
    }

    /// <summary>
    /// A missing method returns false and logs a line that HookFailure recognises; the hook that is
    /// found logs its done text. Twice(10) gives 20 and the postfix adds 1.
    /// </summary>
    [Fact]
    public void HooksForMods()
    {
        var lines = new List<string>();
        var kit = new PatchKit(new Harmony("test.hooks"), lines.Add);
        Assert.False(kit.Patch(typeof(HookTarget), typeof(HookTarget), "Missing", postfix: nameof(HookTarget.After), consequence: "nothing changes"));
        Assert.True(kit.Patch(typeof(HookTarget), typeof(HookTarget), nameof(HookTarget.Twice), postfix: nameof(HookTarget.After), done: "hooked"));
        Assert.Equal(21, HookTarget.Twice(10));
        Assert.True(HookFailure.Is(lines[0]));
        Assert.Equal("could not hook HookTarget.Missing, nothing changes: HookTarget.Missing", lines[0]);
        Assert.Equal("hooked", lines[1]);
    }

    /// <summary>
    /// While the busy log's write gate is held, the line written to the other log also waits, so
    /// its file does not exist yet. Quit still writes the waiting line before it returns.
    /// </summary>
    [Fact]
    public void QuitWritesWaitingLines()
    {
        var busy = new ModLog(new ManualLogSource("Busy"), "job32-busy.log");
        var log = new ModLog(new ManualLogSource("Job32"), "job32.log");
        var gate = typeof(ModLog).Assembly.GetType("SoldeZo.Kit.LogFile")!.GetField("_writeGate", BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(typeof(ModLog).GetField("_file", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(busy))!;
        Monitor.Enter(gate);
        try
        {
            busy.Write("holds the background writer");
            Thread.Sleep(100);
            log.Write("waiting line");
            Thread.Sleep(100);
            Assert.False(File.Exists(log.Path));
            Frames.Quit();
            Assert.Contains("waiting line", File.ReadAllText(log.Path));
        }
        finally
        {
            Monitor.Exit(gate);
        }
    }
}

/// <summary>A caller's link to the other players: records what it is asked to send and run.</summary>
internal sealed class PlayerLink : IPlayerLink
{
    public long? ActingFor { get; set; }
    public List<string> Calls { get; } = [];
    public List<(long To, byte[] Body)> Sent { get; } = [];
    public string? ToHost { get; private set; }

    public bool SendToHost(string channel, byte[] body) { ToHost = channel; return true; }
    public bool SendTo(long character, string channel, byte[] body) { Calls.Add($"send {character} {channel}"); Sent.Add((character, body)); return true; }
    public bool SendToEveryone(string channel, byte[] body) { Calls.Add("everyone " + channel); return true; }
    public bool RunFor(long character, Action run) { Calls.Add("run for " + character); run(); return true; }
    public long? HostIdOf(long id) => id + 100;
    public long? LocalIdOf(long hostId) => hostId - 100;
}

/// <summary>
/// Has the dictionary fields RawDictionary.Learn looks for.
/// </summary>
internal sealed class NativeDictionary
{
    public object? _buckets;
    public object? _entries;
    public int _count;
}

/// <summary>
/// Has _count and _size but neither full layout, so no learner accepts it.
/// </summary>
internal sealed class NativeCount
{
    public int _count;
    public int _size;
}

/// <summary>
/// Has the list fields RawList.Learn looks for.
/// </summary>
internal sealed class NativeList
{
    public object? _items;
    public int _size;
}

public static class HookTarget
{
    /// <summary>
    /// NoInlining keeps calls going through the method Harmony patches, so the postfix runs.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static int Twice(int value) => value * 2;

    /// <summary>
    /// Harmony hands the return value in by ref as __result, so the postfix adds 1 to it.
    /// </summary>
    public static void After(ref int __result) => __result += 1;
}
