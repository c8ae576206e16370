/*
 * Plays WEBFISHING fish through PluginHost with a cache of three fish (Trout, a rare Golden Bass
 * and a saltwater Tuna), using console commands, key presses and StandInWorld actions. Catch
 * forces one fish with wf.nextbite, hooks it and lands it. Log reads the BepInEx log so the tests
 * can check what was recorded. The tests cover bites and their logged worth and weight, TNT
 * blasts, journal records in the player file and the world save, the journal window, hotbar
 * sprites and the slot machine. They also cover the lookup and spawn commands, and the host-only
 * replies a guest gets.
 */
using System.IO;
using System.Text.RegularExpressions;
using DorlaLix.Data;
using DorlaLix.Runtime;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static DorlaLix.Tests.PluginHost;

namespace DorlaLix.Tests.Jobs;

/// <summary>Jobs 5 to 13 as a player meets them: WEBFISHING fish bitten, blasted up, recorded, browsed, shown and looked up.</summary>
[Collection(PluginHostCollection.Name)]
public class WfFishJobTests
{
    /// <summary>Cheats on; a bite is WEBFISHING only when forced, a blast always brings them up, nothing turns shiny by chance.</summary>
    const string Cfg = "[Debug]\nCommands = true\n\n[MappingConfig]\nWfCatchShare = 0\nTntWfShare = 1\nShinyChance = 0\n";

    static PluginHost Start(string cfg = Cfg)
    {
        var host = new PluginHost();
        // Golden Bass is the only fish marked rare, which the slot machine test relies on.
        WfFish gold = PluginHost.Fish("wf:gold", "Golden Bass");
        gold.Rare = true;
        host.WriteCache(PluginHost.Fish("wf:trout", "Trout"), gold, PluginHost.Fish("wf:tuna", "Tuna", WfPool.Saltwater, 200f));
        // Tests that want the share rolled pass their own config in place of Cfg.
        host.Config(Plugin.Guid, cfg);
        host.StartWorld();
        return host;
    }

    /// <summary>The next fish hooked is that WEBFISHING fish; it is landed into the hand.</summary>
    static Item Catch(PluginHost host, string fish)
    {
        // The forced name may include a quality or "shiny", which then applies to this one bite.
        host.Console("wf.nextbite " + fish);
        Hook();
        return StandInWorld.Land();
    }

    /// <summary>
    /// Two frames pass after the press before anything reads the result.
    /// </summary>
    static void Press(KeyCode key)
    {
        EngineLoop.Press(key);
        EngineLoop.Frame();
        EngineLoop.Frame();
    }

    static string LastChat => StandInWorld.Chat[^1];

    /// <summary>
    /// Reads the whole log file again on each call, so it holds everything written so far.
    /// </summary>
    static string Log(PluginHost host) => File.ReadAllText(Path.Combine(host.GameRoot, "BepInEx", "LogOutput.log"));

    static void AsGuest()
    {
        // Starts a guest world without leaving first; the tests then expect host-only replies.
        StandInWorld.StartHosted("test", asHost: false);
        EngineLoop.Frame();
    }

    [Fact]
    public void AGeneralLuresBiteBecomesTheWfFishWhileASpecialBaitsStaysNative()
    {
        using var host = Start();
        host.Console("wf.nextbite Trout Opulent");
        // The Glow Jig bite stays native and does not use up the forced Trout, which the next Hook
        // still gets.
        Assert.Matches("^(Tuna|Barracuda)$", StandInWorld.Bite("Glow Jig").GetName());

        Creature trout = Hook();
        Assert.Equal("Opulent Trout", trout.GetName());
        // Group 1 is the base worth, group 2 the weight and group 3 the hp, all taken from the
        // logged bite.
        Match bite = Regex.Match(Log(host), @"WF bite: Trout Opulent [\d.]+ kg on Worm \(body \w+\(Clone\), worth (\d+)x([\d.]+), hp (\d+); forced\)");
        Assert.True(bite.Success, Log(host));
        Assert.Equal(float.Parse(bite.Groups[2].Value), trout.RandomizedWeight, 0.001f);
        // Worth scales with weight, e.g. a logged 40x2.5 must give TotalWorth 100.
        Assert.Equal(Mathf.RoundToInt(int.Parse(bite.Groups[1].Value) * trout.RandomizedWeight), trout.TotalWorth);
        // The logged hp must equal MaxHp, and the fish must start at full hp.
        Assert.Equal((int.Parse(bite.Groups[3].Value), trout.MaxHp), (trout.MaxHp, trout._hp.Value));
    }

    [Fact]
    public void NextBiteForcesOneBiteAndRollsSampleTheShareOnTheHostOnly()
    {
        // Default config, so the WEBFISHING share is rolled instead of set to 0.
        using var host = Start("[Debug]\nCommands = true\n");
        Assert.Equal("usage: wf.nextbite <name|any|off> [quality] [shiny]  (affects one bite only)", host.Console("wf.nextbite"));
        Assert.Equal("no fish matches 'Carp'", host.Console("wf.nextbite Carp"));
        Assert.Equal("next bite on a Beginner/Standard/Professional/Scientific lure: Tuna (Alpha), SHINY", host.Console("wf.nextbite tuna alpha shiny"));
        Assert.Equal("Shiny Alpha Tuna", Hook().GetName());
        // The forced bite was used up, so the next Worm bite is not the Tuna.
        Assert.DoesNotContain("Tuna", StandInWorld.Bite("Worm").GetName());
        // On Worm at island 1, two fish are eligible (Trout and Golden Bass, not the saltwater
        // Tuna), and the share must fall between 20.0 and 29.9%.
        Assert.Matches(@"^Worm on island 1: 2 eligible, 2\d\.\d% of bites WEBFISHING\n(Trout|Golden Bass) \d+%(, (Trout|Golden Bass) \d+%)?$", host.Console("wf.rolls"));

        AsGuest();
        Assert.Equal("host only", host.Console("wf.nextbite any"));
        Assert.Equal("host only", host.Console("wf.rolls"));
    }

    [Fact]
    public void ABlastBringsUpTaggedWfFishThatTheJournalCreditsToTnt()
    {
        using var host = Start();
        // TntWfShare 1 in Cfg makes every blast bring up WEBFISHING fish.
        var up = StandInWorld.Tnt();
        Assert.NotEmpty(up);
        Assert.All(up, c => Assert.Matches("(Trout|Golden Bass)$", c.GetName()));
        Assert.Contains("WF TNT fish: ", Log(host));
        // At least one journal entry must credit TNT as its first bait.
        Assert.Contains(PluginHost.Mod.Journal.Journal.Entries.Values, e => e.FirstBait == "TNT");
    }

    [Fact]
    public void LandingATaggedFishRecordsItForThePlayerAndTheWorld()
    {
        using var host = Start();
        Catch(host, "Trout Radiant");
        Assert.Matches(@"</color> <b>New WEBFISHING fish!</b> Radiant Trout \([\d.]+ kg\)$", LastChat);
        Catch(host, "Trout Normal");
        // A second Trout is a repeat catch, not a new one, and the file count becomes 2.
        Assert.Contains("</color> Caught Trout (", LastChat);
        Assert.Contains(", 1 species\nsteam id ", host.Console("journal"));
        JournalService journal = PluginHost.Mod.Journal;
        Assert.Equal(2, JObject.Parse(File.ReadAllText(journal.Path))["Entries"]["wf:trout"].Value<int>("Count"));

        Assert.Equal("usage: wf.catch <id|name> [quality] [kg]", host.Console("wf.catch"));
        // wf.catch writes straight to the player journal without a bite.
        Assert.Equal("NEW! Tuna Alpha 3 kg -> " + journal.Path, host.Console("wf.catch tuna alpha 3"));
        Assert.Contains(", 2 species\n", host.Console("journal"));

        StandInWorld.Save();
        string world = Directory.GetFiles(Path.GetDirectoryName(journal.Path), "world_*.json")[0];
        JObject entries = (JObject)JObject.Parse(File.ReadAllText(world))["Journal"]["Entries"];
        // The world save keeps the two Trout with Worm as the first bait, but not the Tuna added
        // through wf.catch.
        Assert.Equal((2, "Worm"), (entries["wf:trout"].Value<int>("Count"), entries["wf:trout"].Value<string>("FirstBait")));
        Assert.Null(entries["wf:tuna"]);
    }

    [Fact]
    public void JOpensTheJournalOverTheGamesOwnOrAnywhereWithoutThatHook()
    {
        using var host = Start();
        Catch(host, "Trout Opulent");
        Press(KeyCode.Escape);
        Press(KeyCode.J);
        // Without the game's own journal open, J only shows a hint.
        Assert.Contains("Open your journal (Tab) first, then press J", EngineLoop.Screen());

        Press(KeyCode.Tab);
        Press(KeyCode.J);
        // One of three species is caught: one of two freshwater fish and none of the one saltwater
        // fish.
        Assert.Contains("WEBFISHING Journal    1 / 3\n[Close (J)]\n[All]\n1 / 3\n[Freshwater]\n1 / 2\n[Saltwater]\n0 / 1\n", EngineLoop.Screen());
        EngineLoop.Click("Trout");
        EngineLoop.Frame();
        Assert.Matches(@"\nCaught: 1\nBest weight: [\d.]+ kg\nBest quality: Opulent\nFirst caught: [\d-]+ by Player\nIsland: island 1\nBait: Worm\n", EngineLoop.Screen());
        EngineLoop.Click("Saltwater");
        EngineLoop.Click("???");
        EngineLoop.Frame();
        // The uncaught Tuna shows as ??? with its place and lure hints.
        Assert.Contains("\n???\n\nWhere: The last two islands (saltwater)\nLure: Beginner or better\n", EngineLoop.Screen());

        Press(KeyCode.Tab);
        // Tab closes the game's journal and this window with it.
        Assert.DoesNotContain("WEBFISHING Journal ", EngineLoop.Screen());
        // With no hook for the game's journal, J opens the window from anywhere.
        GameHooks.NativeJournalOpen = null;
        Press(KeyCode.J);
        Assert.Contains("WEBFISHING Journal    1 / 3\n", EngineLoop.Screen());
    }

    [Fact]
    public void AWfFishInAHotbarSlotShowsItsSpriteUntilAnOrdinaryItemTakesTheSlot()
    {
        using var host = Start();
        Item trout = Catch(host, "Trout");
        InventorySlot slot = StandInWorld.Me.Holding.Slots[0];
        var renderer = slot.GetComponent<MeshRenderer>();
        Material stock = renderer.sharedMaterial;
        StandInWorld.Hotbar(0);
        FishDef def = PluginHost.Mod.Cache.Find("wf:trout");
        // Selecting the slot swaps in frame 0's mesh and texture from the cache.
        Assert.Same(PluginHost.Mod.Cache.FrameMesh(def, 0), slot.GetComponent<MeshFilter>().sharedMesh);
        Assert.Same(PluginHost.Mod.Cache.Frame(def, 0), renderer.sharedMaterial.GetTexture("_BaseMap"));

        StandInWorld.Give("Perch");
        StandInWorld.Hotbar(0);
        Assert.Same(trout, StandInWorld.Held);
        // After a Perch is given and slot 0 is selected again, the held item is still the trout
        // and the slot's material is back to the stock one.
        Assert.Same(stock, renderer.sharedMaterial);
    }

    [Fact]
    public void TheSlotMachineTakesDripWfFishAndAnUltraRareWinsALegendary()
    {
        using var host = Start();
        Catch(host, "Trout Normal");
        // A plain Normal Trout is refused.
        Assert.False(StandInWorld.SlotMachine());
        Catch(host, "Trout shiny");
        // A shiny Trout is accepted.
        Assert.True(StandInWorld.SlotMachine());
        Assert.StartsWith("Player won the ", LastChat);
        // 121 frames pass before the next use of the machine.
        for (int i = 0; i < 121; i++) EngineLoop.Frame();

        Catch(host, "Golden Bass Normal");
        // The rare Golden Bass is accepted even at Normal quality, and the log records a
        // guaranteed Legendary.
        Assert.True(StandInWorld.SlotMachine());
        Assert.StartsWith("Player won the Legendary ", LastChat);
        Assert.Contains("slot machine: Golden Bass (Normal) rolled for Player, Legendary guaranteed", Log(host));
    }

    [Fact]
    public void TheLookupsListTheFishTheHostsTablesAndTheLiveTags()
    {
        using var host = Start();
        Assert.Matches(@"^wf:gold\s+Golden Bass\s+Freshwater\s+lure>=\d \w+$", host.Console("wf.list bass"));
        string bases = host.Console("wf.bases");
        // Lists three lure tiers and then a count of nine bodies.
        Assert.Matches(@"^lure 0 Worm: avg \$\d+ max \$\d+ avg hp \d+\nlure 1 Minnow: .*\nlure 2 Squid: .*\n9 bodies: ", bases);
        Assert.Matches(@"\nTuna +[\d.]+m \w+ +-> \w+", bases);
        Catch(host, "Trout Opulent");
        // One fish is live and one tag is known, with its body, price and the player who hooked
        // it.
        Assert.Matches(@"^1 live, 1 known tags\nOpulent Trout [\d.]+ kg, body \w+\(Clone\), sells \d+, hooked by Player$", host.Console("wf.live"));

        AsGuest();
        // A guest cannot read the host's tables.
        Assert.Equal("host only (tables are read on the host)", host.Console("wf.bases"));
    }

    [Fact]
    public void F9AndTheSpawnCommandsPreviewTheSpritesAndTheLineupStagesThem()
    {
        using var host = Start();
        Press(KeyCode.F9);
        // F9 spawns a Normal Trout and records it in the log.
        Assert.Contains("spawned Trout (wf:trout, Normal) ", Log(host));
        Assert.Matches(@"^spawned Tuna \(wf:tuna, Radiant\) [\d.]+ m, shader ", host.Console("wf.spawn tuna radiant"));
        Assert.Equal("usage: wf.spawn <id|name> [Normal|Shining|Glistening|Opulent|Radiant|Alpha]", host.Console("wf.spawn"));
        Assert.Equal("no fish matches 'carp'", host.Console("wf.spawn carp"));
        Assert.Equal("spawned 3 fish", host.Console("wf.all"));
        // The 5 removed are the F9 Trout, the spawned Tuna and the three from wf.all.
        Assert.Equal("removed 5", host.Console("wf.clear"));

        // All three fish fit on one page in alphabetical order.
        Assert.Matches(@"^page 1/1: Golden Bass, Trout, Tuna\. Last page\. \(\d+ m away\) Add 'bodies' ", host.Console("wf.lineup"));
        // Six qualities plus a shiny copy of the one fish.
        Assert.Matches(@"^Tuna in all 6 qualities, and shiny \(\d+ m away\)$", host.Console("wf.lineup tuna bodies"));
        Assert.Equal("no fish matches 'carp'", host.Console("wf.lineup carp"));
        Assert.Equal("lineup removed", host.Console("wf.lineup off"));
        StandInWorld.Leave();
        EngineLoop.Frame();
        // The lineup needs a loaded world.
        Assert.Equal("load a world first", host.Console("wf.lineup"));
    }
}
