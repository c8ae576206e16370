using System.Collections.Generic;
namespace DorlaLix.Core
{
    /// <summary>
    /// A spectator's copy of a host's aquarium: applies snapshots and deltas,
    /// and refuses (rather than silently drifting) anything that doesn't
    /// continue from where it currently is, or that wouldn't reproduce the
    /// hash the host computed. Until it has a base it reports not-ready.
    /// </summary>
    public sealed class AqMirror
    {
        public double RetrySeconds = 5.0;

        public AquariumState State { get; private set; }
        public AquariumConfig Config { get; private set; }

        /// <summary>
        /// Starts true, so deltas are ignored and snapshots get requested until a valid snapshot
        /// arrives.
        /// </summary>
        private bool _awaiting = true;     // have nothing valid to go on: ask first
        private double _askedAt = double.NegativeInfinity;
        private readonly List<AqEvent> _events = new List<AqEvent>();

        public int Applied { get; private set; }
        public int Resyncs { get; private set; }
        public string LastProblem { get; private set; }
        public bool InSync => State != null && !_awaiting;

        public void OnSnapshot(AqSnapshot s)
        {
            // An empty snapshot leaves _awaiting as it was.
            if (s?.State == null) { LastProblem = "empty snapshot"; return; }
            if (AquariumSync.HashOf(s.State) != s.Hash)
            {
                LastProblem = "snapshot hash mismatch";
                _awaiting = true;
                return;
            }
            // A snapshot without a config is checked against, and keeps, the config already held.
            if (!Sane(s.State, s.Config ?? Config, out var why)) { LastProblem = "bad snapshot: " + why; _awaiting = true; return; }
            State = s.State;
            if (s.Config != null) Config = s.Config;
            _awaiting = false;
            LastProblem = null;
        }

        public void OnDelta(AqDelta d)
        {
            // While awaiting, deltas are dropped; only an accepted snapshot clears _awaiting.
            if (State == null || _awaiting || d == null) return;
            // Checked before Apply, so an oversized delta is never cloned or hashed.
            if ((d.Upserts?.Count ?? 0) > MaxFish || (d.Removed?.Count ?? 0) > 2000)
            {
                _awaiting = true;
                // Clearing the ask time makes the next ShouldAskForSnapshot return true at once
                // instead of after RetrySeconds.
                _askedAt = double.NegativeInfinity;
                Resyncs++;
                LastProblem = "oversized delta";
                return;
            }
            var next = AquariumSync.Apply(State, d);
            string why = next == null
                // Named for which of its two end conditions failed, and for what each
                // side had instead: "hash mismatch" on its own says the diff is wrong,
                // but not where, and this is the line that decides the guest resyncs.
                ? (d.BaseSeq != State.Seq ? $"delta base {d.BaseSeq} != mine {State.Seq}" : "delta hash mismatch")
                : !Sane(next, Config, out var cw) ? "bad delta: " + cw : null;
            if (why != null)
            {
                _awaiting = true;
                _askedAt = double.NegativeInfinity;   // an actual broken delta, not background noise: say so now
                Resyncs++;
                LastProblem = why;
                return;
            }
            State = next;
            Applied++;
            // Only deltas that were applied queue their events.
            if (d.Events != null) _events.AddRange(d.Events);
        }

        /// <summary>Shape checks on data a peer sent: a cap on the number of fish,
        /// then the aquarium's own validation.</summary>
        static bool Sane(AquariumState s, AquariumConfig cfg, out string why)
        {
            // A null fish list passes the cap and is left to IsValid.
            if (s.Fish != null && s.Fish.Count > MaxFish) { why = $"{s.Fish.Count} fish"; return false; }
            return new Aquarium(cfg, s).IsValid(out why);
        }

        public const int MaxFish = 500;

        /// <summary>True on a throttled schedule while awaiting a snapshot: the
        /// caller only re-sends when this says so, not every frame it happens
        /// to be cross-polling.</summary>
        public bool ShouldAskForSnapshot(double now)
        {
            // Negative infinity in _askedAt makes the first check return true.
            if (!_awaiting || now - _askedAt < RetrySeconds) return false;
            _askedAt = now;
            return true;
        }

        public List<AqEvent> TakeEvents()
        {
            // Returns one shared empty list; callers must not add to it.
            if (_events.Count == 0) return NoEvents;
            var evs = new List<AqEvent>(_events);
            _events.Clear();
            return evs;
        }

        private static readonly List<AqEvent> NoEvents = new List<AqEvent>();
    }
}
