/*
 * Reads the game's singletons without calling anything that would create them. InstanceField finds
 * each singleton's native static "_Instance" field once per type. Pointer reads that field
 * directly, and falls back to the managed IsInstanceCreated check when the field lookup failed.
 */
using GameCore.HotUpdate;
using Il2CppInterop.Runtime;
using System;

namespace SoldeZo.Game;

/// <summary>
/// The game's own singletons, read without creating one that has yet to exist.
/// </summary>
public static partial class GameSingleton
{
    /// <summary>
    /// Its static constructor runs once per T. A failed lookup leaves a zero pointer for good,
    /// instead of throwing on each call.
    /// </summary>
    private static class InstanceField<T> where T : BaseSingleton<T>, new()
    {
        public static readonly IntPtr Field;

        static InstanceField()
        {
            try
            {
                Field = IL2CPP.GetIl2CppField(Il2CppClassPointerStore<BaseSingleton<T>>.NativeClassPtr, "_Instance");
            }
            catch (Exception)
            {
                Field = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Instance is touched only after IsCreated&lt;T&gt; reports true; otherwise null.
    /// </summary>
    public static T? Existing<T>() where T : BaseSingleton<T>, new()
        => IsCreated<T>() ? BaseSingleton<T>.Instance : null;

    /// <summary>
    /// The native pointer of a singleton's instance, read from its static field without creating it; zero when there is none.
    /// </summary>
    public static unsafe IntPtr Pointer<T>() where T : BaseSingleton<T>, new()
    {
        IntPtr field = InstanceField<T>.Field;
        if (field == IntPtr.Zero)
            return BaseSingleton<T>.IsInstanceCreated ? BaseSingleton<T>.Instance.Pointer : IntPtr.Zero;
        // Copies the static field's value into the same local that held the field handle, so the
        // return value is the instance pointer, zero when none is set.
        IL2CPP.il2cpp_field_static_get_value(field, &field);
        return field;
    }
}
