namespace SoldeZo.Game;

/// <summary>
/// How often the game's device reads may fail before their failures go unlogged.
/// </summary>
internal static class DeviceReads
{
    /// <summary>
    /// How many failures of each kind are logged in a session.
    /// </summary>
    public const int Session = 3;
}
