/*
 * Starts the toolkit. Load binds the toast, size and look settings and builds the toast center on
 * a stopwatch clock. It applies the game patches through one Harmony instance, then fills
 * ToastTicker's static page slots before adding it as a component. A mod's toast passes from
 * Toasts.Relay through a delegate into center.Show, while the pages held by ToastTicker draw the
 * toasts, the HUD dock, the menus and the sizes. LiveSettings watches each setting group, and a
 * change calls the matching Apply method, which reads the current value, pushes it to whatever
 * page exists and logs it.
 */
using System.Diagnostics;

using HarmonyLib;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

using SoldeZo.Adapters;
using SoldeZo.Core;
using SoldeZo.Game;
using SoldeZo.Web;

namespace SoldeZo;

/// <summary>
/// Hosts the toolkit's shared UI layer: toasts, the HUD dock, the mod menus
/// and the interface settings that other mods read.
/// </summary>
[BepInPlugin(Guid, "Exiled's Toolkit", Version)]
public sealed class Plugin : BasePlugin
{
	/// <summary>
	/// Used both as the plugin id in the attribute and as the Harmony instance id in Load, so every
	/// patch made here is grouped under it.
	/// </summary>
	public const string Guid = "com.dev.survivallog.soldezo";
	/// <summary>
	/// Printed in the start line of the toolkit log.
	/// </summary>
	public const string Version = "0.30.2";

	public override void Load()
	{
		// Settings are bound first because the center below is built from entries.Read(), and the
		// watches at the end of Load need every bound entry.
		var entries = BindToastSettings();
		var scale = BindUiScale();
		var buttons = BindButtonSize();
		var look = BindLook();
		// The toolkit log writes to soldezo.log in the BepInEx root. Its Write is the one
		// log callback handed to every patcher, page and runner below.
		var toolkitLog = new ToolkitLog(Log, Path.Combine(Paths.BepInExRootPath, "soldezo.log"));
		var harmony = new Harmony(Guid);

		// Only the lambda below captures the stopwatch, and it only reads the elapsed time. The
		// center's clock therefore counts milliseconds since Load, alongside the wall-clock UTC
		// time.
		var clock = Stopwatch.StartNew();
		var center = new ToastCenter(entries.Read(),
			new ToastClock(() => clock.ElapsedMilliseconds, () => DateTime.UtcNow),
			ToastTicker.IsMainThread,
			toolkitLog.Write);
		toolkitLog.Write($"===== Exiled's Toolkit {Version} started");
		// These defaults are set before any WebPage below is constructed, so they are already in
		// place for every one of those pages.
		WebPage.DefaultRunner = WebUi.TryRun;
		WebPage.DefaultIsChinese = GameLanguage.IsChinese;
		// All these patchers share the one Harmony instance and the log callback. GameKeys
		// receives them bundled in a PatchKit together with DeviceReads.Session.
		PageInbox.Apply(harmony, toolkitLog.Write);
		ClickRouting.Apply(harmony, toolkitLog.Write);
		HotkeyGate.Apply(harmony, toolkitLog.Write);
		TypingGate.Apply(harmony, toolkitLog.Write);
		WorldRules.Apply(harmony, toolkitLog.Write);
		GameKeys.Apply(new PatchKit(harmony, toolkitLog.Write, DeviceReads.Session));
		// Center is stored before Relay, so a Toasts.Show made in between goes straight to the
		// center. Once Relay is set, Show prefers it.
		Toasts.Center = center;
		OtherPlayers.Log = toolkitLog.Write;
		// The relay receives only this delegate to center.Show, plus the main-thread check and the
		// log, and never the center itself.
		Toasts.Relay = new ToastRelay(
			center.Show,
			ToastTicker.IsMainThread,
			toolkitLog.Write);
		// Listen runs only after the relay is stored in Toasts.Relay.
		Toasts.Relay.Listen();
		// The toast, Mods menu and game menu pages each get a non-empty probe, their third
		// argument. The dock, phone, UI size, typing and API pages pass an empty string.
		ToastTicker.Page = new WebPage(toolkitLog.Write, "SoldeZo.toasts.js",
			ToastScript.Probe,
			"toast");
		ToastTicker.Dock = new DockPage(
			new WebPage(toolkitLog.Write, "SoldeZo.dock.js", "", "HUD dock"));
		ToastTicker.Phone = new WebPage(toolkitLog.Write, "SoldeZo.phone.js", "", "phone apps");
		ToastTicker.Ui = new UiSizePage(
			new WebPage(toolkitLog.Write, "SoldeZo.ui.js", "", "UI size"));
		ToastTicker.Typing = new WebPage(toolkitLog.Write, "SoldeZo.typing.js", "", "typing watch");
		ToastTicker.Api = new WebPage(toolkitLog.Write, "SoldeZo.api.js", "", "page API");
		ToastTicker.Menu = new MenuRunner(
			new WebPage(toolkitLog.Write, "SoldeZo.menu.js",
				MenuScript.Probe,
				"Mods menu"),
			toolkitLog.Write);
		ToastTicker.GameMenu = new GameMenuRunner(
			new WebPage(toolkitLog.Write, "SoldeZo.gamemenu.js",
				GameMenuScript.Probe,
				"game menu buttons"),
			toolkitLog.Write);
		ToastTicker.Log = toolkitLog.Write;
		// Every ToastTicker slot is assigned above, so all of them are set by the time the
		// component is added.
		AddComponent<ToastTicker>();
		// A change to any of the four toast entries rereads all of them through entries.Read().
		// The center therefore always receives one complete, clamped ToastSettings.
		LiveSettings.Watch(() => ApplyToastSettings(center, entries.Read(), toolkitLog.Write), entries.All);
		LiveSettings.Watch(scale, (int percent) => ApplyUiScale(percent, toolkitLog.Write));
		LiveSettings.Watch(buttons, (int percent) => ApplyButtonSize(percent, toolkitLog.Write));
		// The look is reapplied as a whole when any of its three entries changes, so the dock
		// always gets a matching style, icon colours and extras together.
		LiveSettings.Watch(
			() => ApplyLook(look, toolkitLog.Write),
			look.Style,
			look.IconColours,
			look.Extras);
	}

	/// <summary>
	/// Pushes the button look to the page for whatever it can show now.
	/// </summary>
	private static void ApplyLook(LookEntries look, Action<string> log)
	{
		// HudStyle resolves the raw text before anything reaches the page. The log records the
		// resolved style and icon colours, not the text from the file.
		var style = HudStyle.KnownStyle(look.Style.Value);
		var icons = HudStyle.KnownIconColours(look.IconColours.Value);
		// When the dock page is not set, this call is skipped, but the line below is still logged.
		ToastTicker.Dock?.SetLook(style, icons, look.Extras.Value);
		log($"HUD buttons in the {style} style, icon colours {icons}, extras {look.Extras.Value}");
	}

	/// <summary>
	/// Applies the size to whatever the page can show now, and keeps the console
	/// noted.
	/// </summary>
	private static void ApplyButtonSize(int percent, Action<string> log)
	{
		// Set receives the raw percent, while the logged figure is what ButtonSize.Clamp makes of
		// it.
		ToastTicker.Dock?.Set(percent);
		log($"HUD buttons drawn at {ButtonSize.Clamp(percent)}%");
	}

	/// <summary>
	/// Applies the size to whatever the page can show now, and keeps the
	/// console noted.
	/// </summary>
	private static void ApplyUiScale(int percent, Action<string> log)
	{
		// The UI page receives the raw percent, while the log shows the value after UiSize.Clamp.
		ToastTicker.Ui?.Set(percent);
		log($"mod windows drawn at {UiSize.Clamp(percent)}%");
	}

	/// <summary>
	/// How big the tool buttons are, from half size through one and a half.
	/// </summary>
	private ConfigEntry<int> BindButtonSize() =>
		Config.Bind("Interface", "HudButtonSize", ButtonSize.Default, new ConfigDescription(
			"How big the tool buttons on the left of the HUD are, in percent, from " +
			"50 to 150. This covers the buttons mods add there and the game's " +
			"phone and bag buttons. 100 is the normal size. Changes show right away. " +
			"Default: 80.\nHUD 左侧工具按钮的大小（百分比），范围 " +
			"50 到 150。包括模组加在那里的按钮，以及游戏的手机和背包按钮。" +
			"100 为正常大小。改动会立即生效。默认 80。",
			new AcceptableValueRange<int>(ButtonSize.Min, ButtonSize.Max)));

	/// <summary>
	/// The three look settings, so <see cref="ApplyLook"/> does not take three
	/// named parameters.
	/// </summary>
	private sealed record LookEntries(
		ConfigEntry<string> Style,
		ConfigEntry<string> IconColours,
		ConfigEntry<bool> Extras);

	/// <summary>
	/// What the HUD buttons look like. The choice is resolved in
	/// <see cref="HudStyle"/> so an unreadable value becomes the default rather
	/// than reaching the page. All three settings reach the page the moment one
	/// changes.
	/// </summary>
	private LookEntries BindLook() =>
		new(
		Config.Bind("Interface", "HudButtonStyle", HudStyle.DefaultStyle, new ConfigDescription(
			HudStyle.StyleDescription,
			new AcceptableValueList<string>(HudStyle.Styles),
			HudStyle.StyleTags())),
		Config.Bind("Interface", "HudIconColours", HudStyle.DefaultIconColours, new ConfigDescription(
			HudStyle.IconColoursDescription,
			new AcceptableValueList<string>(HudStyle.IconColourChoices),
			HudStyle.IconColourTags)),
		Config.Bind("Interface", "HudButtonExtras", HudStyle.DefaultExtras, HudStyle.ExtrasDescription));

	/// <summary>
	/// How big mod windows are, as whole percent of their expected size.
	/// </summary>
	private ConfigEntry<int> BindUiScale() =>
		Config.Bind("Interface", "UiScale", UiSize.Default, new ConfigDescription(
			"How big mod windows, panels and toasts are, in percent, from 75 to 200. " +
			"Changes show right away in every mod that supports this setting. A window only grows as far as it " +
			"still fits on the screen, so a big window such as the Mods screen barely gets bigger past about " +
			"110. A mod with its own UI size setting uses that setting instead, unless it is " +
			"set to 0. " +
			"Default: 100.\n" +
			"模组的窗口、面板和通知的大小（百分比），范围 75 到 200。" +
			"改动会立即在所有支持此设置的模组中生效。窗口只会放大到屏幕还放得下为止，所以像「模组」界面这样的大窗口超过 " +
			"110 左右后几乎不会再变大。有自己界面大小设置的模组会改用那项设置，除非那项设为 0。" +
			"默认 100。",
			new AcceptableValueRange<int>(UiSize.Min, UiSize.Max)));

	/// <summary>
	/// Tells the center where toasts appear and how long they stay, and notes
	/// the settings in the log.
	/// </summary>
	private static void ApplyToastSettings(ToastCenter center, ToastSettings settings, Action<string> log)
	{
		// The center takes the whole settings value in one call. The log line reports the values
		// as Read resolved and clamped them, not the raw entries.
		center.Configure(settings);
		log($"toasts shown {settings.IsEnabled}, position {settings.Position}, {settings.DefaultSeconds} s, " +
			$"up to {settings.MaxVisible} at once");
	}

	/// <summary>
	/// The four Toasts entries are bound with no acceptable-value limits, so the ranges quoted in
	/// their descriptions are enforced only by ToastEntries.Read.
	/// </summary>
	private ToastEntries BindToastSettings()
	{
		var position = Config.Bind("Toasts", "Position", ToastPosition.Hud,
			"Where toasts appear. Toasts are the short notices mods show for a few seconds. Hud: to the right " +
			"of the phone and tool buttons, above the action queue. TopRight, TopLeft, BottomRight or " +
			"BottomLeft: that corner of the screen. Default: Hud.\n" +
			"通知出现的位置。通知是模组显示几秒钟的简短提示。Hud：手机和工具按钮的右侧、行动队列的上方。" +
			"TopRight（右上）、TopLeft（左上）、BottomRight（右下）或 BottomLeft（左下）：屏幕的对应角落。默认 Hud。");
		var seconds = Config.Bind("Toasts", "Seconds", 7f,
			"How many seconds a toast stays on screen, from 1 to 120. A mod can pick a different time for its " +
			"toasts. While the pointer rests on a toast, its time stops for up to 15 seconds. Default: 7.\n" +
			"通知在屏幕上停留的秒数，范围 1 到 120。模组可以为自己的通知设定别的时长。" +
			"鼠标停在通知上时，它的计时会暂停，最多 15 秒。默认 7。");
		var maxVisible = Config.Bind("Toasts", "MaxVisible", 4,
			"The most toasts on screen at once, from 1 to 4. Extra toasts wait and show up as earlier ones " +
			"close. If more than 30 are waiting, the oldest ones are skipped and never show, but mods that keep a toast history still get them. Default: 4.\n" +
			"屏幕上最多同时显示几条通知，范围 1 到 4。多出的通知会排队，等前面的通知关闭后再出现。" +
			"排队超过 30 条时，最早排队的通知会被跳过，不再显示，" +
			"但记录通知历史的模组仍会收到它们。默认 4。");
		var enabled = Config.Bind("Toasts", "Enabled", true,
			"Show toasts on screen. When off, no toasts show, but mods that keep a toast history still get " +
			"every one. Default: on.\n在屏幕上显示通知。关闭后不再显示通知，" +
			"但记录通知历史的模组仍会收到每一条。默认开启。");
		return new(position, seconds, maxVisible, enabled);
	}

	/// <summary>
	/// Every toast setting, resolved once into the value the center is told.
	/// Seconds and the visible count are clamped here so an out-of-range value
	/// in the file never reaches the page.
	/// </summary>
	private sealed record ToastEntries(
		ConfigEntry<ToastPosition> Position,
		ConfigEntry<float> Seconds,
		ConfigEntry<int> MaxVisible,
		ConfigEntry<bool> IsEnabled)
	{
		/// <summary>
		/// Handed to LiveSettings.Watch, so a change to any one of these entries triggers the
		/// reapply.
		/// </summary>
		public ConfigEntryBase[] All => [Position, Seconds, MaxVisible, IsEnabled];

		/// <summary>
		/// Seconds is widened to double before clamping. For example, 0.5 becomes 1 and 300 becomes
		/// 120, and a MaxVisible of 0 becomes 1 while 9 becomes 4. Position passes through
		/// ToastSettings.KnownPosition.
		/// </summary>
		public ToastSettings Read() => new(
			ToastSettings.KnownPosition(Position.Value),
			Math.Clamp(Seconds.Value, ToastSettings.MinSeconds, ToastSettings.MaxSeconds),
			Math.Clamp(MaxVisible.Value, 1, ToastSettings.MaxMaxVisible),
			IsEnabled.Value);
	}
}
