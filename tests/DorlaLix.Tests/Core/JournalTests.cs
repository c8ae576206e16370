/*
 * Checks Journal.Record on a player journal and on a world journal. Record returns true only for a
 * species' first catch, while every counted catch updates the count and the best values.
 */
using System;
using DorlaLix.Core;
using DorlaLix.Data;
using Xunit;

namespace DorlaLix.Tests.Core;

public class JournalTests
{
    static readonly DateTime When = new(2024, 3, 5, 14, 7, 9, DateTimeKind.Utc);

    static CatchEvent Catch(ulong hooker, float kg, Quality q, bool shiny = false) => new CatchEvent
    {
        SpeciesId = "wf:trout", WeightKg = kg, Quality = q, HookerId = hooker, HookerName = "P" + hooker,
        Island = "Isle", Bait = "Worm", Shiny = shiny,
    };

    [Fact]
    public void FirstCatchIsCreditedOnceAndTheBestIsKept()
    {
        var j = Journal.ForPlayer(7);
        Assert.True(j.Record(Catch(7, 2f, Quality.Opulent), When));
        Assert.False(j.Record(Catch(7, 5f, Quality.Shining, shiny: true), When.AddDays(1)));
        var e = j.Entries["wf:trout"];
        // The second catch is heavier, so the best weight moves to 5, but the best quality stays
        // Opulent and the first-catch fields keep the first day.
        Assert.Equal((2, 5f, Quality.Opulent, 1), (e.Count, e.BestWeightKg, e.BestQuality, e.ShinyCount));
        Assert.Equal(("2024-03-05T14:07:09Z", "Isle", "Worm"), (e.FirstCatchUtc, e.FirstIsland, e.FirstBait));
        Assert.Equal(1, j.CaughtCount);
    }

    [Fact]
    public void APlayerJournalSkipsACatchSomeoneElseHooked()
    {
        var mine = Journal.ForPlayer(7);
        Assert.False(mine.Record(Catch(8, 1f, Quality.Normal), When));
        Assert.Empty(mine.Entries);
        var world = Journal.ForWorld("w");
        // A world journal counts catches from any player and credits the first one, P8, as first
        // catcher.
        Assert.True(world.Record(Catch(8, 1f, Quality.Normal), When));
        Assert.False(world.Record(Catch(7, 1f, Quality.Normal), When));
        var e = world.Entries["wf:trout"];
        Assert.Equal((2, 8UL, "P8"), (e.Count, e.FirstCatcherId, e.FirstCatcherName));
    }
}
