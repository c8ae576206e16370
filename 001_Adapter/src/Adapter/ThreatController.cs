using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using DorlaLix.Core;

namespace DorlaLix.Adapter;

/// <summary>The tank's one monster: a creature body taken from the game's fish service, instantiated and spawned over the network.
/// The mod owns its lifecycle: one per tank, only while the attack switch is on; removed when the tank is no longer live or the switch goes off;
/// respawned a few seconds after the body is gone; a dead body is removed shortly after its hp reaches 0.</summary>
internal sealed class ThreatController
{
    /// <summary>
    /// A failed spawn also waits this long, because the timer is pushed forward before each spawn
    /// attempt.
    /// </summary>
    private const float RespawnDelay = 3f;   // seconds between a body gone (or a failed spawn) and the next try
    private Creature? _body;
    private float _respawnAt;
    /// <summary>
    /// Set once, when the replicated hp first reads 0. Any value of zero or below means no corpse
    /// is waiting.
    /// </summary>
    private float _removeAt = -1f;       // > 0 while a dead tank attack's corpse is fading, then removed for real
    private int _lastHp = int.MinValue;  // last replicated HP the mod reacted to (HP 0 is a real state, so not a magic number)

    /// <summary>The live body's transform while its corpse is still around, for the tank's death event. Null once removed.</summary>
    public Transform? Body => _body != null ? _body.transform : null;

    public static void Check()
    {
        Game.Require(typeof(Server), nameof(Server.Spawn));
        Game.Require(typeof(Creature), "_hp", nameof(Creature.MaxHp), nameof(Creature.IsDead));
    }

    /// <summary>Returns transition events: the hp report on change.</summary>
    public List<AqEvent> Tick(Aquarium tank, bool live, Vector3? tankPos)
    {
        var ev = new List<AqEvent>();
        // The fade timer is checked before the live/switch test, so a corpse is still removed on
        // time after the tank stops being live.
        if (_removeAt > 0 && Time.time >= _removeAt) { Remove(); }
        if (!live || tankPos == null || !tank.AttackActive)
        {
            // A corpse that is already fading is left to its timer rather than being removed at
            // once.
            if (_body != null && _removeAt < 0) { Remove(); }
            return ev;
        }
        if (_body == null || _body.IsDestroying)
        {
            if (_body != null) { Remove(); }   // gone under us: its fade timer goes with it
            if (Time.time >= _respawnAt)
            {
                // Set before spawning so that a null body from Spawn also waits RespawnDelay
                // before the next try.
                _respawnAt = Time.time + RespawnDelay;
                _body = Spawn(tank, tankPos.Value);
                _lastHp = int.MinValue;   // the first tick after a (re)spawn always reports
            }
            return ev;
        }

        // Clamping keeps an overkill from showing as a new value: -5 and 0 both report as 0, and
        // only once.
        int hp = Mathf.Max(0, _body._hp.Value);   // replicated; clamped at 0
        if (hp != _lastHp)
        {
            _lastHp = hp;
            // A max of at least 1 keeps the report from dividing by a zero max hp.
            ev.AddRange(tank.ReportThreatHp(hp, Mathf.Max(1, _body.MaxHp)));
            // This runs only on an hp change, so the fade timer is set once per death and is not
            // pushed back on later ticks.
            if (hp <= 0) { _removeAt = Time.time + 1.5f; }   // let the corpse linger briefly, then remove it
        }
        return ev;
    }

    private Creature? Spawn(Aquarium tank, Vector3 tankPos)
    {
        Creature? body = WfFishService.Instance?.ThreatBody();
        if (body == null)
        {
            AdapterPlugin.Log.LogWarning("tank attack: no hostile body available");
            return null;
        }
        Vector3 at = SpawnPoint(tankPos);
        Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f);
        Creature c = UnityEngine.Object.Instantiate(body, at, rot);
        Server.Instance.Spawn(c.gameObject);   // replicates it as a network object
        WfFishService.Instance!.MakeThreat(c, tank.Config.ThreatHp);
        AdapterPlugin.Log.LogInfo($"tank attack: spawned {body.name} as CREATURE ({c.MaxHp} hp) at {at}");
        return c;
    }

    /// <summary>Downward raycasts onto the ground around the tank, keeping the first hit above the waterline; falls back to just above the tank.</summary>
    private static Vector3 SpawnPoint(Vector3 tankPos)
    {
        float bearing = UnityEngine.Random.value * 360f;
        for (int a = 0; a < 12; a++)
        {
            float ang = (bearing + a * 30f) * Mathf.Deg2Rad;
            // The 12 steps of 30° go once round the circle. The radius cycles 3, 4, 5 m. For
            // example, a = 4 gives bearing + 120° at 4 m.
            float r = 3f + a % 3;
            // Each ray starts 6 m above the tank and reaches 12 m down, so hits lie between 6 m
            // above and 6 m below the tank's height.
            if (Physics.Raycast(tankPos + new Vector3(Mathf.Cos(ang) * r, 6f, Mathf.Sin(ang) * r),
                                Vector3.down, out RaycastHit hit, 12f, Game.Ground, QueryTriggerInteraction.Ignore)
                && hit.point.y > Game.WaterHeightAt(hit.point) + 0.3f)
            {
                return hit.point + Vector3.up;
            }
        }
        return tankPos + Vector3.up * 3f;
    }

    public void Remove()
    {
        // A body already being destroyed is not destroyed a second time.
        if (_body != null && !_body.IsDestroying) { _body.DestroyItem(); }
        _body = null;
        _removeAt = -1f;
        _lastHp = int.MinValue;
        // Every removal, including switch-off and tank loss, delays the next spawn.
        _respawnAt = Time.time + RespawnDelay;   // the next one a few seconds after this body is gone
    }
}
