/*
 * Plays shiny creatures and the two shop items through PluginHost: console commands, simulated key
 * presses, stand interactions and chat checks. Start loads one WEBFISHING fish with a config that
 * makes shiny rolls all-or-nothing and gives the player a rod. Rejoin leaves and restarts the
 * world, so the tests can check what comes back from a save and what a guest is refused. The tests
 * cover shiny.next and shiny.held, buying at the stands, switching with L and Ctrl+L, and the shop
 * commands that report positions and grant items.
 */
using System.Linq;
using DorlaLix.Runtime;
using UnityEngine;
using Xunit;
using static DorlaLix.Tests.PluginHost;

namespace DorlaLix.Tests.Jobs;

/// <summary>Jobs 14 to 17 as a player meets them: shiny How to Fish creatures, and the shop's Web Fishing Lure and Shiny Charm.</summary>
[Collection(PluginHostCollection.Name)]
public class ShinyShopJobTests
{
    /// <summary>Cheats on; a bite is WEBFISHING only when forced or lured, and shiny only with the charm on (then always).</summary>
    const string Cfg = "[Debug]\nCommands = true\n\n[MappingConfig]\nWfCatchShare = 0\nShinyChance = 0\nShinyCharmChance = 1\nShinyCharmPrice = 100\n";

    static PluginHost Start()
    {
        // The caller disposes the returned host; it is not disposed here.
        var host = new PluginHost();
        host.WriteCache(PluginHost.Fish("wf:bluegill", "Bluegill"));
        host.Config(Plugin.Guid, Cfg);
        host.StartWorld();
        StandInWorld.Give("Fishing Rod");
        return host;
    }

    static string LastChat => StandInWorld.Chat[^1];

    /// <summary>Leaves the world and starts it again a frame later (the game loads in between), hosted or as a guest.</summary>
    static void Rejoin(bool asHost = true)
    {
        StandInWorld.Leave();
        EngineLoop.Frame();
        // Passing asHost false rejoins as a guest, which the host-only replies below depend on.
        StandInWorld.StartHosted("test", asHost);
        EngineLoop.Frame();
    }

    [Fact]
    public void ANativeBiteAndTheHeldCreatureTurnShinyAndComeBackShinyFromTheSave()
    {
        using var host = Start();
        // Nothing is held yet, so shiny.held refuses.
        Assert.Equal("hold a How to Fish creature first", host.Console("shiny.held"));
        Assert.Equal("the next How to Fish bite, TNT fish or boss will be shiny", host.Console("shiny.next"));
        // WfCatchShare is 0 and no lure is held, so this is a native bite, made shiny by
        // shiny.next.
        Item hooked = Hook();
        Assert.StartsWith("Shiny ", hooked.GetName());
        Assert.True(ShinyLook.Is(hooked.gameObject));
        // Substring(6) drops "Shiny " to get the plain name that the chat line uses.
        Assert.Contains($"<b><color=#fff6a0>A SHINY {hooked.GetName().Substring(6)} is on the line!", LastChat);
        StandInWorld.Land();
        // The given Perch becomes the held creature that shiny.held turns shiny.
        StandInWorld.Give("Perch");
        Assert.Equal("Shiny Perch is shiny now", host.Console("shiny.held"));

        StandInWorld.Save();
        Rejoin();
        // The hooked fish and the Perch must both load back shiny; FindObjectsInactive.Include
        // counts inactive objects too.
        Assert.Equal(2, Object.FindObjectsByType<Creature>(FindObjectsInactive.Include).Count(c => c.GetName().StartsWith("Shiny ")));

        host.Console("wf.nextbite any");
        // Hooks again and again until a Bluegill comes up, with no limit on the number of tries.
        while (!Hook().GetName().EndsWith("Bluegill")) { }
        StandInWorld.Land();
        // Holding a WEBFISHING fish, shiny.held points to the wf.nextbite shiny route instead.
        Assert.Equal("that's a WEBFISHING fish (use wf.nextbite <name> shiny)", host.Console("shiny.held"));
        Rejoin(asHost: false);
        Assert.Equal("host only", host.Console("shiny.next"));
    }

    [Fact]
    public void AtAStandThePlayerSeesThePriceAndBuysWithTheHostsMoney()
    {
        using var host = Start();
        // The lure stand is on island 4, as shop.status reports later; 150 frames pass before
        // looking at it.
        StandInWorld.Teleport(4);
        Frames(150);
        Assert.True(StandInWorld.LookAt("Web Fishing Lure"));
        Assert.Equal("Web Fishing Lure\n$1000 [E]", StandInWorld.Prompt);
        StandInWorld.Interact();
        // The player cannot pay $1000, so the purchase is refused and the price is given.
        Assert.EndsWith("Couldn't buy the Web Fishing Lure: it costs $1000", LastChat);

        StandInWorld.Teleport(0);
        Frames(150);
        StandInWorld.LookAt("Shiny Charm");
        // The $100 is ShinyCharmPrice from Cfg.
        Assert.Equal("Shiny Charm\n$100 [E]", StandInWorld.Prompt);
        StandInWorld.Interact();
        Assert.Contains("You bought the Shiny Charm!", LastChat);
        // Paying 100 leaves a balance of 0.
        Assert.Equal(0, StandInWorld.Money);
        // Looking at another counter and back makes the prompt show the owned state.
        StandInWorld.LookAt("Worm Shop");
        StandInWorld.LookAt("Shiny Charm");
        Assert.Equal("Shiny Charm (yours)\n[Ctrl+L] switch off [E]", StandInWorld.Prompt);
        // Using the stand for a charm already owned switches it off and costs nothing.
        StandInWorld.Interact();
        Assert.EndsWith("Shiny Charm <b>off</b>.", LastChat);
        Assert.Equal(0, StandInWorld.Money);
    }

    [Fact]
    public void LAndCtrlLSwitchTheLureAndTheCharmAndWhatTheyDo()
    {
        using var host = Start();
        host.Console("shop.give lure");
        host.Console("shop.give charm");
        EngineLoop.Press(KeyCode.Escape);
        Frames(2);
        Assert.Contains("Web Fishing Lure: on  [L]", EngineLoop.Screen());
        // With the lure on, the bite is WEBFISHING, and ShinyCharmChance 1 with the charm on makes
        // it shiny; a quality word may sit between.
        Item wf = Hook();
        Assert.Matches("^Shiny .*Bluegill$", wf.GetName());
        StandInWorld.Land();

        EngineLoop.Press(KeyCode.L);
        Frames(2);
        Assert.EndsWith("Web Fishing Lure <b>off</b>.", LastChat);
        Assert.DoesNotContain("Web Fishing Lure: on", EngineLoop.Screen());
        Assert.Contains("Shiny Charm: on  [Ctrl+L]", EngineLoop.Screen());
        // With the lure off, the fish is native but still shiny while the charm is on.
        Assert.Matches("^Shiny (Perch|Carp|Trout|Crayfish)$", Hook().GetName());
        StandInWorld.Land();

        EngineLoop.Press(KeyCode.L, ctrl: true);
        Frames(2);
        Assert.EndsWith("Shiny Charm <b>off</b>.", LastChat);
        Assert.DoesNotContain("Shiny Charm: on", EngineLoop.Screen());
        // With both off, a plain Worm bite is not shiny because ShinyChance is 0.
        Assert.DoesNotContain("Shiny", StandInWorld.Bite("Worm").GetName());
    }

    [Fact]
    public void TheShopCommandsReportStageAndGrant()
    {
        using var host = Start();
        Assert.Equal("usage: shop.give <lure|charm|none>", host.Console("shop.give"));
        Assert.Equal("you have the Web Fishing Lure (on; L switches it)", host.Console("shop.give lure"));
        Assert.Equal("taken back", host.Console("shop.give none"));
        StandInWorld.Teleport(2);
        Frames(2);
        // Each item is reported as a distance and a lowercase word.
        Assert.Matches("^Web Fishing Lure: \\d+ m [a-z-]+; Shiny Charm: \\d+ m [a-z-]+$", host.Console("shop.here"));
        string status = host.Console("shop.status");
        Assert.Matches("Web Fishing Lure: island 4 for \\$1000, stand \\d+ m", status);
        Assert.Contains("\nyou are on island 2\n  Player: lure no, charm no", status);
        string list = host.Console("shop.list");
        Assert.StartsWith("island 2: 2 counters", list);
        Assert.Contains("\n* Minnow Shop [BaitPurchasable], ", list);
        Assert.Contains("\nNPC (the Shiny Charm stand goes behind it): Shopkeeper, ", list);

        StandInWorld.Leave();
        EngineLoop.Frame();
        // With no world loaded, shop.list asks for a main island.
        Assert.Equal("stand on a main island", host.Console("shop.list"));
        Rejoin(asHost: false);
        // A guest gets the host-only reply instead of the item.
        Assert.Equal("host only (load a world)", host.Console("shop.give lure"));
    }
}
