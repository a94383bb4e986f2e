/*
 * Tests whether a surface-local point lands in any of a fixed set of normal-space boxes; an empty
 * set, like Empty, never takes a click.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldeZo.Core;

/// <summary>
/// Where a click still belongs to something on this surface: a set of boxes in the
/// normal space. A click outside every box is not taken by the surface.
/// </summary>
internal sealed class HitArea
{
    public static readonly HitArea Empty = new(Array.Empty<NormalRect>());

    private readonly NormalRect[] _boxes;

    /// <summary>
    /// ToArray copies the boxes, so later changes to the source sequence leave this area unchanged.
    /// </summary>
    public HitArea(IEnumerable<NormalRect> boxes) => _boxes = boxes.ToArray();

    public bool IsEmpty => _boxes.Length == 0;

    /// <summary>
    /// Whether a point on the surface (in local units, measured from the pivot)
    /// falls inside any of the boxes.
    /// </summary>
    public bool ContainsLocalPoint(
        double localX, double localY, double width, double height, double pivotX, double pivotY)
    {
        if (IsEmpty || width <= 0 || height <= 0) return false;

        // The local point becomes normalized coordinates, with y flipped so that
        // 0 is the top edge.
        var x = localX / width + pivotX;
        // Example: width 2, height 1, pivot (0.5, 0.5) and local point (0, 0.25) give x = 0.5 and
        // y = 1 − 0.75 = 0.25, a quarter of the way down from the top.
        var y = 1 - (localY / height + pivotY);
        foreach (var box in _boxes)
            if (box.Contains(x, y)) return true;

        return false;
    }
}
