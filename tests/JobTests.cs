/*
 * One short test a job of shared/JOBS.md, through the toolkit as the host loads and runs it.
 */
using Xunit;

namespace SoldeZo.Tests;

[Collection(ToolkitCollection.Name)]
public sealed class JobTests(Toolkit toolkit)
{
    [Fact]
    public void Start()
    {
        var log = toolkit.LogText;
        Assert.Contains("===== Exiled's Toolkit 0.30.2 started", log);
        Assert.Contains("listening for page messages", log);
        Assert.Contains("routing clicks to toasts", log);
        Assert.Contains("HUD buttons drawn at 80%", log);
        var config = toolkit.ConfigText;
        foreach (var setting in new[] { "Position = Hud", "Seconds = 7", "MaxVisible = 4", "Enabled = true",
                     "UiScale = 100", "HudButtonSize = 80", "HudButtonStyle = Lamplight", "HudIconColours = PerTool", "HudButtonExtras = true" })
            Assert.Contains(setting, config);
    }
}
