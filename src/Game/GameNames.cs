/*
 * Looks up display names in the game's config tables and never throws: any failure or missing
 * entry gives null. Both Translate overloads pass the looked-up text through Translated. That
 * treats blank text, or text equal to the key itself, as no translation. ItemName then tries the
 * translation first, then the item's local name, then the raw key, taking the first that is not
 * blank.
 */
using GameCore.HotUpdate;
using System;

namespace SoldeZo.Game;

/// <summary>
/// The game's own words for names, for one language or for the one the game is in.
/// </summary>
public static class GameNames
{
    /// <summary>
    /// The name a key has in the game's own config tables; null when there is none.
    /// </summary>
    public static string? Translate(ConfigManager config, string? key)
    {
        if (string.IsNullOrEmpty(key))
            return null;
        try
        {
            return Translated(key, config.GetLocalTxt(key));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The name a key has in the given language; null when there is none.
    /// </summary>
    public static string? Translate(ConfigManager config, string? key, LanguageType language)
    {
        if (string.IsNullOrEmpty(key))
            return null;
        try
        {
            return Translated(key, config.GetLocalTxtByLanguage(key, language));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The name a game item is shown under, in the game's own language, falling back to its name as the data tables carry it.
    /// </summary>
    public static string? ItemName(ConfigManager config, Config_Item? item)
    {
        if (item is null)
            return null;
        string? key = item._ItemName_k__BackingField;
        // For key "k" whose lookup returns "k" and a blank local name, the result is "k" itself,
        // through the last fallback.
        return FirstName(Translate(config, key), item._ItemName_Local_k__BackingField, key);
    }

    /// <summary>
    /// The name of a game item by its config id.
    /// </summary>
    public static string? ItemName(ConfigManager config, int configId)
    {
        try
        {
            var dictionary = config._Config_Item_Dict;
            // A missing dictionary or an unknown id gives null instead of throwing.
            return dictionary != null && dictionary.TryGetValue(configId, out var item) ? ItemName(config, item) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The text itself when it carries a word, and null when it is an absence of one.
    /// </summary>
    public static string? NonEmpty(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

    /// <summary>
    /// A lookup that echoes its key counts as missing. For key "k", GetLocalTxt returning "k"
    /// yields null, and the next fallback is used.
    /// </summary>
    internal static string? Translated(string key, string? text) => string.IsNullOrWhiteSpace(text) || text == key ? null : text;

    internal static string? FirstName(string? translated, string? localName, string? nameKey)
        => translated ?? NonEmpty(localName) ?? NonEmpty(nameKey);
}
