/*
 * Stand-in for the game: its singletons, settings and key binds, text tables, save, time, camera,
 * hotkeys and the Web UI layer its page is drawn in. Not the game itself; only the members the
 * toolkit, the example host and the tests call, each doing the plain work its name says.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace GameCore.HotUpdate
{
    /// <summary>One object of a kind for the whole game, made the first time it is asked for.</summary>
    public class BaseSingleton<T> : Il2CppObjectBase where T : BaseSingleton<T>, new()
    {
        private static T _Instance;

        public static T Instance => _Instance ??= new T();

        public static bool IsInstanceCreated => _Instance != null;
    }

    /// <summary>What a player can bind a key to.</summary>
    public enum HotKeyAction
    {
        OpenBag,
        OpenMap,
        OpenPhone,
        QuickSave,
    }

    public static class HotKeyBinding
    {
        public static bool IsMouseKey(KeyCode key) => key >= KeyCode.Mouse0 && key <= KeyCode.Mouse2;

        /// <summary>The game's name for an action's bind: its words spaced out.</summary>
        public static string Label(HotKeyAction action) => Regex.Replace(action.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
    }

    /// <summary>The player's settings: a key for each action, and the language.</summary>
    public class SettingManager : BaseSingleton<SettingManager>
    {
        private readonly Dictionary<HotKeyAction, KeyCode> _binds = new()
        {
            [HotKeyAction.OpenBag] = KeyCode.B,
            [HotKeyAction.OpenMap] = KeyCode.M,
            [HotKeyAction.OpenPhone] = KeyCode.P,
            [HotKeyAction.QuickSave] = KeyCode.F5,
        };

        public string LanguageKey { get; set; } = "en";

        public int Saves { get; private set; }

        public KeyCode GetKeyBind(HotKeyAction action) => _binds.TryGetValue(action, out var key) ? key : KeyCode.None;

        public void SetKeyBind(HotKeyAction action, KeyCode key) => _binds[action] = key;

        public string GetLanguageKey() => LanguageKey;

        public bool IsChinese() => LanguageKey.StartsWith("zh", StringComparison.OrdinalIgnoreCase);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveSetting()
        {
            Saves++;
            Console.WriteLine("[game] settings saved");
        }
    }

    public enum LanguageType
    {
        English,
        ChineseSimplified,
    }

    /// <summary>One item of the game's data tables.</summary>
    public class Config_Item
    {
        public string _ItemName_k__BackingField;
        public string _ItemName_Local_k__BackingField;
    }

    /// <summary>The game's data tables and the words of each language; a key with no words reads as itself.</summary>
    public class ConfigManager : BaseSingleton<ConfigManager>
    {
        public Dictionary<int, Config_Item> _Config_Item_Dict = [];

        public Dictionary<(string Key, LanguageType Language), string> Texts { get; } = [];

        public LanguageType Language { get; set; }

        public string GetLocalTxt(string key) => GetLocalTxtByLanguage(key, Language);

        public string GetLocalTxtByLanguage(string key, LanguageType language) =>
            Texts.TryGetValue((key, language), out var text) ? text : key;
    }

    public class GameSave
    {
        public string FileName;
    }

    public class GameSaveManager : BaseSingleton<GameSaveManager>
    {
        public GameSave gameSave;
    }
}

namespace GameCore.HotUpdate.Battle.Show
{
    using GameCore.HotUpdate;

    /// <summary>Moves the camera while a movement key goes down.</summary>
    public class CameraManager : MonoBehaviour
    {
        private static readonly KeyCode[] MoveKeys = [KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D];

        public bool isKeyboardMoveBlocked;
        public bool _isKeyboardMoving_k__BackingField;

        public int Moves { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            _isKeyboardMoving_k__BackingField = !isKeyboardMoveBlocked && MoveKeys.Any(Input.GetKeyDown);
            if (!_isKeyboardMoving_k__BackingField) return;
            Moves++;
            Console.WriteLine("[game] the camera moves");
        }
    }

    /// <summary>Does the action bound to a key that went down this frame.</summary>
    public class HotKeyManager : MonoBehaviour
    {
        public List<HotKeyAction> Fired { get; } = [];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            var settings = SettingManager.Instance;
            foreach (var action in Enum.GetValues<HotKeyAction>())
            {
                if (!Input.GetKeyDown(settings.GetKeyBind(action))) continue;
                Fired.Add(action);
                Console.WriteLine("[game] hotkey " + action);
            }
        }
    }

    public static class MouseRaycastService
    {
        /// <summary>Whether the pointer is over the game's own UI; the host says.</summary>
        public static bool PointerOverUI { get; set; }

        public static bool IsPointerOverUI() => PointerOverUI;
    }
}

namespace GameCore.HotUpdate.Battle.Logic
{
    /// <summary>The battle's clock.</summary>
    public class GameTimeManager
    {
        public float BattleTimeScale { get; set; } = 1;
        public float MaxDeltaTimeScale { get; private set; } = 1;
        public float CountDownTimerScale { get; private set; } = 1;

        public void ApplyGmMaxDeltaTime(float scale) => MaxDeltaTimeScale = scale;

        public void NotifyCountDownTimerScaleSync() => CountDownTimerScale = BattleTimeScale;
    }
}

namespace GameCore.Scripts
{
    public static class TimeManager
    {
        public static float BattleTimeScale { get; private set; } = 1;

        public static void SetBattleTimeScale(float scale) => BattleTimeScale = scale;
    }

    /// <summary>Lets the text field of a web page take typed text.</summary>
    public static class ImeGuard
    {
        public static bool IsEnabled { get; private set; }

        public static void SetEnabled(bool enabled) => IsEnabled = enabled;
    }
}

namespace GameCore.HotUpdate.ReduxUI
{
    using GameCore.HotUpdate;
    using Vuplex.WebView;

    /// <summary>The part of the screen that belongs to the web UI page.</summary>
    public class StaticMask
    {
        public RectTransform Rect;
    }

    /// <summary>The layer the game's Web UI page is drawn in.</summary>
    public class WebUILayer
    {
        public StaticMask cachedStaticMask;
        public CanvasWebViewPrefab canvasWebViewPrefab;

        public bool IsKeyboardEnabled { get; private set; }

        public void SetKeyboardEnabled(bool enabled) => IsKeyboardEnabled = enabled;

        /// <summary>Whether a click at the screen point is the page's; the game's own pages claim none here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ValidateRaycast(Vector2 screenPoint, Camera eventCamera) => false;
    }

    public class ReduxUISystem : BaseSingleton<ReduxUISystem>
    {
        public WebUILayer WebUILayer { get; set; }

        public WebUILayer GetWebUILayer() => WebUILayer;
    }
}
