using System;
using System.Collections.Generic;
using System.Linq;
using DorlaLix.Data;

namespace DorlaLix.Core
{
    /// <summary>
    /// Snapshots, hashes and deltas of an aquarium state. The host stays the only
    /// simulator; spectators follow along by applying what it sends, and the hash
    /// lets them tell when their copy no longer matches.
    /// </summary>
    public static class AquariumSync
    {
        public static AquariumState Clone(AquariumState s) => Hashing.Clone(s);

        /// <summary>Short hash of a copy of the state, as the receiver recomputes it.</summary>
        public static string HashOf(AquariumState s) => Hashing.Short(Clone(s));

        public static AqSnapshot Snapshot(AquariumState s)
        {
            var c = Clone(s);
            // The hash is over the same clone that is sent, so HashOf on the received State
            // reproduces it.
            return new AqSnapshot { State = c, Hash = Hashing.Short(c) };
        }

        public static AqHash HashMessage(AquariumState s)
            => new AqHash { Seq = s.Seq, Hash = HashOf(s) };

        public static AqDelta Diff(AquariumState prev, AquariumState next)
        {
            // ToDictionary throws if two fish share a Uid.
            var before = prev.Fish.ToDictionary(f => f.Uid, f => Hashing.CanonicalJson(f));
            var d = new AqDelta { BaseSeq = prev.Seq, Seq = next.Seq, Hash = HashOf(next) };
            foreach (var f in next.Fish)
            {
                // Fish are compared by canonical JSON: new or changed ones go to Upserts,
                // unchanged ones are not sent at all.
                if (!before.TryGetValue(f.Uid, out var was) || was != Hashing.CanonicalJson(f))
                    d.Upserts.Add(Clone(f));
            }
            var nowUids = new HashSet<long>(next.Fish.Select(f => f.Uid));
            d.Removed.AddRange(prev.Fish.Where(f => !nowUids.Contains(f.Uid)).Select(f => f.Uid));
            // A full clone with the fish emptied; fish travel only in Upserts and Removed.
            d.Scalars = Clone(next);
            d.Scalars.Fish = new List<AqFish>();
            return d;
        }

        /// <summary>
        /// null when the delta does not continue from this state, or when the result
        /// does not reproduce the host's hash. The caller must then ask for a snapshot
        /// instead of applying anything.
        /// Fish keep their order, which is also their stacking order.
        /// </summary>
        public static AquariumState Apply(AquariumState mirror, AqDelta d)
        {
            if (mirror == null || d == null || d.Scalars == null || mirror.Seq != d.BaseSeq)
                return null;
            // Works on clones, so the mirror is untouched when the result is rejected.
            var byUid = mirror.Fish.ToDictionary(f => f.Uid, Clone);
            foreach (var uid in d.Removed) byUid.Remove(uid);
            // Upserts run after removals, so a uid in both lists ends up present.
            foreach (var f in d.Upserts) byUid[f.Uid] = Clone(f);
            var next = Clone(d.Scalars);
            // Keep the order the mirror already had and put newcomers last. Ordering
            // by uid would repaint every overlapping fish whenever a newcomer takes a
            // smaller uid (for instance after a host restart that has to be told about
            // the persisted fish), and which fish overlap is not constant.
            var order = mirror.Fish.Select(f => f.Uid).Where(byUid.ContainsKey).ToList();
            // Newcomers go in ascending uid; if that differs from the host's order, the hash below
            // fails and a snapshot is needed.
            order.AddRange(byUid.Keys.Where(u => !order.Contains(u)).OrderBy(u => u));
            next.Fish = order.Select(u => byUid[u]).ToList();
            // The hash covers the rebuilt fish order too, not just their contents.
            return HashOf(next) == d.Hash ? next : null;
        }

        private static AqFish Clone(AqFish f) => Hashing.Clone(f);
    }
}
