/*
 * Stand-in for BepInEx's IL2CPP loader: the plug-in base class and the chainloader that finds,
 * lists and starts plug-ins. Not BepInEx itself; only what the toolkit, the example host and the
 * tests call.
 */
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP;

/// <summary>A plug-in: its log and settings file come from its <see cref="BepInPlugin"/>.</summary>
public abstract class BasePlugin
{
    protected BasePlugin()
    {
        var metadata = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
        Log = new ManualLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
    }

    public ManualLogSource Log { get; }

    public ConfigFile Config { get; }

    public abstract void Load();

    /// <summary>Makes the component as the interop layer does, through its pointer constructor, and runs it every frame.</summary>
    public T AddComponent<T>() where T : MonoBehaviour =>
        Frames.Add((T)Activator.CreateInstance(typeof(T), IntPtr.Zero));
}

/// <summary>One loaded plug-in.</summary>
public sealed class PluginInfo(object instance, BepInPlugin metadata)
{
    public object Instance { get; } = instance;
    public BepInPlugin Metadata { get; } = metadata;
}

/// <summary>Loads plug-ins as BepInEx does: each is made, listed, then started.</summary>
public sealed class IL2CPPChainloader
{
    public static IL2CPPChainloader Instance { get; } = new();

    public Dictionary<string, PluginInfo> Plugins { get; } = [];

    /// <summary>Makes, lists and starts every plug-in class in <paramref name="assembly"/>.</summary>
    public void Load(Assembly assembly)
    {
        foreach (var type in assembly.GetTypes())
        {
            if (type.IsAbstract || !type.IsSubclassOf(typeof(BasePlugin))) continue;
            if (type.GetCustomAttribute<BepInPlugin>() is not { } metadata) continue;
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            Plugins[metadata.GUID] = new PluginInfo(plugin, metadata);
            plugin.Load();
        }
    }
}
