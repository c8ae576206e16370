/*
 * RainScheduler works on a RainState the caller owns. Update(now) returns true only on the call
 * that flips rain on or off, times are in seconds, and NextChangeAt holds the next flip.
 */
using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Tests.Core;

public class RainSchedulerTests
{
    [Fact]
    public void AFreshWorldWaitsAGapThenRainsForAShowerThenStops()
    {
        var state = new RainState();
        var rain = new RainScheduler(new RainConfig { MeanMinutesBetween = 600f, MeanMinutesRaining = 1f }, state);
        Assert.False(rain.Update(100));
        Assert.True(state.NextChangeAt > 100 + 600, "a fresh world starts dry for about a gap");
        double start = state.NextChangeAt;
        Assert.False(rain.Update(start - 1));
        Assert.True(rain.Update(start));
        Assert.False(rain.Update(start));   // one change is reported once
        Assert.True(rain.Raining);
        double stop = state.NextChangeAt;
        Assert.InRange(stop - start, 1, 600);   // a shower lasts about a minute
        var msg = rain.Message(start + 10);
        Assert.True(msg.Active);
        Assert.Equal(stop - start - 10, msg.SecondsLeft, 0.01);
        Assert.Equal(stop, state.NextChangeAt);
        // Long after the stop, the next dry gap is counted from the late call, not from the stop
        // time.
        Assert.True(rain.Update(stop + 5000));
        Assert.False(rain.Raining);
        Assert.True(state.NextChangeAt > stop + 5000 + 600);
    }

    [Fact]
    public void WhatTheDebugCommandsWriteIntoTheStateRules()
    {
        var state = new RainState();
        var rain = new RainScheduler(new RainConfig(), state);
        rain.Update(100);
        // Values written straight into the state take effect at once, because Raining and Update
        // read them back from the state.
        state.Active = true;
        state.NextChangeAt = 400;
        Assert.True(rain.Raining);
        Assert.False(rain.Update(399));
        Assert.True(rain.Update(400));
        Assert.False(rain.Raining);
    }
}
