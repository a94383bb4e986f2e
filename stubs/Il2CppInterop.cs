/*
 * Stand-in for Il2CppInterop, which joins managed code to the game's native objects. Here a class
 * pointer stands for a managed type, a field pointer for one of its fields, and each game object
 * carries a pointer of its own. Offsets follow one plain layout: a 16-byte header, then 8 bytes a
 * field in declaration order. Not Il2CppInterop itself; only what the toolkit and the tests call.
 */
using System.Reflection;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>A managed face of a native object, with the object's pointer.</summary>
    public class Il2CppObjectBase
    {
        private static long _lastPointer = 0x10000;

        public Il2CppObjectBase() : this(IntPtr.Zero) { }

        /// <summary>A zero pointer gets a fresh one, as an object the game made.</summary>
        public Il2CppObjectBase(IntPtr pointer) =>
            Pointer = pointer != IntPtr.Zero ? pointer : (IntPtr)Interlocked.Add(ref _lastPointer, 0x10);

        public IntPtr Pointer { get; }
    }
}

namespace Il2CppInterop.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>The class pointer of <typeparamref name="T"/>.</summary>
    public static class Il2CppClassPointerStore<T>
    {
        public static readonly IntPtr NativeClassPtr = IL2CPP.PointerOf(typeof(T));
    }

    /// <summary>The native calls, answered from the managed types.</summary>
    public static unsafe class IL2CPP
    {
        private const int HeaderBytes = 16;
        private const int FieldBytes = 8;
        private static readonly List<object> Handles = [null];

        public static IntPtr GetIl2CppField(IntPtr clazz, string fieldName)
        {
            var field = TypeOf(clazz)?.GetField(fieldName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            return field == null ? IntPtr.Zero : PointerOf(field);
        }

        public static uint il2cpp_field_get_offset(IntPtr field)
        {
            var info = (FieldInfo)Handle(field);
            var fields = info.DeclaringType!.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            return (uint)(HeaderBytes + FieldBytes * Array.IndexOf(fields, info));
        }

        /// <summary>Writes the pointer of the static field's object, zero for none.</summary>
        public static void il2cpp_field_static_get_value(IntPtr field, void* value) =>
            *(IntPtr*)value = ((FieldInfo)Handle(field)).GetValue(null) is Il2CppObjectBase held ? held.Pointer : IntPtr.Zero;

        public static int il2cpp_array_element_size(IntPtr arrayClass)
        {
            var element = TypeOf(arrayClass)?.GetElementType();
            if (element == null) return 0;
            return element.IsValueType ? FieldBytes * element.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Length : IntPtr.Size;
        }

        public static IntPtr il2cpp_class_get_element_class(IntPtr arrayClass) =>
            TypeOf(arrayClass)?.GetElementType() is { } element ? PointerOf(element) : IntPtr.Zero;

        internal static IntPtr PointerOf(object handle)
        {
            lock (Handles)
            {
                int at = Handles.IndexOf(handle);
                if (at < 0) { at = Handles.Count; Handles.Add(handle); }
                return at;
            }
        }

        private static object Handle(IntPtr pointer)
        {
            lock (Handles)
                return pointer > 0 && pointer < Handles.Count ? Handles[(int)pointer] : throw new ArgumentException("no such native handle", nameof(pointer));
        }

        private static Type TypeOf(IntPtr clazz) => clazz == IntPtr.Zero ? null : Handle(clazz) as Type;
    }
}

namespace Il2CppSystem
{
    /// <summary>The game's own delegate type, made from a managed one.</summary>
    public sealed class Action<T>(System.Action<T> call)
    {
        public void Invoke(T arg) => call(arg);

        public static implicit operator Action<T>(System.Action<T> call) => call == null ? null : new Action<T>(call);
    }
}
