/*
 * Round-trips sidecar files through SidecarStore in a private temp directory that Dispose deletes.
 * Load reports a status together with CanSave and Problem. The statuses are Fresh with a new value
 * when no file exists, Loaded, and Recovered from the backup copy when the main file is damaged.
 * Unreadable and Unsupported are read-only and cover the cases where no copy parses or the schema
 * is newer; they still return a fresh value.
 */
using System;
using System.IO;
using DorlaLix.Core;
using DorlaLix.Data;
using Xunit;

namespace DorlaLix.Tests.Core;

public class SidecarStoreTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly string _path;
    readonly SidecarKind<Journal> _kind = Sidecars.PlayerJournal(7);

    public SidecarStoreTests()
    {
        Directory.CreateDirectory(_dir);
        // The path uses the journal file name for owner 7, matching the kind built from
        // Sidecars.PlayerJournal(7).
        _path = Path.Combine(_dir, WorldSidecar.JournalFileName(7));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    void SaveACatch()
    {
        var j = Journal.ForPlayer(7);
        j.Record(new CatchEvent { SpeciesId = "wf:trout", WeightKg = 1f, HookerId = 7 }, DateTime.UtcNow);
        SidecarStore.Save(_path, j, _kind);
    }

    [Fact]
    public void NoFileStartsFresh()
    {
        var r = SidecarStore.Load(_path, _kind);
        Assert.Equal((LoadStatus.Fresh, true, null), (r.Status, r.CanSave, r.Problem));
        Assert.Equal("7", r.Value.OwnerId);
    }

    [Fact]
    public void ASavedWorldLoadsBackAndABrokenOneIsNotSaved()
    {
        var kind = Sidecars.World("w1", "1.0", new AquariumConfig());
        var world = kind.Fresh();
        // Wrapping world.Aquarium makes the deposit land in the world value that is saved.
        new Aquarium(null, world.Aquarium).TryDeposit("wf:trout", 2f, Quality.Alpha, 7, "Ann", 40, out _, out _);
        world.Items.Add(new WfItemTag { SpeciesId = "wf:trout", ItemId = 3, WeightKg = 2f, WeightMultiplier = 1.5f });
        world.Rain.Active = true;
        SidecarStore.Save(_path, world, kind);
        world.Aquarium = null;
        // Saving a world with no aquarium throws, and the earlier good file is what loads below.
        Assert.Throws<InvalidOperationException>(() => SidecarStore.Save(_path, world, kind));
        var r = SidecarStore.Load(_path, kind);
        Assert.Equal((LoadStatus.Loaded, true, null), (r.Status, r.CanSave, r.Problem));
        Assert.Equal(("wf:trout", 1.5f, true), (r.Value.Aquarium.Fish[0].SpeciesId, r.Value.Items[0].WeightMultiplier, r.Value.Rain.Active));
    }

    [Fact]
    public void ADamagedFileIsRecoveredFromTheBackup()
    {
        SaveACatch();
        File.WriteAllText(_path, "{ broken");
        var r = SidecarStore.Load(_path, _kind);
        Assert.Equal((LoadStatus.Recovered, true), (r.Status, r.CanSave));
        Assert.NotNull(r.Problem);
        Assert.Equal(1, r.Value.CaughtCount);
    }

    [Fact]
    public void AnUnreadableOrNewerFileStaysReadOnly()
    {
        SaveACatch();
        // Every file in the directory, the backup included, is broken here.
        foreach (string f in Directory.GetFiles(_dir)) File.WriteAllText(f, "{ broken");
        var r = SidecarStore.Load(_path, _kind);
        Assert.Equal((LoadStatus.Unreadable, false), (r.Status, r.CanSave));
        Assert.NotNull(r.Problem);
        Assert.Equal("7", r.Value.OwnerId);

        var newer = Journal.ForPlayer(7);
        newer.Schema = Journal.CurrentSchema + 1;
        File.WriteAllText(_path, JsonFile.ToJson(newer));
        r = SidecarStore.Load(_path, _kind);
        Assert.Equal((LoadStatus.Unsupported, false), (r.Status, r.CanSave));
    }
}
