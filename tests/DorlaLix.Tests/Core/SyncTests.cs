/*
 * Checks host-to-client aquarium sync. AqBroadcaster turns host state into snapshots and deltas,
 * Wire round-trips each one through MessageCodec, and AqMirror applies them; matching hashes prove
 * that the mirror equals the host. The constructor leaves every test with one fish and a mirror in
 * sync from a first snapshot.
 */
using DorlaLix.Core;
using DorlaLix.Data;
using Xunit;

namespace DorlaLix.Tests.Core;

public class SyncTests
{
    readonly AquariumConfig _cfg = new();
    readonly Aquarium _tank;
    readonly AqBroadcaster _caster = new();
    readonly AqMirror _mirror = new();

    public SyncTests()
    {
        _tank = new Aquarium(_cfg);
        Deposit("wf:trout");
        Assert.True(_mirror.ShouldAskForSnapshot(0));
        _mirror.OnSnapshot(Wire<AqSnapshot>(_caster.SnapshotFor(_tank.State, _cfg)));
        Assert.True(_mirror.InSync);
    }

    long Deposit(string species)
    {
        _tank.TryDeposit(species, 2f, Quality.Shining, 1, "Ann", 40, out long uid, out _);
        return uid;
    }

    static T Wire<T>(IMessage m) where T : class, IMessage
    {
        var back = MessageCodec.Decode(MessageCodec.Encode(m), out string error);
        Assert.Null(error);
        return Assert.IsType<T>(back);
    }

    [Fact]
    public void MirrorFollowsTheHostDeltaByDelta()
    {
        long first = _tank.State.Fish[0].Uid;
        Deposit("wf:bass");
        _tank.Remove(first);
        _caster.AddEvents(_tank.ForceAttack());
        _tank.Advance(0.1);
        // One delta at time 1 carries the deposit, the removal and the attack event queued through
        // AddEvents.
        _mirror.OnDelta(Wire<AqDelta>(_caster.Tick(_tank.State, 1)));
        Assert.True(_mirror.InSync);
        Assert.Equal(_tank.Hash(), AquariumSync.HashOf(_mirror.State));
        Assert.Equal("wf:bass", Assert.Single(_mirror.State.Fish).SpeciesId);
        Assert.Equal(AqEventKind.AttackStarted, Assert.Single(_mirror.TakeEvents()).Kind);
        Assert.Null(_caster.Tick(_tank.State, 5));   // nothing new to send
    }

    [Fact]
    public void AMissedDeltaMakesTheMirrorAskForASnapshot()
    {
        Deposit("wf:bass");
        _caster.Tick(_tank.State, 1);   // lost on the way
        Deposit("wf:carp");
        // The delta from time 1 was dropped, so this one's base doesn't match the mirror and it is
        // rejected.
        _mirror.OnDelta(Wire<AqDelta>(_caster.Tick(_tank.State, 2)));
        Assert.False(_mirror.InSync);
        Assert.StartsWith("delta base", _mirror.LastProblem);
        // After a rejection the mirror asks for a snapshot at once, then waits before asking
        // again.
        Assert.True(_mirror.ShouldAskForSnapshot(3));   // at once, not after the retry wait
        Assert.False(_mirror.ShouldAskForSnapshot(5));
        _mirror.OnSnapshot(Wire<AqSnapshot>(_caster.SnapshotFor(_tank.State, _cfg)));
        Assert.True(_mirror.InSync);
        Assert.Equal(_tank.Hash(), AquariumSync.HashOf(_mirror.State));
    }
}
