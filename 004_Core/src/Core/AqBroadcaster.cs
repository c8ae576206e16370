using System.Collections.Generic;
namespace DorlaLix.Core
{
    /// <summary>
    /// Cuts a running aquarium into the messages that carry it, and remembers
    /// the last point in time every client is known to share. Diffing against
    /// something the host sent moments ago means a receiver that missed the
    /// odd delta to a lost packet simply can't match the next base and asks
    /// for a snapshot, instead of silently drifting apart forever.
    /// </summary>
    public sealed class AqBroadcaster
    {
        public double IntervalSeconds = 1.0;

        private AquariumState _baseline;
        /// <summary>
        /// Negative infinity makes the very first Tick due at once, however large IntervalSeconds
        /// is.
        /// </summary>
        private double _lastSent = double.NegativeInfinity;
        private readonly List<AqEvent> _events = new List<AqEvent>();
        private bool _poked;

        public bool HasBaseline => _baseline != null;

        public void AddEvents(IEnumerable<AqEvent> events)
        {
            // Events that arrive before any snapshot fixed a baseline are dropped, never queued
            // for a later delta.
            if (events == null || _baseline == null) return;
            _events.AddRange(events);
        }

        /// <summary>
        /// Makes the next tick send a delta even if the interval has not passed
        /// yet: something just changed and should show without waiting.
        /// </summary>
        public void Poke() { _poked = true; }

        public AqSnapshot SnapshotFor(AquariumState current, AquariumConfig config)
        {
            // Only the first call captures current; later calls snapshot the baseline, so a late
            // joiner's copy has the Seq that the next delta's BaseSeq names.
            if (_baseline == null) _baseline = AquariumSync.Clone(current);
            var snap = AquariumSync.Snapshot(_baseline);
            snap.Config = config;
            return snap;
        }

        public AqDelta Tick(AquariumState current, double now)
        {
            if (_baseline == null || current == null) return null;
            bool due = _poked || _events.Count > 0 || now - _lastSent >= IntervalSeconds;
            if (!due) return null;
            // Nothing changed and no events: no message, and _poked and _lastSent stay as they are
            // so the next tick is due again.
            if (_baseline.Seq == current.Seq && _events.Count == 0) return null;
            var d = AquariumSync.Diff(_baseline, current);
            d.Events = new List<AqEvent>(_events);
            _events.Clear();
            // The next delta diffs against exactly what this one produced.
            _baseline = AquariumSync.Clone(current);
            _lastSent = now;
            _poked = false;
            return d;
        }

        public void Reset()
        {
            _baseline = null;
            _events.Clear();
            _poked = false;
            _lastSent = double.NegativeInfinity;
        }
    }
}
