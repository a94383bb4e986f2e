/*
 * A mod as a player installs one: a BepInEx plug-in with a setting tagged as a world rule and
 * watched live, as a mod writes it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace SoldeZo.Tests;

[BepInPlugin(Guid, "World Mod", "1.0.0")]
public sealed class WorldMod : BasePlugin
{
    public const string Guid = "test.worldmod";

    public static ConfigEntry<float> Speed = null!;

    public static float Applied;

    public override void Load()
    {
        Speed = Config.Bind("Rules", "Speed", 1.5f, new ConfigDescription("How fast.", null, WorldRules.Tag));
        LiveSettings.Watch(Speed, value => Applied = value);
    }
}
