/*
 * Drives the plugin inside PluginHost through console commands, simulated frames and StandInWorld
 * actions to check two host-side features. The rain test shortens the shower timings and watches
 * chat, fog, the rain effect and which fish bite. It then forces a shower, saves, leaves and
 * reloads to see that the remaining time carries over. The economy tests seed old log files, catch
 * and sell a fish, and check the summary, the JSON lines written, the reset and the replies once
 * the world is gone.
 */
using System.IO;
using System.Linq;
using DorlaLix.Adapter;
using DorlaLix.Data;
using DorlaLix.Runtime;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static DorlaLix.Tests.PluginHost;

namespace DorlaLix.Tests.Jobs;

/// <summary>Jobs 31 and 33 as the host meets them: rain showers on the playtime, and the economy log.</summary>
[Collection(PluginHostCollection.Name)]
public class RainEconomyJobTests
{
    /// <summary>Runs game time until the chat has posted that line; fails if it doesn't within the seconds given.</summary>
    static void UntilChat(string line, float seconds)
    {
        // Counts 60 frames per game second, so 10f allows up to 600 frames; only the newest chat
        // line is compared.
        for (int i = 0; i < seconds * 60f && !StandInWorld.Chat[^1].EndsWith(line); i++) EngineLoop.Frame();
        Assert.EndsWith(line, StandInWorld.Chat[^1]);
    }

    static string BiteAndLand(string bait)
    {
        // The name is read from the hooked item before it is landed.
        string name = Hook(bait).GetName();
        StandInWorld.Land();
        return name;
    }

    [Fact]
    public void ShowersFollowThePlaytimeWithTheirLookAndRainFishAndKeepWithTheWorld()
    {
        using var host = new PluginHost();
        // The only WEBFISHING fish is in the rain pool, so whether it bites shows whether rain is
        // active.
        host.WriteCache(PluginHost.Fish("wf:axolotl", "Axolotl", WfPool.Rain));
        // Mean gaps of 0.1 and 0.2 minutes are 6 s dry and 12 s raining, and the 10 s and 18 s
        // waits below leave room around those means.
        host.Config(Plugin.Guid, "[Debug]\nCommands = true\n\n[RainConfig]\nMeanMinutesBetween = 0.1\nMeanMinutesRaining = 0.2\n");
        host.StartWorld();
        host.Console("shop.give lure"); // only WEBFISHING fish bite, so a native bite means none is eligible
        // This is taken while dry, so it can be compared once the rain has faded in.
        float fog = RenderSettings.fogDensity;
        Assert.Matches(@"^dry, changes in 0:\d\d; rain fish not biting \(RainCondition ModRain\)$", host.Console("rain.status"));
        // The exact reply while dry is pinned, including the hint that clouds only show during
        // rain.
        Assert.Equal("clouds: height 150, size 40-80 (flatness 0.35), count 100, colour RGBA(0.279, 0.300, 0.360, 1.000)  (not raining: rain.start to see them)",
            host.Console("rain.clouds 500 80 100 0.5"));
        // Dry weather keeps the Axolotl from biting even with the lure held.
        Assert.NotEqual("Axolotl", BiteAndLand("Worm"));

        UntilChat("It's starting to rain. Rain fish are biting!", 10f);
        // One more second of frames lets the rain look fade in before it is measured.
        for (int i = 0; i < 60; i++) EngineLoop.Frame();
        Assert.True(PluginHost.Mod.RainFx.Amount > 0f && RenderSettings.fogDensity > fog); // the look fades in
        Assert.StartsWith("raining, changes in ", host.Console("rain.status"));
        Assert.Equal("Axolotl", BiteAndLand("Worm"));
        UntilChat("The rain has stopped.", 18f);

        // A forced 3-minute shower must survive saving, leaving and reloading.
        Assert.Equal("raining for 3 min", host.Console("rain.start 3"));
        StandInWorld.Save();
        StandInWorld.Leave();
        // One frame lets the plugin notice that the world is gone.
        EngineLoop.Frame();
        Assert.Equal("no world (rain runs on the host)", host.Console("rain.status"));
        Assert.Equal("no world", host.Console("rain.start"));
        StandInWorld.StartHosted("test");
        EngineLoop.Frame();
        // Only a couple of frames have passed since the start, so 2:59 remains.
        Assert.StartsWith("raining, changes in 2:59; rain fish biting", host.Console("rain.status"));
        Assert.Equal("dry", host.Console("rain.stop"));
    }

    [Fact]
    public void TheHostsCatchesAndSalesAreLoggedAndSummedAndOnlyTheNewest40LogsKept()
    {
        using var host = new PluginHost();
        string logs = Path.Combine(host.DataDir, "DorlaLix", "logs");
        Directory.CreateDirectory(logs);
        // The two-digit format names the files economy_200000 to economy_200044.
        for (int i = 0; i < 45; i++) File.WriteAllText(Path.Combine(logs, $"economy_2000{i:00}.jsonl"), "");
        host.WriteCache(PluginHost.Fish("wf:bluegill", "Bluegill"));
        host.Config(Plugin.Guid, "[Debug]\nCommands = true\n");
        host.Config(AdapterPlugin.Guid, "[Debug]\nEconomyLog = true\n");
        host.StartWorld();
        // Only 40 log files remain once the world has started.
        Assert.Equal(40, Directory.GetFiles(logs).Length);
        host.Console("shop.give lure");
        BiteAndLand("Worm");
        int worth = StandInWorld.Sell();

        string summary = host.Console("econ.summary");
        Assert.Contains("\nsold: 1 WEBFISHING for " + worth + " (", summary);
        // The log file path is everything after "\nlog: ", which is 6 characters long.
        string path = summary.Substring(summary.IndexOf("\nlog: ") + 6);
        // Each log line is a JSON object, and the "kind" values must come in exactly this order.
        Assert.Equal(new[] { "start", "snapshot", "bite", "landed", "sold" },
            File.ReadAllLines(path).Select(l => (string)JObject.Parse(l)["kind"]));
        // The prefix "new tally; log: " is 16 characters, so the test compares it and the log
        // folder but not the file name that follows.
        Assert.Equal("new tally; log: " + logs, host.Console("econ.reset").Substring(0, 16 + logs.Length));
        Assert.Contains("\nsold: 0 WEBFISHING for 0", host.Console("econ.summary"));

        // After leaving, both commands refuse because the economy runs on the host.
        StandInWorld.Leave();
        EngineLoop.Frame();
        Assert.Equal("host only (the economy runs on the host)", host.Console("econ.summary"));
        Assert.Equal("host only", host.Console("econ.reset"));
    }

    [Fact]
    public void WithTheSettingOffTheSummarySaysTheLogIsOff()
    {
        using var host = new PluginHost();
        host.StartWorld();
        // Without the adapter's EconomyLog setting, the summary ends by reporting the log as off.
        Assert.EndsWith("\nlog: off (config Debug.EconomyLog)", host.Console("econ.summary"));
    }
}
