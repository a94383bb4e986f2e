/*
 * Stand-in for Unity, the engine the game runs on: objects and components, keys, input, time, the
 * screen geometry a click is tested with, and the frames the host drives. Not Unity itself; only
 * what the toolkit, the example host and the tests call.
 */
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    public Object() { }
    public Object(IntPtr pointer) : base(pointer) { }
}

public class Component : Object
{
    public Component() { }
    public Component(IntPtr pointer) : base(pointer) { }
}

public class Behaviour : Component
{
    public Behaviour() { }
    public Behaviour(IntPtr pointer) : base(pointer) { }
}

/// <summary>A component whose Update runs every frame once it is added to <see cref="Frames"/>.</summary>
public class MonoBehaviour : Behaviour
{
    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }
}

/// <summary>Keys and mouse buttons, by Unity's numbers.</summary>
public enum KeyCode
{
    None = 0,
    Backspace = 8,
    Tab = 9,
    Return = 13,
    Escape = 27,
    Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Mouse0 = 323, Mouse1, Mouse2,
}

/// <summary>What went down this frame.</summary>
public static class Input
{
    public static bool GetKeyDown(KeyCode key) => Frames.Keys.Contains(key);

    public static bool GetMouseButtonDown(int button) => Frames.MouseButtons.Contains(button);
}

public static class Time
{
    public static float realtimeSinceStartup { get; internal set; }
    public static int frameCount { get; internal set; }
}

public static class Application
{
    /// <summary>The game's StreamingAssets folder; the host sets it.</summary>
    public static string streamingAssetsPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "StreamingAssets");
}

public struct Vector2(float x, float y)
{
    public float x = x;
    public float y = y;
}

public struct Rect(float x, float y, float width, float height)
{
    public float x = x;
    public float y = y;
    public float width = width;
    public float height = height;
}

public class Camera : Behaviour { }

/// <summary>A box on the screen: its size around its pivot, and where the pivot sits in screen pixels.</summary>
public class RectTransform : Component
{
    public Rect rect { get; set; }
    public Vector2 pivot { get; set; }
    public Vector2 position { get; set; }
}

public static class RectTransformUtility
{
    /// <summary>The screen point measured from the box's pivot.</summary>
    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
    {
        localPoint = new Vector2(screenPoint.x - rect.position.x, screenPoint.y - rect.position.y);
        return true;
    }
}

/// <summary>
/// The frames the host drives: each moves the time and the frame count on, sets that frame's input
/// and calls Update on every live component; quitting calls OnApplicationQuit.
/// </summary>
public static class Frames
{
    private const BindingFlags Message = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly List<MonoBehaviour> Live = [];

    internal static HashSet<KeyCode> Keys { get; private set; } = [];
    internal static HashSet<int> MouseButtons { get; private set; } = [];

    public static T Add<T>(T component) where T : MonoBehaviour
    {
        lock (Live) Live.Add(component);
        return component;
    }

    /// <summary>One frame, <paramref name="seconds"/> after the last, with these keys and mouse buttons going down.</summary>
    public static void Run(float seconds = 1f / 30, IEnumerable<KeyCode> keys = null, IEnumerable<int> mouseButtons = null)
    {
        Time.frameCount++;
        Time.realtimeSinceStartup += seconds;
        Keys = [.. keys ?? []];
        MouseButtons = [.. mouseButtons ?? []];
        Send("Update");
    }

    public static void Quit() => Send("OnApplicationQuit");

    private static void Send(string message)
    {
        MonoBehaviour[] live;
        lock (Live) live = [.. Live];
        foreach (var component in live)
            component.GetType().GetMethod(message, Message, Type.EmptyTypes)?.Invoke(component, null);
    }
}
