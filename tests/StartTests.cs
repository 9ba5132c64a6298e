/*
 * Tests that the plug-ins start through the Chainloader. The full set logs four ready lines and
 * registers a FenraFen instance under its GUID. Without the Backpacks plug-in there is one warning
 * and nothing initializes. A setting that is nulled before loading disables only the shared
 * controls hooks.
 */
using BepInEx.Bootstrap;
using Xunit;

public class StartTests
{
    [Fact]
    public void BothPluginsStartThroughTheChainloader()
    {
        var world = new World();
        foreach (var line in new[] { "Storage rules: initialized", "Cape bonus adjustments: initialized", "Shared controls hooks: initialized", "Shared Backpack slot ready" })
            Assert.Contains(line, world.Log);
        Assert.IsType<FenraFen>(Chainloader.PluginInfos["briderex.backpackbalance.localtest"].Instance);
    }

    [Fact]
    public void AMissingBackpackPluginLeavesAllThreeFeaturesInactiveWithOneWarning()
    {
        var world = new World(typeof(ConditionalConfigSync.ConditionalConfigSyncPlugin), typeof(AdventureBackpacks.AdventureBackpacksPlugin), typeof(FenraFen));
        Assert.Contains("Storage rules, cape bonus adjustments and shared controls are inactive", world.Log);
        // The whole missing-dependency case yields exactly one warning line, not one per feature.
        Assert.Equal(1, world.Count("[Warning"));
        Assert.DoesNotContain("initialized", world.Log);
    }

    [Fact]
    public void AFeatureThatFailsIsInactiveWhileTheOthersInstall()
    {
        var world = new World(typeof(AdventureBackpacks.AdventureBackpacksPlugin), typeof(Backpacks.Backpacks));
        // Nulling this setting before FenraFen loads makes only the controls hooks fail to
        // install.
        AdventureBackpacks.Configuration.ConfigRegistry.ContainerTabsGamepadButton = null;
        Chainloader.Load(typeof(FenraFen));
        Assert.Contains("Shared controls hooks: inactive", world.Log);
        Assert.Contains("Storage rules: initialized", world.Log);
        Assert.Contains("Cape bonus adjustments: initialized", world.Log);
    }
}
