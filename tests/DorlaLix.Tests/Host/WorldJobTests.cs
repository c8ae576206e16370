/*
 * Runs two player-level checks through PluginHost and EngineLoop's frame stepping. The first shows
 * that a key rebound in the config file written by a first start takes effect on the next start.
 * The second shows that an open console blocks the player's input and interaction until Escape.
 */
using System.IO;
using DorlaLix.Adapter;
using UnityEngine;
using Xunit;

namespace DorlaLix.Tests.Host;

/// <summary>Jobs 2 and 34 as a player meets them (job 1 is AdapterStartTests, job 4 ConsoleTests): both plugins loaded by the chainloader into a hosted world.</summary>
[Collection(PluginHostCollection.Name)]
public class WorldJobTests
{
    [Fact]
    public void AKeyEditedInTheFileTheFirstStartWroteIsUsedAfterARestart()
    {
        string cfg;
        // The first host is disposed before the second starts, so the edited config is read by a
        // clean start.
        using (var first = new PluginHost())
        {
            first.StartWorld();
            cfg = File.ReadAllText(first.ConfigPath(AdapterPlugin.Guid));
        }
        using var host = new PluginHost();
        host.Config(AdapterPlugin.Guid, cfg.Replace("PlaceAquarium = P", "PlaceAquarium = K"));
        host.StartWorld();

        Assert.Contains("You're carrying the aquarium: press [K] to place it", EngineLoop.Screen());
        EngineLoop.Press(KeyCode.K);
        EngineLoop.Frame();
        EngineLoop.Frame();
        Assert.Contains("Placing the aquarium", EngineLoop.Screen());
    }

    [Fact]
    public void WhileTheConsoleIsOpenThePlayerCannotUseThings()
    {
        using var host = new PluginHost();
        host.StartWorld();

        EngineLoop.Press(KeyCode.F8);
        EngineLoop.Frame();
        Assert.True(StandInWorld.Me.BlockInputs);
        Assert.False(StandInWorld.LookAt("Worm Shop"));
        EngineLoop.Press(KeyCode.Escape);
        EngineLoop.Frame();
        Assert.False(StandInWorld.Me.BlockInputs);
        Assert.True(StandInWorld.LookAt("Worm Shop"));
    }
}
