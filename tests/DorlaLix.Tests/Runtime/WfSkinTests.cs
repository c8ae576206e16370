/*
 * Attaches fish skins to a plain cube that stands for a creature's body, and checks that tagging
 * it again replaces the skin rather than adding one. Frames run between attaches so that anything
 * removed is gone before the skins are counted.
 */
using System.Linq;
using DorlaLix.Data;
using DorlaLix.Runtime;
using UnityEngine;
using Xunit;

namespace DorlaLix.Tests.Runtime;

[Collection(PluginHostCollection.Name)]
public class WfSkinTests
{
    [Fact]
    public void ACreatureIsDressedAsItsFishOnceHoweverOftenItIsTagged()
    {
        using var host = new PluginHost();
        host.WriteCache(PluginHost.Fish("wf:lake_trout", "Rainbow Trout"), PluginHost.Fish("wf:ocean_tuna", "Bluefin Tuna"));
        var cache = new SpriteCache();
        cache.Load(new MappingConfig());
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Layer 9 and an odd position make it possible to tell whether the skin copies them from
        // the body.
        body.layer = 9;
        body.transform.position = new Vector3(1f, 2f, 3f);

        WfSkin.Attach(body, cache, cache.Find("trout"), Quality.Radiant, 1f, false);
        // The second attach, with another fish and shiny on, comes before any frame has run.
        WfSkin.Attach(body, cache, cache.Find("tuna"), Quality.Normal, 1f, true);
        EngineLoop.Frame();
        WfSkin.Attach(body, cache, cache.Find("tuna"), Quality.Normal, 1f, true);
        EngineLoop.Frame();

        SpriteFish skin = body.GetComponentsInChildren<SpriteFish>().Single();
        // The one skin left is from the last attach: the tuna, shiny, on the body's layer.
        Assert.Equal(("wf:ocean_tuna", true, 9), (skin.Def.Id, skin.Shiny, skin.gameObject.layer));
        Assert.Equal(new Vector3(1f, 2f, 3f), skin.transform.position);
        // The body's own mesh is hidden, so only the skin shows.
        Assert.False(body.GetComponent<MeshRenderer>().enabled);
        Assert.True(skin.GetComponent<MeshRenderer>().enabled);
    }
}
