/*
 * Asks the game's settings for its current language and never throws. Any exception, or settings
 * that are absent, reads as not Chinese and as an empty key.
 */
using GameCore.HotUpdate;
using System;

namespace SoldeZo.Game;

/// <summary>
/// The game's own chosen language, as its settings report it: whether it is Chinese, and its locale key.
/// </summary>
public static partial class GameLanguage
{
    private static nint _settingsPointer;
    private static SettingManager? _settings;

    public static bool IsChinese()
    {
        try
        {
            return Settings()?.IsChinese() == true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static string Key()
    {
        try
        {
            return Settings()?.GetLanguageKey() ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }
}
