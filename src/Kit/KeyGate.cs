namespace SoldeZo.Kit;

/// <summary>Whether a mod's key action should take this press.</summary>
public static class KeyGate
{
    /// <summary>The key name that means no key is bound.</summary>
    public const string DefaultKeyName = "None";

    /// <summary>Whether <paramref name="key"/> is bound, is down, and the player isn't typing.</summary>
    public static bool Fires<TKey>(TKey key, TKey none, Func<TKey, bool> isDown, Func<bool> isTyping) where TKey : struct
        => !EqualityComparer<TKey>.Default.Equals(key, none) && isDown(key) && !isTyping();

    /// <summary>Whether a key read from outside UnityEngine should take this press: it is bound, pressed, and the player isn't typing.</summary>
    public static bool Fires(bool isBound, bool isPressed, Func<bool> isTyping)
        => isBound && isPressed && !isTyping();
}
