/*
 * The host's part, BepInEx's and the game's: loads the toolkit and the plug-ins in the game
 * folder, makes the game's singletons with the web view its Web UI page is drawn in, and does one
 * input line on a frame of its own.
 */
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Show;
using GameCore.HotUpdate.ReduxUI;
using UnityEngine;
using Vuplex.WebView;
using Vuplex.WebView.Internal;

public sealed class Host
{
    private const float ScreenWidth = 1920, ScreenHeight = 1080;

    private Host(BaseWebView view, WebUILayer layer)
    {
        View = view;
        Layer = layer;
    }

    /// <summary>The web view the game shows its Web UI page in.</summary>
    public BaseWebView View { get; }

    public WebUILayer Layer { get; }

    public SettingManager Settings => SettingManager.Instance;

    public HotKeyManager Hotkeys { get; } = Frames.Add(new HotKeyManager());

    public CameraManager Camera { get; } = Frames.Add(new CameraManager());

    /// <summary>Loads the toolkit, then every plug-in DLL in the game folder's BepInEx/plugins, and makes the game.</summary>
    public static Host Start(string gameFolder)
    {
        Paths.SetGameRoot(gameFolder);
        Application.streamingAssetsPath = Path.Combine(gameFolder, "StreamingAssets");
        IL2CPPChainloader.Instance.Load(typeof(SoldeZo.Plugin).Assembly);
        foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll"))
            IL2CPPChainloader.Instance.Load(Assembly.LoadFrom(dll));

        var view = new BaseWebView();
        var layer = new WebUILayer
        {
            canvasWebViewPrefab = new CanvasWebViewPrefab { WebView = view },
            cachedStaticMask = new StaticMask
            {
                Rect = new RectTransform
                {
                    rect = new Rect(-ScreenWidth / 2, -ScreenHeight / 2, ScreenWidth, ScreenHeight),
                    pivot = new Vector2(0.5f, 0.5f),
                    position = new Vector2(ScreenWidth / 2, ScreenHeight / 2),
                },
            },
        };
        _ = SettingManager.Instance;
        ReduxUISystem.Instance.WebUILayer = layer;
        return new Host(view, layer);
    }

    /// <summary>Does <paramref name="line"/>, if any, on one frame <paramref name="seconds"/> after the last.</summary>
    public void Frame(string? line, float seconds)
    {
        var words = (line ?? "").Split(' ', 2, StringSplitOptions.TrimEntries);
        var rest = words.Length > 1 ? words[1] : "";
        var keys = new List<KeyCode>();
        var mouse = new List<int>();
        switch (words[0])
        {
            case "":
                break;
            case "page":
                View.PostMessage(rest);
                break;
            case "key":
                keys.Add(Enum.Parse<KeyCode>(rest, ignoreCase: true));
                break;
            case "mouse":
                mouse.Add(int.Parse(rest, CultureInfo.InvariantCulture));
                break;
            case "click":
                var at = rest.Split(' ').Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
                var isPage = Layer.ValidateRaycast(new Vector2(at[0], at[1]), new Camera());
                Console.WriteLine($"[game] a click at {rest} goes to {(isPage ? "the page" : "the game")}");
                break;
            case "reply":
                if (!View.Reply(rest)) Console.WriteLine("[web view] no script waits for a reply");
                break;
            case "lang":
                Settings.LanguageKey = rest;
                Settings.SaveSetting();
                break;
            case "bind":
                var bind = rest.Split(' ');
                Settings.SetKeyBind(Enum.Parse<HotKeyAction>(bind[0], true), Enum.Parse<KeyCode>(bind[1], true));
                Settings.SaveSetting();
                break;
            default:
                Console.WriteLine("unknown line: " + line);
                break;
        }
        Frames.Run(seconds, keys, mouse);
    }
}
