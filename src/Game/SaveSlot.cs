/*
 * Gives the loaded save's file name as a per-save key, or null when no save manager exists, the
 * save or its name is null or empty, or the lookup throws.
 */
using GameCore.HotUpdate;
using System;

namespace SoldeZo.Game;

/// <summary>
/// Which save is loaded in the game, as a key for state kept per save.
/// </summary>
public static class SaveSlot
{
    /// <summary>
    /// The save's own key, or null before one is loaded.
    /// </summary>
    public static string? CurrentKey()
    {
        try
        {
            string? key = GameSingleton.Existing<GameSaveManager>()?.gameSave?.FileName;
            return string.IsNullOrEmpty(key) ? null : key;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
