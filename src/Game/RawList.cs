/*
 * Finds the native layout of an IL2CPP List class by field name. Learn looks up the offsets of
 * "_items" and "_size" through RawDictionary.FieldOffset. It returns null when the class pointer
 * is zero or either offset is zero or below, including -1 for a missing field.
 */
using System;

namespace SoldeZo.Game;

/// <summary>
/// Reads an IL2CPP <see cref="System.Collections.Generic.List{T}"/> straight from its native memory, with the offsets of its items array and its size found by field name.
/// </summary>
public sealed class RawList
{
    private readonly IntPtr _class;
    private readonly int _itemsOffset;
    private readonly int _sizeOffset;
    private IntPtr _itemsClass;

    private RawList(IntPtr listClass, int itemsOffset, int sizeOffset)
    {
        _class = listClass;
        _itemsOffset = itemsOffset;
        _sizeOffset = sizeOffset;
    }

    /// <summary>
    /// The field offsets of a list class, or null when there is no class or it lacks those fields.
    /// </summary>
    public static RawList? Learn(IntPtr listClass)
    {
        if (listClass == IntPtr.Zero)
            return null;
        int items = RawDictionary.FieldOffset(listClass, "_items");
        int size = RawDictionary.FieldOffset(listClass, "_size");
        return items <= 0 || size <= 0 ? null : new(listClass, items, size);
    }
}
