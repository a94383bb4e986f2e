/*
 * Declares the purposes a toast can show and the screen places where it can appear.
 */
namespace SoldeZo;

/// <summary>What a toast is for.</summary>
public enum ToastKind
{
    Info,
    Success,
    Warning,
    Error,
}

/// <summary>Where on the screen a toast appears.</summary>
public enum ToastPosition
{
    TopRight,
    TopLeft,
    BottomRight,
    BottomLeft,
    Hud,
}
