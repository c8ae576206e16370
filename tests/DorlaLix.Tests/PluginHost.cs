using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using DorlaLix.Adapter;
using DorlaLix.Data;
using DorlaLix.Runtime;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DorlaLix.Tests;

/// <summary>Tests that start plugins share Unity's and BepInEx's static state and the environment, so they run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class PluginHostCollection
{
    /// <summary>
    /// The collection name that every plugin-starting test class refers to.
    /// </summary>
    public const string Name = "plugin host";
}

/// <summary>
/// Starts the plugins as BepInEx does in the game, in a game folder and a data folder (standing
/// for %LOCALAPPDATA%) of their own; then runs frames and types into the F8 console.
/// </summary>
public sealed class PluginHost : IDisposable
{
    /// <summary>An 8×4 frame: a small opaque body on a clear background.</summary>
    const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAECAYAAACzzX7wAAAAGUlEQVR42mPQqDjBgAf/hzNwYAaiFeC0AgAFejrzTFg2LAAAAABJRU5ErkJggg==";

    /// <summary>
    /// Each host gets its own temp folder, so no test sees another's files.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "dorlalix-test-" + Guid.NewGuid().ToString("N"));

    public PluginHost()
    {
        Directory.CreateDirectory(GameRoot);
        Directory.CreateDirectory(DataDir);
        // The mod's data folder, with its saves and cache, resolves under DataDir.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
        EngineLoop.Reset();
        // Resets the engine before the plugin starts, so nothing carries over from the previous
        // test.
        UnityEngine.Random.InitState(1); // the game's own rolls (catches, weights, drips) come the same each run
    }

    public string GameRoot => Path.Combine(_root, "game");
    public string DataDir => Path.Combine(_root, "data");
    public string CacheDir => Path.Combine(DataDir, "DorlaLix", "cache");
    public static Plugin Mod => (Plugin)Chainloader.Plugins[Plugin.Guid];

    public string ConfigPath(string guid) => Path.Combine(GameRoot, "BepInEx", "config", guid + ".cfg");

    /// <summary>A plugin's .cfg as the player left it before the game starts.</summary>
    public void Config(string guid, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(guid)));
        File.WriteAllText(ConfigPath(guid), text);
    }

    public static WfFish Fish(string id, string name, WfPool pool = WfPool.Freshwater, float cm = 40f) =>
        new WfFish { Id = id, Name = name, Pool = pool, AvgSizeCm = cm, LootWeight = 1f, CatchDifficulty = 1f, SellValue = 10 };

    /// <summary>The extractor's cache: the catalog and one frame picture per fish.</summary>
    public void WriteCache(params WfFish[] fish)
    {
        Directory.CreateDirectory(Path.Combine(CacheDir, "fish"));
        foreach (WfFish f in fish)
        {
            // A fish with no sprite gets one frame named after its id without "wf:", so "wf:trout"
            // becomes "trout_0.png"; a sprite that is already set is kept.
            f.Sprite ??= new WfSprite { Frames = { f.Id.Replace("wf:", "") + "_0.png" }, Width = 8, Height = 4 };
            foreach (string frame in f.Sprite.Frames)
                File.WriteAllBytes(Path.Combine(CacheDir, "fish", frame), Convert.FromBase64String(Png));
        }
        JsonFile.WriteAtomic(Path.Combine(CacheDir, "fishdefs.wf.json"), new WfCatalog { SteamBuildId = "4242", Fish = fish.ToList() });
    }

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) EngineLoop.Frame();
    }

    /// <summary>Bites until a creature is hooked: a Worm hooks an Old Boot too, and a forced bite waits for a fish body.</summary>
    public static Creature Hook(string bait = "Worm")
    {
        Item hooked;
        // Keeps biting forever if the bait never hooks a creature.
        do hooked = StandInWorld.Bite(bait);
        while (hooked is not Creature);
        return (Creature)hooked;
    }

    /// <summary>The chainloader loads the Runtime's build (the one these tests reference) and the first frame runs.</summary>
    public void Start()
    {
        // Only the Runtime plugin is loaded, without the adapter or a world.
        Chainloader.Start(GameRoot, new[] { typeof(Plugin).Assembly.Location });
        EngineLoop.Frame();
    }

    /// <summary>As the game does: it boots, the chainloader loads both plugins' builds, then a hosted world starts.</summary>
    public void StartWorld(string save = "test")
    {
        StandInWorld.Boot();
        Chainloader.Start(GameRoot, new[] { typeof(Plugin).Assembly.Location, typeof(AdapterPlugin).Assembly.Location });
        EngineLoop.Frame();
        StandInWorld.StartHosted(save);
        EngineLoop.Frame();
    }

    /// <summary>Runs a line in the F8 console as Enter does (opening it with its key first) and returns what it printed.</summary>
    public string Console(string line)
    {
        DebugConsole console = Mod.Console;
        // The console is opened only when it is closed, because the toggle key would close an open
        // one.
        if (!console.Open)
        {
            EngineLoop.Press(console.ToggleKey);
            EngineLoop.Frame();
        }
        console.Execute(line);
        EngineLoop.Frame();
        string screen = EngineLoop.Screen();
        // Uses the last echo, since the same line may have been run earlier.
        int echo = screen.LastIndexOf("> " + line + "\n", StringComparison.Ordinal);
        Assert.True(echo >= 0, "the console doesn't show '" + line + "':\n" + screen);
        // The 3 skips "> " and the newline, so for "help" at echo 10 the output starts at 17.
        string printed = screen.Substring(echo + line.Length + 3);
        // Drops the input prompt that follows the output.
        int input = printed.IndexOf("\ninput: ", StringComparison.Ordinal);
        return input < 0 ? printed : printed.Substring(0, input);
    }

    public void Dispose()
    {
        EngineLoop.Reset();
        new Harmony(AdapterPlugin.Guid).UnpatchAll(AdapterPlugin.Guid); // the game's process would end here; the tests' goes on
        ((IList)typeof(ModUi).GetField("Blockers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear(); // and the windows' checks with it
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        // If the folder is still in use it stays behind, and the test doesn't fail.
        try { Directory.Delete(_root, true); }
        catch (IOException) { }
    }
}
