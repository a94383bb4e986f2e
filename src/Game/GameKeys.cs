/*
 * Reads the game's key bindings through a KeyBook that calls Read for each action, and answers
 * them as key codes and labelled entries. Apply hooks SettingManager.SaveSetting so the book is
 * told to Forget after each save. IsWatched records whether that hook was placed, which the
 * consequence text says means reading from settings on every ask. Read returns null while the
 * settings singleton does not exist yet.
 */
using SoldeZo.Core;
using GameCore.HotUpdate;
using System;
using System.Collections.Generic;

namespace SoldeZo.Game;

/// <summary>
/// One bound game action: its name, its key, the label the game shows for it, and whether the key is a mouse button.
/// </summary>
public sealed record GameHotkey(string Action, UnityEngine.KeyCode Key, string Label, bool IsMouse);

/// <summary>
/// The game's own key map, read from its settings and kept until the game saves its settings again.
/// The label is the game's own name for the action's bind, falling back to the action's name.
/// </summary>
public static class GameKeys
{
    private static readonly KeyBook Book = new(Read);

    /// <summary>
    /// A null from the book, such as when the settings do not exist yet, becomes the default key
    /// code.
    /// </summary>
    public static UnityEngine.KeyCode KeyFor(HotKeyAction action)
        => (UnityEngine.KeyCode?)Book.KeyFor((int)action) ?? default;

    /// <summary>
    /// Every bound action, each with the label the game gives it.
    /// </summary>
    public static IReadOnlyList<GameHotkey> All()
    {
        var keys = new List<GameHotkey>();
        // Every action in the enum is tried. Ones whose key is the default are left out as
        // unbound.
        foreach (HotKeyAction action in Enum.GetValues(typeof(HotKeyAction)))
        {
            var key = KeyFor(action);
            if (key != default)
                keys.Add(new(action.ToString(), key, LabelOf(action), HotKeyBinding.IsMouseKey(key)));
        }
        return keys;
    }

    public static void Forget() => Book.Forget();

    internal static void Apply(PatchKit hooks) => Book.IsWatched = hooks.Patch(
        typeof(GameKeys),
        typeof(SettingManager),
        nameof(SettingManager.SaveSetting),
        done: "game keys: each is read once and again after the game's key settings change",
        consequence: "the game's keys are read from its settings on every ask",
        postfix: nameof(Forget));

    private static int? Read(int action)
    {
        var settings = GameSingleton.Existing<SettingManager>();
        // Existing does not create the settings manager. Before the game has made it, every action
        // reads as null.
        return settings is null ? null : (int)settings.GetKeyBind((HotKeyAction)action);
    }

    private static string LabelOf(HotKeyAction action)
    {
        try
        {
            var label = HotKeyBinding.Label(action);
            // An empty or null label falls back to the enum name, as does any exception from the
            // game's label lookup.
            return label is { Length: > 0 } ? label : action.ToString();
        }
        catch (Exception)
        {
            return action.ToString();
        }
    }
}
