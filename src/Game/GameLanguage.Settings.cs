using GameCore.HotUpdate;

namespace SoldeZo.Game;

public static partial class GameLanguage
{
    /// <summary>
    /// The game's settings, or null before it has made them; looked up again only when their
    /// pointer has changed, and never made by asking.
    /// </summary>
    private static SettingManager? Settings()
    {
        var pointer = GameSingleton.Pointer<SettingManager>();
        if (pointer == _settingsPointer) return _settings;
        _settings = GameSingleton.Existing<SettingManager>();
        _settingsPointer = pointer;
        return _settings;
    }
}
