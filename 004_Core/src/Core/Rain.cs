using System;

namespace DorlaLix.Core
{
    /// <summary>The host's weather, kept in the world file.</summary>
    public sealed class RainState
    {
        public bool Active;
        /// <summary>Host playtime seconds of the next flip; 0 in a fresh state, not scheduled yet.</summary>
        public double NextChangeAt;
    }

    /// <summary>Shower timing in playtime minutes; each gap and shower is drawn around its mean.</summary>
    public sealed class RainConfig
    {
        public float MeanMinutesBetween = 30f;
        public float MeanMinutesRaining = 5f;
    }

    /// <summary>
    /// Starts and stops the rain on the host's playtime. All it knows is in State, which the
    /// world file keeps and the debug commands edit, so nothing here goes stale.
    /// </summary>
    public sealed class RainScheduler
    {
        private readonly RainConfig _cfg;
        /// <summary>
        /// Seeded from the clock, so shower timing differs from run to run and can't be replayed.
        /// </summary>
        private readonly Rng _rng = new Rng((ulong)DateTime.UtcNow.Ticks);

        public RainScheduler(RainConfig cfg, RainState state)
        {
            _cfg = cfg;
            State = state;
        }

        public RainState State { get; }
        public bool Raining => State.Active;

        /// <summary>True when this call started or stopped the rain.</summary>
        public bool Update(double playtimeSeconds)
        {
            // A zero or negative NextChangeAt means not yet scheduled.
            if (State.NextChangeAt <= 0)
            {
                // a fresh world waits a whole gap before its first shower
                State.NextChangeAt = playtimeSeconds + Draw(_cfg.MeanMinutesBetween);
                return false;
            }
            if (playtimeSeconds < State.NextChangeAt) return false;
            // At most one flip per call, and the next change counts from the current playtime. A
            // long gap between calls yields one flip, not the several that would have fit in it.
            State.Active = !State.Active;
            State.NextChangeAt = playtimeSeconds + Draw(State.Active ? _cfg.MeanMinutesRaining : _cfg.MeanMinutesBetween);
            return true;
        }

        public RainMessage Message(double playtimeSeconds)
            => new RainMessage { Active = State.Active, SecondsLeft = (float)Math.Max(0d, State.NextChangeAt - playtimeSeconds) };

        /// <summary>Seconds, evenly from half to one and a half times the mean.</summary>
        private double Draw(float meanMinutes) => Math.Max(0f, meanMinutes) * 60d * (0.5 + _rng.Next01());
    }
}
