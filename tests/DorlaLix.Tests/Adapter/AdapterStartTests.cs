/*
 * Starts a hosted world and expects the adapter plugin to be registered and its console report to
 * show every hook ok with nothing failed.
 */
using BepInEx.Bootstrap;
using DorlaLix.Adapter;
using Xunit;

namespace DorlaLix.Tests.Adapter;

[Collection(PluginHostCollection.Name)]
public class AdapterStartTests
{
    [Fact]
    public void BothPluginsLoadIntoAHostedWorldWithEveryHookOk()
    {
        using var host = new PluginHost();
        host.StartWorld();

        Assert.True(Chainloader.Plugins.ContainsKey(AdapterPlugin.Guid));
        string report = host.Console("report");
        // The report is split into lines, so this whole line must match exactly, including the
        // hook names and their order.
        Assert.Contains("adapter  16 hooks ok (native journal, input block, cursor, world aquarium, save hook, interact prompt, WF fish, slot machine, "
            + "shiny creatures, TNT fish, hotbar icon, rain, tank attacker, multiplayer, shop, economy log)", report.Split('\n'));
        Assert.DoesNotContain("FAILED", report);
    }
}
