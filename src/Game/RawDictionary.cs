/*
 * Finds the native layout of an IL2CPP dictionary class by field name. Learn looks up the offsets
 * of its "_entries" and "_count" fields and returns null when either is missing. IsEntryArray
 * checks an entries array's element class: its size, and where "key" and "value" sit relative to
 * "hashCode". FieldOffset is shared with RawList.
 */
using Il2CppInterop.Runtime;
using System;

namespace SoldeZo.Game;

/// <summary>
/// Reads an IL2CPP Dictionary&lt;K,V&gt; straight from its native memory, with the offsets of its entries array and its count found by field name.
/// </summary>
public sealed class RawDictionary
{
    private const int EntrySize = 24;
    private const int KeyAt = 8;
    private const int ValueAt = 16;

    private readonly IntPtr _class;
    private readonly int _entriesOffset;
    private readonly int _countOffset;
    private IntPtr _entriesClass;

    private RawDictionary(IntPtr dictionaryClass, int entriesOffset, int countOffset)
    {
        _class = dictionaryClass;
        _entriesOffset = entriesOffset;
        _countOffset = countOffset;
    }

    /// <summary>
    /// The field offsets of a dictionary class, or null when there is no class or it lacks those fields.
    /// </summary>
    public static RawDictionary? Learn(IntPtr dictionaryClass)
    {
        if (dictionaryClass == IntPtr.Zero)
            return null;
        int entries = FieldOffset(dictionaryClass, "_entries");
        int count = FieldOffset(dictionaryClass, "_count");
        // FieldOffset gives -1 for a missing field; any offset of zero or below is refused here.
        return entries <= 0 || count <= 0 ? null : new(dictionaryClass, entries, count);
    }

    private static bool IsEntryArray(IntPtr arrayClass)
    {
        if (IL2CPP.il2cpp_array_element_size(arrayClass) != EntrySize)
            return false;
        var entryClass = IL2CPP.il2cpp_class_get_element_class(arrayClass);
        if (entryClass == IntPtr.Zero)
            return false;
        int hashCode = FieldOffset(entryClass, "hashCode");
        // Only a "hashCode" offset of 0 or twice the pointer size is accepted; other layouts are
        // refused.
        if (hashCode != 0 && hashCode != 2 * IntPtr.Size)
            return false;
        int key = FieldOffset(entryClass, "key");
        int value = FieldOffset(entryClass, "value");
        // Accepts the entry class only when "key" is 8 bytes and "value" 16 bytes past "hashCode",
        // matching the element size checked above.
        return key == hashCode + KeyAt && value == hashCode + ValueAt;
    }

    /// <summary>
    /// Byte offset of an instance field, or -1 when the class has none by that name.
    /// </summary>
    public static int FieldOffset(IntPtr klass, string name)
    {
        var field = IL2CPP.GetIl2CppField(klass, name);
        // The offset is cast to int, so -1 stays free to mean "no such field".
        return field == IntPtr.Zero ? -1 : (int)IL2CPP.il2cpp_field_get_offset(field);
    }
}
