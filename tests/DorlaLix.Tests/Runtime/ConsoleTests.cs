/*
 * Drives the F8 console through the test host: which commands the [Debug] Commands setting
 * unlocks, and how keys typed into the engine loop reach the console. Each key press or typed
 * character only takes effect on the next EngineLoop.Frame, so every input is followed by one.
 */
using DorlaLix.Runtime;
using UnityEngine;
using Xunit;

namespace DorlaLix.Tests.Runtime;

[Collection(PluginHostCollection.Name)]
public class ConsoleTests
{
    [Fact]
    public void CheatCommandsAreRefusedAndHiddenUntilTheConfigAllowsThem()
    {
        using var host = new PluginHost();
        host.WriteCache(PluginHost.Fish("wf:lake_trout", "Rainbow Trout"));
        host.Start();

        // With cheats off, a cheat command gives a hint that names the setting and the config file
        // instead of running.
        Assert.StartsWith("that's a cheat/test command: set [Debug] Commands = true in BepInEx\\config\\com.dorlalix.mod.cfg",
            host.Console("wf.catch trout"));
        // This command doesn't even show up as known while cheats are off, and help below leaves
        // out cheat commands.
        Assert.StartsWith("unknown command; try 'help'", host.Console("fish.now"));
        string help = host.Console("help");
        // The space after the name makes sure wf.list shows up as a help entry.
        Assert.Contains("wf.list ", help);
        Assert.DoesNotContain("wf.catch", help);

        host.Config(Plugin.Guid, "[Debug]\nCommands = true\n");
        // Starting again in the same host reloads the plugin with the new file, so the cheats come
        // on without a new host.
        host.Start();
        Assert.Contains("wf.catch     DEBUG: <id|name> [quality] [kg] record a catch in your journal", host.Console("help"));
        // Command names match without regard to case, and "trout" finds Rainbow Trout by part of
        // its name.
        Assert.StartsWith("NEW! Rainbow Trout", host.Console("WF.CATCH trout"));
    }

    [Fact]
    public void ALineTypedIntoTheOpenConsoleRunsOnEnterAndItsKeyIsIgnoredRightAfterAToggle()
    {
        using var host = new PluginHost();
        host.Start();
        DebugConsole console = PluginHost.Mod.Console;
        EngineLoop.Press(console.ToggleKey);
        EngineLoop.Frame();
        EngineLoop.Press(console.ToggleKey);    // key repeat: within 5 frames of opening
        EngineLoop.Frame();
        Assert.True(console.Open);

        foreach (char c in "report")
        {
            // One character per frame, as a player types; until Return the line only shows after
            // "input: " and isn't echoed.
            EngineLoop.Type(c.ToString());
            EngineLoop.Frame();
        }
        Assert.Contains("\ninput: report", EngineLoop.Screen());
        Assert.DoesNotContain("> report", EngineLoop.Screen());
        EngineLoop.Press(KeyCode.Return);
        EngineLoop.Frame();
        // Return echoes the line with "> " and prints its output ("config ..." from report), and
        // clears the input line.
        Assert.Contains("> report\nconfig ", EngineLoop.Screen());
        Assert.DoesNotContain("input: report", EngineLoop.Screen());

        // Eight frames have run since the console opened, so this press is no longer taken as key
        // repeat and closes it.
        EngineLoop.Press(console.ToggleKey);
        EngineLoop.Frame();
        Assert.False(console.Open);
    }
}
