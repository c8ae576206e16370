/*
 * End-to-end tests of the world aquarium, driven only the way a player or host would drive it:
 * keys, frames, console lines, window buttons and StandInWorld actions. Each assertion checks the
 * text that EngineLoop renders. World starts a hosted world with debug commands on, six saltwater
 * WEBFISHING fish in the cache and any given AquariumConfig lines. Run closes the console after a
 * command so later keys reach the game, while a bare host.Console leaves the console open so its
 * event log stays on screen. Frame counts assume 60 frames a second, as 240 frames for 4 s shows,
 * so TankDayRealMinutes 0.05 makes a tank day 180 frames.
 */
using System.IO;
using System.Linq;
using DorlaLix.Adapter;
using DorlaLix.Runtime;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static DorlaLix.Tests.PluginHost;
using Object = UnityEngine.Object;

namespace DorlaLix.Tests.Jobs;

/// <summary>Jobs 18 to 30, the world aquarium, as the host plays them: keys, the window's buttons, the game's own actions.</summary>
[Collection(PluginHostCollection.Name)]
public class AquariumJobTests
{
    static PluginHost World(string aquarium = "")
    {
        var host = new PluginHost();
        // sea fish: none bites on the first island unless forced
        host.WriteCache(Enumerable.Range(1, 6).Select(i => PluginHost.Fish("wf:f" + i, "Fish " + i, Data.WfPool.Saltwater)).ToArray());
        // The config text is written in INI form: the [Debug] section turns console commands on,
        // and the given lines fill [AquariumConfig].
        host.Config(Plugin.Guid, "[Debug]\nCommands = true\n\n[AquariumConfig]\n" + aquarium);
        host.StartWorld();
        return host;
    }

    static string Screen => EngineLoop.Screen();

    /// <summary>A console line, then the console closes again so the game takes input.</summary>
    static string Run(PluginHost host, string line)
    {
        string printed = host.Console(line);
        Key(KeyCode.Escape);
        Frames(5);                                   // F8 again only after 5 frames (key repeat)
        return printed;
    }

    /// <summary>
    /// Each press gets one frame so the game handles it before the next step.
    /// </summary>
    static void Key(KeyCode key, bool shift = false)
    {
        EngineLoop.Press(key, shift: shift);
        EngineLoop.Frame();
    }

    /// <summary>P, then a left click once the ghost takes clicks, with the resting gaze on the ground ahead.</summary>
    static void Place()
    {
        Key(KeyCode.P);
        Frames(2);
        Key(KeyCode.Mouse0);
        Assert.Contains("Aquarium placed", Screen);
        EngineLoop.Frame();
    }

    static void OpenWindow()
    {
        // The tank must be in view with its E prompt before Interact opens the window.
        Assert.True(StandInWorld.LookAt("DorlaLix Tank"));
        Assert.Equal("Aquarium [E]", StandInWorld.Prompt);
        StandInWorld.Interact();
        EngineLoop.Frame();
    }

    static void Click(string label, string said = null)
    {
        // On failure the whole screen is dumped; the expected reply is matched only at the start
        // of a line.
        Assert.True(EngineLoop.Click(label), $"no button '{label}':\n{Screen}");
        EngineLoop.Frame();
        if (said != null) Assert.Contains("\n" + said, Screen);
    }

    static void PutIn(string fish)
    {
        StandInWorld.Give(fish);
        OpenWindow();
        Click("Put in: " + fish, "Into the tank it goes");
        Key(KeyCode.Escape);
    }

    /// <summary>
    /// Only active creatures named CREATURE count, so a removed corpse reads as gone.
    /// </summary>
    static bool Monster() => Object.FindObjectsByType<Creature>(FindObjectsInactive.Exclude).Any(c => c.GetName() == "CREATURE");

    /// <summary>Punches the tank's attacker until the attack is over.</summary>
    static void BeatOffTheMonster()
    {
        // At most 20 punches, so an attack that never ends fails the test instead of looping.
        for (int i = 0; i < 20 && Screen.Contains("ATTACK!"); i++)
        {
            Assert.True(StandInWorld.Punch("CREATURE"));
            EngineLoop.Frame();
        }
    }

    /// <summary>
    /// Returns the label of the first button line starting with the text, brackets trimmed, or
    /// null; the upgrade loop stops when a button turns into "max level".
    /// </summary>
    static string Button(string start) => Screen.Split('\n').FirstOrDefault(l => l.StartsWith("[" + start))?.Trim('[', ']');

    [Fact]
    public void TheGhostFollowsTheAimAndIsPlacedPackedAndPlacedAgain()
    {
        using PluginHost host = World();
        Key(KeyCode.P);
        Frames(2);
        Assert.Contains("Placing the aquarium   [Left click] place   [R] rotate   [Right click] cancel", Screen);
        TankView ghost = Object.FindObjectsByType<TankView>(FindObjectsInactive.Exclude).Single();
        Color Frame() => ghost.GetComponentsInChildren<MeshRenderer>().First(r => r.name == "Post").sharedMaterial.GetColor("_BaseColor");
        // A green frame marks a valid spot, and the ghost starts on the ground ahead at (0, 1,
        // −5.6).
        Assert.True(Frame().g > Frame().r && Vector3.Distance(ghost.transform.position, new Vector3(0f, 1f, -5.6f)) < 0.1f);

        Transform eyes = Camera.main.transform;
        // Looking up, slightly down or steeply down each gives a reason and turns the frame red; a
        // pitch of 20° is valid.
        foreach (var (pitch, why) in new[] { (-10f, "Aim at the ground"), (10f, "Too far away"), (60f, "Too close to you") })
        {
            eyes.localRotation = Quaternion.Euler(pitch, 0f, 0f);
            EngineLoop.Frame();
            Assert.Contains("cancel\n" + why, Screen);
            Assert.True(Frame().r > Frame().g);
        }
        eyes.localRotation = Quaternion.Euler(20f, 0f, 0f);
        Key(KeyCode.R);
        // R turns 15°, and shift+R twice turns back 30°, to 345°.
        Assert.Equal(15f, ghost.transform.eulerAngles.y, 2);
        Key(KeyCode.R, shift: true);
        Key(KeyCode.R, shift: true);
        Assert.Equal(345f, ghost.transform.eulerAngles.y, 2);
        StandInWorld.LookAt("Worm Shop");
        EngineLoop.Frame();
        Assert.Contains("cancel\nBlocked by Worm Shop", Screen);
        Key(KeyCode.Mouse1);
        EngineLoop.Frame();
        Assert.DoesNotContain("Placing", Screen);
        Assert.Contains("You're carrying the aquarium: press [P] to place it", Screen);

        StandInWorld.Teleport(0);
        eyes.localRotation = Quaternion.Euler(20f, 0f, 0f);
        // tank.place starts the same placement from the console.
        Assert.Equal("placing", Run(host, "tank.place"));
        Frames(2);
        Key(KeyCode.Mouse0);
        Assert.Contains("Aquarium placed", Screen);
        Assert.Contains("\nplaced, island 0, at 0.0 1.0 -5.6, yaw 0\n", Run(host, "tank.status"));

        OpenWindow();
        // Picking up from the window closes it and starts placement at once.
        Click("Pick up and move (host)");
        Assert.DoesNotContain("Zen mode", Screen);
        Assert.Contains("Placing the aquarium", Screen);
        Frames(2);
        Key(KeyCode.Mouse0);
        Assert.Contains("Aquarium placed", Screen);
        EngineLoop.Frame();
    }

    [Fact]
    public void TheWindowPutsInFeedsTakesOutCollectsUpgradesAndSwitchesZen()
    {
        using PluginHost host = World();
        Place();
        StandInWorld.Give("Perch");
        OpenWindow();
        Assert.Contains("\nAquarium\nAquarium  0/6 fish   Tray 0.0\nNext attack in 39:59\nAll fed\n[Zen mode is OFF: turn on]\n[Put in: Perch]", Screen);
        // The fish leaves the hand while the window still offers it, so the click is refused; 15
        // frames let the window refresh.
        StandInWorld.Sell();                         // gone from the hand before the window caught up
        Click("Put in: Perch", "not holding a fish");
        StandInWorld.Give("Perch");
        Frames(15);
        Click("Put in: Perch", "Into the tank it goes");
        Assert.Null(StandInWorld.Held);
        Assert.Contains("Aquarium  1/6 fish", Screen);
        Key(KeyCode.Escape);

        // 1.2 tank days make the fish hungry and earn coins, and tank.fill then brings the tank to
        // 6/6.
        Run(host, "tank.tick 1.2");
        Run(host, "tank.fill");
        StandInWorld.Give("Carp");
        OpenWindow();
        // One Carp counts as 8 meals and is used up, leaving every fish fed.
        Assert.Contains("\nTank full\n[Feed: Carp (= 8 meals)]\n[Take a fish out (6)]\n[Collect $3 (team money)]", Screen);
        Click("Feed: Carp (= 8 meals)", "Fed");
        Assert.Contains("\nAll fed\n", Screen);
        Assert.Null(StandInWorld.Held);

        Click("Take a fish out (6)");
        Click("Perch 0.4 kg", "Perch is lying next to you");
        // The fish taken out lies dead within 1.5 m of the player.
        Assert.Contains(Object.FindObjectsByType<Creature>(FindObjectsInactive.Exclude),
            c => c.GetName() == "Perch" && c.IsDead && Vector3.Distance(c.transform.position, StandInWorld.Me.transform.position) < 1.5f);
        Click("Back");
        Click("Collect $3 (team money)", "Collected $3 (your share)");
        // The $3 share brings the player's money to 115.
        Assert.Equal(115, StandInWorld.Money);

        // The window still shows $115, so the $100 click meets a wallet of 65 and is refused.
        MoneyManager.RemoveMoney(50, null);          // spent elsewhere before the window caught up
        Click("Decor (+income): $100 (you have $115)", "not enough coins");
        MoneyManager.AddMoney(13250, null);
        Frames(15);
        // Starting from 65 + 13250 = 13315, every upgrade is bought to max and the wallet ends at
        // 65, so the upgrades cost 13250 in all; the tank holds 5 because one fish was taken out.
        foreach (string upgrade in new[] { "Bigger tank", "Auto-feeder", "Decor (+income)" })
            while (Button(upgrade + ": $") is string label) Click(label, upgrade + " upgraded");
        Assert.Contains("\nBigger tank: max level\nAuto-feeder: max level\nDecor (+income): max level\n", Screen);
        Assert.Contains("Aquarium  5/21 fish", Screen);
        Assert.Equal(65, StandInWorld.Money);

        Click("Zen mode is OFF: turn on", "Zen mode on: no attacks, 10% food and income");
        Assert.Contains("\nZen: no attacks\n", Screen);
        Assert.Contains("\nZen mode is ON (can change in 5:00)\n", Screen);
    }

    [Fact]
    public void OnItsIslandTheTankGetsHungryEarnsAndAnUnfedFishStarves()
    {
        using PluginHost host = World("TankDayRealMinutes = 0.05\nAttackIntervalDays = 100\n");   // a day in 3 s
        Place();
        PutIn("Perch");
        // On island 1 the tank is frozen, so 600 frames later it is still fed and the tray is
        // still empty.
        StandInWorld.Teleport(1);
        Frames(600);
        StandInWorld.Teleport(0);
        string status = Run(host, "tank.status");
        Assert.Contains("Aquarium  1/6 fish   Tray 0.0\nNext attack in", status);
        Assert.Contains("\nAll fed", status);

        // 300 live frames are about 1.7 tank days, enough to be hungry and earning; 300 more pass
        // the 3-day mark, and the fish starves.
        Frames(300);
        status = Run(host, "tank.status");
        Assert.Contains("\n1 hungry: feed me", status);
        Assert.DoesNotContain("Tray 0.0", status);
        Frames(300);
        host.Console("tank.status");
        Assert.Contains("[aquarium] FishDied Perch starved", Screen);
        Assert.Contains("Aquarium  0/6 fish", Screen);
    }

    [Fact]
    public void APunchedOrDefendedAttackIsBeatenOffAndOneWaitedOutOnScheduleTakesTheWeakestFish()
    {
        using PluginHost host = World("TankDayRealMinutes = 0.05\nHungerPerDay = 0\n");   // a day in 3 s
        Place();
        Run(host, "tank.fill");
        Assert.Contains("\nattack started", Run(host, "tank.attack"));
        Assert.Contains("ATTACK! Defend the tank: 0:01", Screen);
        Assert.Equal("fight it: punch or shoot the CREATURE next to the tank (tank.status shows its HP)", Run(host, "tank.defend"));
        BeatOffTheMonster();
        host.Console("tank.status");
        Assert.Contains("[aquarium] AttackEnded   (defeated)\n", Screen);
        Key(KeyCode.Escape);
        Frames(120);
        Assert.False(Monster());

        Frames(400);                                 // the next attack 2 days on, then half a day to wait it out
        host.Console("tank.status");
        Assert.Matches(@"\[aquarium\] AttackStarted  \n\[aquarium\] FishDied Fish \d attack\n\[aquarium\] AttackEnded   \(timed out\)", Screen);
        Assert.Contains("Aquarium  5/6 fish", Screen);
        Key(KeyCode.Escape);
        Frames(5);

        // Reflection sets TankService.Instance.ThreatHookOk to false, so the attack uses a
        // TankThreat object, and tank.defend ends it as defeated.
        var service = typeof(AdapterPlugin).Assembly.GetType("DorlaLix.Adapter.TankService");
        service.GetField("ThreatHookOk").SetValue(service.GetProperty("Instance").GetValue(null), false);   // the creature hook is off
        Run(host, "tank.attack");
        Assert.Single(Object.FindObjectsByType<TankThreat>(FindObjectsInactive.Exclude));
        Assert.Contains("AttackEnded   (defeated)\nthreat defeated", Run(host, "tank.defend"));
        Assert.Equal("no attack running", Run(host, "tank.defend"));
    }

    [Fact]
    public void TheNextMonsterComesAFewSecondsAfterTheBeatenOnesBodyIsGone()
    {
        using PluginHost host = World();
        Place();
        Run(host, "tank.fill");
        Run(host, "tank.attack");
        Frames(240);                                 // it has lived 4 s
        BeatOffTheMonster();
        Frames(100);                                 // the corpse is removed 1.5 s after it died
        Assert.False(Monster());
        // A new attack started right after the corpse goes doesn't spawn at once; 180 frames (3 s)
        // later the monster is there.
        Run(host, "tank.attack");
        Assert.False(Monster());
        Frames(180);
        Assert.True(Monster());
    }

    [Fact]
    public void TheWorldFileKeepsTheTankAndTheWorldsPartsAndAnUnreadableOneMakesItReadOnly()
    {
        using PluginHost host = World();
        Place();
        PutIn("Perch");
        // Sets up every world part the save should carry: the charm, rain, a forced WEBFISHING
        // bite landed with Hook and Land, then a shiny native catch after shiny.next.
        host.Console("shop.give charm");
        host.Console("rain.start 30");
        host.Console("wf.nextbite Fish 1");
        Hook();
        StandInWorld.Land();
        Run(host, "shiny.next");
        Hook();
        StandInWorld.Land();
        Assert.StartsWith("Shiny ", StandInWorld.Held.GetName());
        StandInWorld.Save();

        // The world file is world_*.dorlalix.json under DataDir/DorlaLix/saves, and each checked
        // part should hold exactly one entry.
        string file = Directory.GetFiles(Path.Combine(host.DataDir, "DorlaLix", "saves"), "world_*.dorlalix.json").Single();
        JObject world = JObject.Parse(File.ReadAllText(file));
        Assert.Equal(("htf:Perch", true, 1, 1, 1, 1), ((string)world["Aquarium"]["Fish"][0]["SpeciesId"], (bool)world["Rain"]["Active"],
            world["Journal"]["Entries"].Count(), world["Items"].Count(), world["ShinyNatives"].Count(), world["KeyItems"].Count()));

        StandInWorld.Leave();
        EngineLoop.Frame();
        // Leaving and hosting the same world again reloads all of it, including the shiny fish
        // still in hand.
        StandInWorld.StartHosted("test");
        EngineLoop.Frame();
        Assert.StartsWith("world 'test' (Loaded from world_", host.Console("tank.status"));
        Assert.Contains("\nplaced, island 0", host.Console("tank.status"));
        Assert.Contains("Aquarium  1/6 fish", Screen);
        Assert.StartsWith("1 live, 1 known tags", host.Console("wf.live"));
        Assert.Contains("Player: lure no, charm on", host.Console("shop.status"));
        Assert.StartsWith("raining", host.Console("rain.status"));
        Assert.StartsWith("Shiny ", StandInWorld.Held.GetName());

        StandInWorld.Leave();
        EngineLoop.Frame();
        // Breaking both the file and its .bak leaves no readable copy, so the session is read-only
        // and placing is refused.
        File.WriteAllText(file, "{");
        File.WriteAllText(file + ".bak", "{");
        StandInWorld.StartHosted("test");
        Key(KeyCode.Escape);
        Assert.EndsWith("No copy could be read. The aquarium is read-only this session.", StandInWorld.Chat.Single(l => l.Contains("Aquarium:")));
        Key(KeyCode.P);
        Frames(2);
        Key(KeyCode.Mouse0);
        Assert.Contains("Couldn't place it: the aquarium is read-only this session (its file couldn't be loaded for saving; see the log)", Screen);
    }

    [Fact]
    public void TheTankCheatsRunOnTheHostsLiveTankOnly()
    {
        using PluginHost host = World();
        Assert.Equal("opened", Run(host, "tank.menu"));
        // Before placing, tank.tick refuses because no tank is live on this island.
        Assert.Equal("the aquarium isn't placed on this island (it's frozen)", Run(host, "tank.tick"));
        Place();
        PutIn("Perch");
        // Five debug fish join the Perch to fill the 6 slots, and tank.empty later removes all
        // six.
        Assert.Equal("added 5 (debug fish, nothing taken from you)", Run(host, "tank.fill"));
        Assert.Equal("days must be between 0 and 30", Run(host, "tank.tick 31"));
        // Half a tank day shows as 10:00, because a tank day is 20 real minutes by default.
        Assert.Equal("ran 0.5 day(s) (10:00); 0 event(s)", Run(host, "tank.tick 0.5"));
        Assert.Equal("usage: tank.drip <name>, e.g. tank.drip piranha", Run(host, "tank.drip"));
        Assert.Equal("no How to Fish fish in the tank matches 'fish1'", Run(host, "tank.drip Fish 1"));
        Assert.Equal("Perch is now drip (saved with the next save)", Run(host, "tank.drip perch"));
        Assert.Equal("removed 6 fish", Run(host, "tank.empty"));
        // dev.island takes a main island from 0 to 4, and after the trip to island 2 the tank is
        // frozen again.
        Assert.Equal("usage: dev.island <0-4>", Run(host, "dev.island"));
        Assert.Equal("7 is not a main island", Run(host, "dev.island 7"));
        Assert.Equal("travelling to island 2", Run(host, "dev.island 2"));
        Assert.Equal("the aquarium isn't placed on this island (it's frozen)", Run(host, "tank.tick"));
        Assert.Equal("the aquarium isn't placed on this island", Run(host, "tank.attack"));

        // As a client that isn't the host, every tank cheat and dev.island refuses, and P starts
        // no placement.
        StandInWorld.StartHosted("test", asHost: false);
        EngineLoop.Frame();
        foreach (string line in new[] { "tank.fill", "tank.tick", "tank.empty", "tank.drip perch", "tank.attack", "tank.defend" })
            Assert.Equal("host only (no world)", Run(host, line));
        Assert.Equal("host only", Run(host, "dev.island 1"));
        Assert.Equal("no tank from the host yet (net.status)", Run(host, "tank.status"));
        Assert.Equal("no world", Run(host, "tank.menu"));
        Key(KeyCode.P);
        Frames(2);
        Assert.DoesNotContain("Placing", Screen);
    }

    [Fact]
    public void TheDebugTankTakesFishFeedsPaysSwitchesZenAndChangesItsWater()
    {
        using PluginHost host = World();
        // The aq.* commands act on a debug tank that exists only after aq.spawn and is gone again
        // after aq.clear.
        Assert.Equal("no tank: aq.spawn first", Run(host, "aq.add Fish 1"));
        Assert.Equal("no tank", Run(host, "aq.dump"));
        Assert.Equal("tank placed, capacity 6, tank day = 20 real min", Run(host, "aq.spawn"));
        Assert.Equal("usage: aq.add <id|name> [quality]", Run(host, "aq.add"));
        Assert.Equal("no fish matches 'zzz'", Run(host, "aq.add zzz"));
        Assert.StartsWith("deposited Fish 1 (Radiant) as #1, value ", Run(host, "aq.add Fish 1 radiant"));
        Assert.Equal("added 5", Run(host, "aq.fill"));
        Assert.Contains("fish 6/6", Run(host, "aq.dump"));
        Run(host, "aq.tick 1.2");
        Assert.Equal("used 6 of 6 food units", Run(host, "aq.feed"));
        Assert.Matches(@"^collected [1-9]\d* coins \(debug: not added to your money\)$", Run(host, "aq.collect"));
        Assert.Equal("zen ON", Run(host, "aq.zen"));
        Assert.StartsWith("Zen mode was changed recently: try again in 4:", Run(host, "aq.zen"));
        Assert.StartsWith("usage: aq.water <multiply|additive|alpha> [r g b]", Run(host, "aq.water none"));
        // The water mode and an RGB colour are parsed, and an unknown mode prints the usage line.
        Assert.Equal("water Additive, colour RGBA(0.200, 0.400, 0.900, 0.350)", Run(host, "aq.water additive 0.2 0.4 0.9"));
        Assert.Equal("removed", Run(host, "aq.clear"));
        Assert.Equal("no tank", Run(host, "aq.dump"));
    }
}
