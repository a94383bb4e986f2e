namespace SoldeZo.Kit;

/// <summary>Whether a mod's key should act on this moment's input.</summary>
public static class Hotkey
{
    /// <summary>The key name that means no key is bound.</summary>
    public const string DefaultKey = "None";

    /// <summary>Whether the mod's key should fire this moment: its key is set at all, it has been pressed, and the player isn't typing.</summary>
    /// <param name="isBound">Whether the mod has any key set at all.</param>
    /// <param name="isPressed">Asked only once the key is bound.</param>
    /// <param name="isTyping">Asked last.</param>
    public static bool Fires(bool isBound, Func<bool> isPressed, Func<bool> isTyping)
        => isBound && isPressed() && !isTyping();
}
