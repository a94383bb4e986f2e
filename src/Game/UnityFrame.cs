namespace SoldeZo.Game;

/// <summary>
/// Unity's frame number, as a method that fits <see cref="Func{T}"/>.
/// </summary>
internal static class UnityFrame
{
    public static int Count() => UnityEngine.Time.frameCount;
}
