/*
 * Loads the plugin through the BepInEx chainloader, as the game does, and checks what its console
 * answers with a cache and without one. The cache and the .cfg are written before Start, since the
 * plugin reads both while starting.
 */
using System.IO;
using BepInEx.Bootstrap;
using DorlaLix.Data;
using DorlaLix.Runtime;
using UnityEngine;
using Xunit;

namespace DorlaLix.Tests.Runtime;

[Collection(PluginHostCollection.Name)]
public class PluginStartTests
{
    [Fact]
    public void TheModLoadsThroughTheChainloaderAndItsConsoleAnswersFromTheCache()
    {
        using var host = new PluginHost();
        host.WriteCache(PluginHost.Fish("wf:lake_trout", "Rainbow Trout"), PluginHost.Fish("wf:ocean_tuna", "Bluefin Tuna", WfPool.Saltwater, 150f));
        host.Config(Plugin.Guid, "[Debug]\nCommands = true\n");
        host.Start();
        // Ten more frames let the plugin finish anything it spreads over its first frames.
        for (int i = 0; i < 10; i++) EngineLoop.Frame();

        Assert.True(Chainloader.Plugins.ContainsKey(Plugin.Guid));
        Assert.Contains("cache    2 fish, fishDefHash ", host.Console("report"));
        string list = host.Console("wf.list");
        Assert.Contains("wf:lake_trout", list);
        Assert.Contains("Bluefin Tuna", list);
        // A filter after wf.list keeps only the matching fish.
        Assert.DoesNotContain("trout", host.Console("wf.list tuna"));

        string saves = Path.Combine(host.DataDir, "DorlaLix", "saves");
        // A quality and a weight after the name set the catch; a first catch prints NEW! and the
        // journal's path under the data folder.
        Assert.StartsWith("NEW! Rainbow Trout Opulent 2.5 kg -> " + saves, host.Console("wf.catch trout opulent 2.5"));
        // A name of two words still finds the fish, and with no quality given the catch is Normal.
        Assert.StartsWith("Rainbow Trout Normal ", host.Console("wf.catch rainbow trout"));
    }

    [Fact]
    public void WithoutTheCacheTheSetupBoxShowsAndTheReportSaysWhy()
    {
        using var host = new PluginHost();
        host.Config(Plugin.Guid, "[Debug]\nCommands = true\n");
        host.Start();

        // Without a cache the setup box is on screen right after the first frame.
        Assert.Contains("How to Webfish: WEBFISHING fish", EngineLoop.Screen());
        Assert.Contains("cache    MISSING: no WEBFISHING cache yet (run the extractor)", host.Console("report"));
        // Even with cheats on, a command that needs the cache answers with the cache's error
        // alone.
        Assert.Equal("no WEBFISHING cache yet (run the extractor)", host.Console("wf.catch trout"));
    }
}
