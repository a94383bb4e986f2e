using GameCore.HotUpdate;

namespace SoldeZo.Game;

public static partial class GameSingleton
{
    /// <summary>
    /// Whether the game has made the singleton, read without making it.
    /// </summary>
    public static bool IsCreated<T>() where T : BaseSingleton<T>, new() => Pointer<T>() != IntPtr.Zero;
}
