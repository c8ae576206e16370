using DorlaLix.Runtime;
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

        Assert.StartsWith("that's a cheat/test command: set [Debug] Commands = true in BepInEx\\config\\com.dorlalix.mod.cfg",
            host.Console("wf.catch trout"));
        Assert.StartsWith("unknown command; try 'help'", host.Console("fish.now"));
        string help = host.Console("help");
        Assert.Contains("wf.list ", help);
        Assert.DoesNotContain("wf.catch", help);

        host.Config(Plugin.Guid, "[Debug]\nCommands = true\n");
        host.Start();
        Assert.Contains("wf.catch     DEBUG: <id|name> [quality] [kg] record a catch in your journal", host.Console("help"));
        Assert.StartsWith("NEW! Rainbow Trout", host.Console("WF.CATCH trout"));
    }
}
