/*
 * Tests the journal that keeps each player's catches in a file under the data folder. One test
 * writes catches and reads them back with a second JournalService, as a later start would; the
 * other checks that a file that can't be read stays as it is when a catch comes in.
 */
using System.IO;
using DorlaLix.Core;
using DorlaLix.Data;
using DorlaLix.Runtime;
using Xunit;

namespace DorlaLix.Tests.Runtime;

[Collection(PluginHostCollection.Name)]
public class JournalServiceTests
{
    [Fact]
    public void CatchesAreSavedToThePlayersFileAndReadBack()
    {
        using var host = new PluginHost();
        host.Start();
        JournalService journal = PluginHost.Mod.Journal;

        // RecordLocal returns true only for the first catch of a species.
        Assert.True(journal.RecordLocal("wf:lake_trout", 2f, Quality.Shining, "Isle", "Worm", shiny: true));
        Assert.False(journal.RecordLocal("wf:lake_trout", 3f, Quality.Normal, "Isle", "Worm"));
        // The file name comes from the player's Steam id, under DorlaLix/saves in the data folder.
        Assert.Equal(Path.Combine(host.DataDir, "DorlaLix", "saves", WorldSidecar.JournalFileName(Identity.SteamId)), journal.Path);

        var again = new JournalService();
        again.Load();
        JournalEntry trout = again.Journal.Entries["wf:lake_trout"];
        // Two catches merge into one entry: count 2, the heavier 3 kg, Shining kept over the later
        // Normal, one shiny and the first catch's island.
        Assert.Equal((2, 3f, Quality.Shining, 1, "Isle"), (trout.Count, trout.BestWeightKg, trout.BestQuality, trout.ShinyCount, trout.FirstIsland));
        Assert.StartsWith("Loaded from ", again.Status);
        Assert.EndsWith(", 1 species", again.Status);
    }

    [Fact]
    public void ADamagedJournalIsNotOverwrittenByTheNextCatch()
    {
        using var host = new PluginHost();
        host.Start();
        string path = Path.Combine(Identity.SavesDir, WorldSidecar.JournalFileName(Identity.SteamId));
        // A file cut off in the middle, as after a crash during a write.
        File.WriteAllText(path, "{ \"Entries\": ");

        JournalService journal = PluginHost.Mod.Journal;
        journal.RecordLocal("wf:lake_trout", 2f, Quality.Normal, "Isle", "Worm");
        Assert.False(journal.CanSave);
        Assert.StartsWith("Unreadable", journal.Status);
        // The damaged file is left byte for byte, so whatever it held can still be saved by hand.
        Assert.Equal("{ \"Entries\": ", File.ReadAllText(path));
    }
}
