using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DorlaLix.Core
{
    /// <summary>Attack lifecycle.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AttackPhase
    {
        None,
        Active,
        Defeated,
        TimedOut,
    }

    /// <summary>A token bucket: Burst messages at once, then PerSecond; it starts full.</summary>
    public sealed class RateLimit
    {
        public double Burst = 30d;
        public double PerSecond = 10d;
        private double? _tokens;
        private double _last;

        /// <summary>
        /// Refills at PerSecond tokens per unit of now. Example: with 0 tokens, a call 0.25 later
        /// at 10 per second has 2.5 tokens, so it passes and 1.5 remain.
        /// </summary>
        public bool Allow(double now)
        {
            // _tokens stays null until the first call, so the bucket starts full at whatever Burst
            // is then, even if Burst was changed after construction.
            double tokens = _tokens ?? Burst;
            // only time going forward refills, so a clock that steps back or is NaN mints nothing
            double gap = now - _last;
            if (gap > 0) tokens = Math.Min(Burst, tokens + gap * PerSecond);
            // A NaN is never stored, because every later gap would then be NaN and the bucket
            // would never refill.
            if (!double.IsNaN(now)) _last = now;
            bool ok = tokens >= 1d;
            // A refused message costs nothing, so the fraction keeps building toward the next
            // token.
            _tokens = ok ? tokens - 1d : tokens;
            return ok;
        }
    }

    /// <summary>
    /// A guest's requests waiting for the host's answer, by RequestId. Each is answered once: by
    /// the host, by the timeout, or when the link goes.
    /// </summary>
    public sealed class PendingRequests
    {
        public const double TimeoutSeconds = 15d;
        private readonly Dictionary<string, (Action<AqResult> Done, double At)> _waiting
            = new Dictionary<string, (Action<AqResult>, double)>();

        public int Count => _waiting.Count;

        /// <summary>
        /// A repeated RequestId replaces the earlier entry, and the earlier callback is then never
        /// called.
        /// </summary>
        public void Add(AqRequest req, Action<AqResult> done, double now) => _waiting[req.RequestId] = (done, now);

        /// <summary>Unknown and late answers are ignored.</summary>
        public void Resolve(AqResult result)
        {
            if (result?.RequestId == null || !_waiting.TryGetValue(result.RequestId, out var w)) return;
            _waiting.Remove(result.RequestId);     // first: the callback may send the next request
            w.Done?.Invoke(result);
        }

        public void Expire(double now)
        {
            // The ToList copy is needed because Fail removes entries from the dictionary. A
            // request is expired only once it is strictly older than TimeoutSeconds.
            foreach (var kv in _waiting.Where(kv => now - kv.Value.At > TimeoutSeconds).ToList())
                Fail(kv.Key, "the host didn't answer in time");
        }

        public void FailAll(string reason)
        {
            foreach (var id in _waiting.Keys.ToList()) Fail(id, reason);
        }

        private void Fail(string id, string reason)
        {
            // one throwing callback must not keep the others waiting
            try { Resolve(new AqResult { RequestId = id, Ok = false, Error = reason }); }
            catch (Exception) { }
        }
    }
}
