/*
 * Turns on the Web UI layer's shared keyboard flag and the text guard while a mod's screen is
 * open. It remembers the flag's earlier value so that Release can put it back.
 */
using SoldeZo.Game;
using GameCore.HotUpdate.ReduxUI;
using GameCore.Scripts;

namespace SoldeZo.Web;

/// <summary>
/// Lets a mod's own screen in the Web UI take keystrokes, by claiming the Web UI's one shared flag and letting go when the screen closes.
/// Every screen shares one toggle, and what each screen needs is that it is on exactly while the screen is open.
/// </summary>
public sealed class WebKeyboard
{
    /// <summary>The flag as found, so letting go is a true return of it rather than an assumption.</summary>
    private bool? _wasEnabled;

    /// <summary>Whether this object has claimed the flag and not yet let it go.</summary>
    public bool IsClaimed => _wasEnabled != null;

    /// <summary>Remembers the flag the game had, turns it on, and tells the text guard.</summary>
    public void Claim()
    {
        var webUi = GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer();
        // Before the game's UI system and its layer exist, claiming does nothing and IsClaimed
        // stays false.
        if (webUi == null) return;
        // Only the first claim records the flag, so claiming twice does not mistake our own true
        // for the game's value.
        _wasEnabled ??= webUi.IsKeyboardEnabled;
        webUi.SetKeyboardEnabled(true);
        ImeGuard.SetEnabled(true);
    }

    /// <summary>Sets the flag back to what it was when the screen first claimed it, once, and does nothing the second time.</summary>
    public void Release()
    {
        if (_wasEnabled is not { } wasEnabled) return;
        // Cleared first, so a second Release returns early even if the layer has gone in between.
        _wasEnabled = null;
        GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer()?.SetKeyboardEnabled(wasEnabled);
        ImeGuard.SetEnabled(false);
    }
}
