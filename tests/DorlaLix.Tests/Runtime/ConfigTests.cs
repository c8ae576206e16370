/*
 * Checks how the plugin reads its .cfg on start: values still at a default that later changed are
 * moved to the new default, values the player changed stay, and unreadable values fall back to
 * their defaults. Each test writes the file through PluginHost.Config before Start, then reads the
 * bound settings from PluginHost.Mod and, where it matters, the file as rewritten.
 */
using System.IO;
using DorlaLix.Data;
using DorlaLix.Runtime;
using Xunit;

namespace DorlaLix.Tests.Runtime;

[Collection(PluginHostCollection.Name)]
public class ConfigTests
{
    [Fact]
    public void SettingsStillAtAnOldDefaultMoveToTheNewOneAndChangedOnesStay()
    {
        using var host = new PluginHost();
        // The file has no [Meta] DefaultsVersion, so the test expects every value to be treated as
        // set before any default moved: IncomeRate 0.04 becomes 0.22 and ZenToggleCooldownDays 1
        // becomes 0.25, while FoodUnitsPerItem 5 stays.
        host.Config(Plugin.Guid, "[AquariumConfig]\nIncomeRate = 0.04\nFoodUnitsPerItem = 5\nZenToggleCooldownDays = 1\n");
        host.Start();

        var aquarium = PluginHost.Mod.Aquarium;
        Assert.Equal((0.22f, 5, 0.25f), (aquarium.IncomeRate, aquarium.FoodUnitsPerItem, aquarium.ZenToggleCooldownDays));
        string file = File.ReadAllText(host.ConfigPath(Plugin.Guid));
        // The rewritten file records version 4, so the next start won't move the values again.
        Assert.Contains("DefaultsVersion = 4", file);
        Assert.Contains("IncomeRate = 0.22", file);
    }

    [Fact]
    public void AValueChosenAfterItsDefaultChangedIsNotMovedAgain()
    {
        using var host = new PluginHost();
        // Version 3 is already recorded, so 0.04 counts as the player's own choice and stays, and
        // so does RainSpawnScale 8.
        host.Config(Plugin.Guid, "[Meta]\nDefaultsVersion = 3\n\n[AquariumConfig]\nIncomeRate = 0.04\n\n[MappingConfig]\nRainSpawnScale = 8\n");
        host.Start();

        Assert.Equal(0.04f, PluginHost.Mod.Aquarium.IncomeRate);
        Assert.Equal(8f, PluginHost.Mod.Mapping.RainSpawnScale);
    }

    [Fact]
    public void EverySupportedFieldIsBoundAndABadValueKeepsItsDefault()
    {
        using var host = new PluginHost();
        // Each line tests one kind of field: an enum name that doesn't exist (Typhoon), floats, an
        // int list, an int, a float list with one bad item, a valid enum name, a bool and a float
        // in another section.
        host.Config(Plugin.Guid, "[MappingConfig]\nRainCondition = Typhoon\nWfCatchShare = 0.5\nMinBaitTierByWfTier = 1, 2, 2\nWfLurePrice = 50\n\n" +
            "[EconomyConfig]\nQualityMultiplier = 1, x\nDripVisualMinQuality = Opulent\n\n[AquariumConfig]\nTankCanBeHitByBosses = true\n\n" +
            "[RainConfig]\nMeanMinutesBetween = 12\n");
        host.Start();

        Plugin mod = PluginHost.Mod;
        Assert.Equal((RainCondition.ModRain, 0.5f, 50), (mod.Mapping.RainCondition, mod.Mapping.WfCatchShare, mod.Mapping.WfLurePrice));
        Assert.Equal(new[] { 1, 2, 2 }, mod.Mapping.MinBaitTierByWfTier);
        // "1, x" can't be read in full, so the whole list keeps its default of six multipliers
        // rather than a partial list.
        Assert.Equal(new[] { 1f, 1.2f, 1.5f, 2f, 2.5f, 3f }, mod.Economy.QualityMultiplier);
        Assert.Equal(Quality.Opulent, mod.Economy.DripVisualMinQuality);
        Assert.True(mod.Aquarium.TankCanBeHitByBosses);
        Assert.Equal(12f, mod.Rain.MeanMinutesBetween);
        // The rewritten file lists the valid names above an enum setting.
        Assert.Contains("# One of: ModRain, Storm, Night, Either", File.ReadAllText(host.ConfigPath(Plugin.Guid)));
    }
}
