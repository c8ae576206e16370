/*
 * Uses SpriteCache alone, without starting the plugin: the PluginHost constructor points the data
 * folder at the test's own, and WriteCache puts the catalog and one 8×4 frame picture per fish
 * there. The tests cover lookups by id or name, frames and shiny negatives, errors on a missing or
 * broken catalog, and a missing picture counted in the report.
 */
using System.IO;
using DorlaLix.Data;
using DorlaLix.Runtime;
using UnityEngine;
using Xunit;

namespace DorlaLix.Tests.Runtime;

[Collection(PluginHostCollection.Name)]
public class SpriteCacheTests
{
    [Fact]
    public void TheCacheLoadsTheExtractedFishAndFindsThemByIdOrName()
    {
        using var host = new PluginHost();
        host.WriteCache(PluginHost.Fish("wf:lake_trout", "Rainbow Trout"), PluginHost.Fish("wf:ocean_tuna", "Bluefin Tuna", WfPool.Saltwater, 150f));
        var cache = new SpriteCache();

        Assert.True(cache.Load(new MappingConfig()));
        // Every frame picture exists here, and the test expects Preload to return 0.
        Assert.Equal(0, cache.Preload());
        Assert.Equal("4242", cache.Catalog.SteamBuildId);
        Assert.Equal("wf:lake_trout", cache.Find("wf:lake_trout").Id);
        // A fish is found by its full id, its id without "wf:", its whole name in any case or one
        // word of its name; "carp" matches none.
        Assert.Equal("wf:lake_trout", cache.Find("lake_trout").Id);
        Assert.Equal("wf:ocean_tuna", cache.Find("BLUEFIN tuna").Id);
        Assert.Equal("wf:ocean_tuna", cache.Find("tuna").Id);
        Assert.Null(cache.Find("carp"));
        Texture2D frame = cache.Frame(cache.Find("tuna"), 0);
        // The frame has the 8×4 size WriteCache gives each sprite.
        Assert.Equal((8, 4), (frame.width, frame.height));
        Assert.NotNull(cache.FrameMesh(cache.Find("tuna"), 0));
    }

    [Fact]
    public void AShinyFrameIsTheNegativeOfThePicture()
    {
        using var host = new PluginHost();
        host.WriteCache(PluginHost.Fish("wf:lake_trout", "Rainbow Trout"));
        var cache = new SpriteCache();
        cache.Load(new MappingConfig());
        FishDef trout = cache.Find("trout");

        // Index 8 + 1 is column 1 of row 1 in the 8-wide frame, a pixel of the opaque body.
        Color32 plain = cache.Frame(trout, 0).GetPixels32()[8 + 1], negative = cache.Frame(trout, 0, negative: true).GetPixels32()[8 + 1];
        Assert.Equal((40, 120, 200, 255), (plain.r, plain.g, plain.b, plain.a));
        // Each colour channel becomes 255 minus itself (40 to 215, 120 to 135, 200 to 55) and
        // alpha stays 255.
        Assert.Equal((215, 135, 55, 255), (negative.r, negative.g, negative.b, negative.a));
    }

    [Fact]
    public void AMissingOrBrokenCacheSaysWhatIsWrong()
    {
        using var host = new PluginHost();
        var cache = new SpriteCache();
        // The cache folder is empty until WriteCache below, so this Load has nothing to read.
        Assert.False(cache.Load(new MappingConfig()));
        Assert.Equal("no WEBFISHING cache yet (run the extractor)", cache.Error);

        host.WriteCache(PluginHost.Fish("wf:lake_trout", "Rainbow Trout"));
        // The catalog is replaced by JSON cut off in the middle, while the pictures stay.
        File.WriteAllText(Path.Combine(host.CacheDir, "fishdefs.wf.json"), "{ \"Fish\": [ broken");
        Assert.False(cache.Load(new MappingConfig()));
        Assert.StartsWith("cache unreadable: ", cache.Error);
        Assert.False(cache.Loaded);
    }

    [Fact]
    public void AFramePictureThatIsMissingIsCountedInTheReport()
    {
        using var host = new PluginHost();
        host.WriteCache(PluginHost.Fish("wf:lake_trout", "Rainbow Trout"), PluginHost.Fish("wf:ocean_tuna", "Bluefin Tuna"));
        // The tuna's only frame is gone, so one texture fails to load.
        File.Delete(Path.Combine(host.CacheDir, "fish", "ocean_tuna_0.png"));
        host.Start();

        Assert.Matches("cache    2 fish, fishDefHash .*, 1 textures FAILED", host.Console("report"));
    }
}
