using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using Xunit;

namespace DorlaLix.Tests.Runtime;

[Collection(PluginHostCollection.Name)]
public class FirstRunSetupTests : IDisposable
{
    const string Install = "DORLALIX_WEBFISHING_DIR";

    /// <summary>The sample install beside the extractor stand-in, found from this file's place in the checkout.</summary>
    static string Sample([CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here), "..", "..", "..", "stubs", "Extractor", "sample");

    /// <summary>Clicks "Set up now" in the box, then runs frames until the extractor has ended and the box has followed it.</summary>
    static string SetUpNow()
    {
        Assert.True(EngineLoop.Click("Set up now"), EngineLoop.Screen());
        EngineLoop.Frame();
        // The click must have started the extractor by the next frame, or there is nothing to wait
        // for.
        Assert.True(PluginHost.Mod.Setup.Running, EngineLoop.Screen());
        var clock = Stopwatch.StartNew();
        // Sleeps 20 ms between frames so the extractor can make progress, and stops after 60
        // seconds at most.
        while (PluginHost.Mod.Setup.Running && clock.Elapsed < TimeSpan.FromSeconds(60))
        {
            Thread.Sleep(20);
            EngineLoop.Frame();
        }
        // One more frame after Running ends lets the box show the result before the screen is
        // read.
        EngineLoop.Frame();
        return EngineLoop.Screen();
    }

    [Fact]
    public void SetUpNowRunsTheExtractorAndTheFishTurnOnWithoutARestart()
    {
        using var host = new PluginHost();
        Environment.SetEnvironmentVariable(Install, Sample());
        host.Start();
        // No cache was written, so nothing is loaded before setup.
        Assert.False(PluginHost.Mod.Cache.Loaded);

        Assert.Contains("Done: 10 WEBFISHING fish are ready.", SetUpNow());
        string list = host.Console("wf.list");
        Assert.Contains("wf:void_voidfish", list);
        Assert.Contains("Great White Shark", list);
        // wf.list prints one line per fish, so the sample's 10 fish make 10 lines.
        Assert.Equal(10, list.Trim().Split('\n').Length);
        Assert.True(File.Exists(Path.Combine(host.CacheDir, "fish", "ocean_clownfish_1.png")));
    }

    [Fact]
    public void AMissingInstallEndsInTheBoxWithTheExtractorsError()
    {
        using var host = new PluginHost();
        // A folder that doesn't exist under this test's own data folder.
        string nowhere = Path.Combine(host.DataDir, "no-webfishing");
        Environment.SetEnvironmentVariable(Install, nowhere);
        host.Start();

        // The extractor's error, with the path of the fish.json it looked for, is shown in the
        // box.
        Assert.Contains("The setup didn't finish: WEBFISHING wasn't found: there is no " + Path.Combine(nowhere, "fish.json"), SetUpNow());
        Assert.Contains("[Try again]", EngineLoop.Screen());
        // The cache keeps its own "no cache" error; the extractor's message stays in the box.
        Assert.Equal("no WEBFISHING cache yet (run the extractor)", PluginHost.Mod.Cache.Error);
    }

    public void Dispose() => Environment.SetEnvironmentVariable(Install, null);
}
