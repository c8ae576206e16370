/*
 * Runs the aquarium's debug commands on a tank holding one trout and watches what they put in the
 * scene frame by frame. TankWithATrout builds the host, unlocks the cheat commands, spawns the
 * tank and deposits the trout, then returns the host for the test's using to dispose. Seconds
 * turns a time into frames at 60 per second, so the checks on movement and removal run on frame
 * counts.
 */
using System.Linq;
using DorlaLix.Data;
using DorlaLix.Runtime;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DorlaLix.Tests.Runtime;

[Collection(PluginHostCollection.Name)]
public class DebugTankTests
{
    static PluginHost TankWithATrout()
    {
        var host = new PluginHost();
        // The Void Fish (Misc pool, 300 cm) is cached beside the trout but never deposited.
        host.WriteCache(PluginHost.Fish("wf:lake_trout", "Rainbow Trout"), PluginHost.Fish("wf:void_voidfish", "Void Fish", WfPool.Misc, 300f));
        host.Config(Plugin.Guid, "[Debug]\nCommands = true\n");
        host.Start();
        // A camera tagged MainCamera is in the scene before aq.spawn runs.
        new GameObject("Main Camera", typeof(Camera)).tag = "MainCamera";
        Assert.StartsWith("tank placed", host.Console("aq.spawn"));
        Assert.StartsWith("deposited Rainbow Trout", host.Console("aq.add trout"));
        return host;
    }

    static void Seconds(float seconds)
    {
        // 60 frames per second: Seconds(4f) runs 240 frames.
        for (int i = 0; i < seconds * 60; i++) EngineLoop.Frame();
    }

    [Fact]
    public void TheStandInThreatRamsTheGlassFromOutsideAndLeavesWhenDefeated()
    {
        using PluginHost host = TankWithATrout();
        Assert.Contains("\nattack started", host.Console("aq.attack"));
        TankThreat threat = Object.FindObjectsByType<TankThreat>(FindObjectsInactive.Exclude).Single();
        // The threat is found as the tank's child, so the tank is read from its parent.
        TankView tank = threat.transform.parent.GetComponent<TankView>();

        Material water = tank.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "Water").sharedMaterial;
        float reddest = 0f;
        for (int i = 0; i < 600; i++)
        {
            EngineLoop.Frame();
            // The threat's position is taken in the tank's local space, so the glass check is a
            // simple box test against half the outer size.
            Vector3 local = tank.transform.InverseTransformPoint(threat.transform.position), half = tank.OuterSize / 2f;
            // Outside means beyond the glass on x or on z; being inside on both at once fails.
            Assert.True(Mathf.Abs(local.x) > half.x || Mathf.Abs(local.z) > half.z, "the threat got inside the glass");
            // A ram flashes the water red, so the highest red channel seen over the 600 frames (10
            // seconds) shows whether one happened.
            reddest = Mathf.Max(reddest, water.GetColor("_BaseColor").r);
        }
        Assert.True(reddest > 0.9f, "the threat never rammed the glass (no red flash)");

        Assert.Contains("AttackEnded   (defeated)\nthreat defeated", host.Console("aq.defend"));
        Assert.True(threat.Leaving);
        Seconds(4f);
        // Unity's == null is true for a destroyed object, so this checks that the leaving threat
        // has been removed within 4 seconds.
        Assert.True(threat == null, "the defeated threat is still there");

        Assert.Contains("\nattack started", host.Console("aq.attack"));
        // A new attack after the old threat has gone brings exactly one threat.
        Assert.Single(Object.FindObjectsByType<TankThreat>(FindObjectsInactive.Exclude));
    }

    [Fact]
    public void AFishThatDiesFloatsUpAndIsGone()
    {
        using PluginHost host = TankWithATrout();
        // Five days with no food or care are expected to kill the trout and leave exactly one
        // floating body.
        Assert.Contains("\nadvanced 5 days", host.Console("aq.tick 5"));
        DeadFloat body = Object.FindObjectsByType<DeadFloat>(FindObjectsInactive.Exclude).Single();
        float diedAt = body.transform.position.y;

        Seconds(1f);
        Assert.True(body.transform.position.y > diedAt, "the dead fish doesn't rise");
        // Twenty more seconds (1200 frames) is the time the body is given to be removed; the dump
        // then shows no fish left in the tank.
        Seconds(20f);
        Assert.True(body == null, "the dead fish never goes away");
        Assert.Contains("fish 0/", host.Console("aq.dump"));
    }
}
