using HarmonyLib;
using UnityEngine;
using DorlaLix.Runtime;
using UnityPS = UnityEngine.ParticleSystem;

namespace DorlaLix.Adapter;

/// <summary>Feeds the proxy tank what it renders itself: the live sun light, the game's "Smoke" particle system as the cloud template,
/// and the game's water height for the waterline.</summary>
internal static class WeatherHooks
{
    public static void Install()
    {
        Game.Require(typeof(ShaderManager), "_instance", "_mainLight");
        Game.Require(typeof(ParticleManager), "_particles");

        var inst = AccessTools.Field(typeof(ShaderManager), "_instance");
        var light = AccessTools.Field(typeof(ShaderManager), "_mainLight");
        var particles = AccessTools.Field(typeof(ParticleManager), "_particles");

        // Fields are resolved once here, but each call rereads them, so a replaced manager or
        // light is still seen.
        GameHooks.MainLight = () =>
        {
            // Null before the manager exists, which makes MainLight return null.
            object? mgr = inst.GetValue(null);
            Transform? t = mgr != null ? light.GetValue(mgr) as Transform : null;
            return t != null ? t.GetComponent<Light>() : null;
        };
        GameHooks.CloudTemplate = () =>
        {
            // A missing dictionary, key or field, or a value that isn't a particle system, yields
            // null instead of throwing.
            if (particles.GetValue(null) is not System.Collections.IDictionary d || !d.Contains("Smoke")) { return null; }
            return d["Smoke"]?.GetType().GetField("ParticleSystem")?.GetValue(d["Smoke"]) as UnityPS;
        };
        GameHooks.WaterHeightAt = Game.WaterHeightAt;
    }
}
