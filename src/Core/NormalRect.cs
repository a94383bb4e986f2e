namespace SoldeZo.Core;

/// <summary>A box in the normal space: (0,0) is the top-left corner and (1,1) the
/// bottom-right one, whatever the size of the surface it sits on.</summary>
internal readonly record struct NormalRect(double X, double Y, double W, double H)
{
    /// <summary>Whether the point (normal space, 0–1) falls inside the box. The right
    /// and bottom edges are not part of the box.</summary>
    public bool Contains(double x, double y) => x >= X && x < X + W && y >= Y && y < Y + H;
}
