/*
 * The toolkit loaded once for the whole run, as the example host loads it, in a game folder of its
 * own, with the tests' own mod beside it as BepInEx loads a plug-in. Its state is static, as in
 * the game, so every test that touches it is in one collection.
 */
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Xunit;

namespace SoldeZo.Tests;

public sealed class Toolkit
{
    public Toolkit()
    {
        Folder = Path.Combine(Path.GetTempPath(), "soldezo-tests-" + Guid.NewGuid().ToString("N"));
        Host = Host.Start(Folder);
        IL2CPPChainloader.Instance.Load(typeof(Toolkit).Assembly);
        // The game's frames run before its page posts anything.
        Frame();
    }

    public string Folder { get; }

    public Host Host { get; }

    public ConfigFile Config => ((Plugin)IL2CPPChainloader.Instance.Plugins[Plugin.Guid].Instance).Config;

    public string LogText => Read(Path.Combine(Folder, "BepInEx", "soldezo.log"));

    public string ConfigText => Read(Config.ConfigFilePath);

    /// <summary>One frame, doing one line of the host's input.</summary>
    public void Frame(string? line = null, float seconds = 0.3f) => Host.Frame(line, seconds);

    /// <summary>Where the web view's scripts stand now.</summary>
    public int Mark() => Host.View.Scripts.Count;

    /// <summary>Every script the web view was given since <paramref name="mark"/>, joined.</summary>
    public string Since(int mark) => string.Join("\n", Host.View.Scripts.Skip(mark));

    public ConfigEntry<T> Setting<T>(string section, string key) =>
        (ConfigEntry<T>)Config.Values.Single(e => e.Definition.Section == section && e.Definition.Key == key);

    public static string Read(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }
}

[CollectionDefinition(Name)]
public sealed class ToolkitCollection : ICollectionFixture<Toolkit>
{
    public const string Name = "toolkit";
}
