/*
 * Stand-in for BepInEx, the host's plug-in loader: the plug-in attribute, its folders and its log.
 * Not BepInEx itself; only what the toolkit, the example host and the tests call.
 */
namespace BepInEx
{
    /// <summary>Names a plug-in for the loader.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    /// <summary>BepInEx's folders under the game's folder.</summary>
    public static class Paths
    {
        static Paths() => SetGameRoot(Directory.GetCurrentDirectory());

        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        /// <summary>Points every folder under <paramref name="gameRoot"/>/BepInEx, making them as needed.</summary>
        public static void SetGameRoot(string gameRoot)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(gameRoot), "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log that prints each line to the console.</summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}
