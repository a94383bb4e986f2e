/*
 * The toolkit loaded once for the whole run, as the example host loads it, in a game folder of its
 * own. Its state is static, as in the game, so every test that touches it is in one collection.
 */
using Xunit;

namespace SoldeZo.Tests;

public sealed class Toolkit
{
    public Toolkit()
    {
        Folder = Path.Combine(Path.GetTempPath(), "soldezo-tests-" + Guid.NewGuid().ToString("N"));
        Host = Host.Start(Folder);
        // The game's frames run before its page posts anything.
        Host.Frame(null, 0.1f);
    }

    public string Folder { get; }

    public Host Host { get; }

    public string LogText => File.ReadAllText(Path.Combine(Folder, "BepInEx", "soldezo.log"));

    public string ConfigText => File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg"));
}

[CollectionDefinition(Name)]
public sealed class ToolkitCollection : ICollectionFixture<Toolkit>
{
    public const string Name = "toolkit";
}
