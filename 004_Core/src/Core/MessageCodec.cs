using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorlaLix.Data;

namespace DorlaLix.Core
{
    /// <summary>
    /// The wire format: one JSON object per packet, with a protocol version, a
    /// type name and a payload, capped at 512 KB.
    ///
    /// What crosses is structured data and never executable anything, and a
    /// peer may send garbage or simply be another build: decoding never throws
    /// and comes back null.
    /// </summary>
    public static class MessageCodec
    {
        public const int Protocol = 1;
        public const int MaxBytes = 512 * 1024;

        /// <summary>
        /// Keyed by the short class name; only the types registered below can be decoded.
        /// </summary>
        private static readonly Dictionary<string, Type> Types
            = new Dictionary<string, Type>(StringComparer.Ordinal);

        private static readonly JsonSerializer Serializer = JsonSerializer.Create(
            new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, MissingMemberHandling = MissingMemberHandling.Ignore });

        static MessageCodec()
        {
            foreach (var t in new[]
            {
                typeof(Handshake), typeof(SpawnTag), typeof(CatchEvent), typeof(JournalSnapshot),
                typeof(AqSnapshot), typeof(AqDelta), typeof(AqHash), typeof(AqRequest), typeof(AqResult),
                typeof(AttackState), typeof(RainMessage), typeof(ShinyMark),
                typeof(KeyItemsState),
            })
                Types[t.Name] = t;
        }

        public static byte[] Encode(IMessage msg)
        {
            // The runtime type name is used; a type not registered in Types still encodes but
            // every receiver rejects it.
            string t = msg.GetType().Name;
            var env = new JObject { ["v"] = Protocol, ["t"] = t, ["p"] = JObject.FromObject(msg, Serializer) };
            var bytes = Encoding.UTF8.GetBytes(env.ToString(Formatting.None));
            // Encoding throws over the limit, unlike decoding, so an oversized message fails on
            // the sender instead of being dropped silently.
            if (bytes.Length > MaxBytes)
                throw new InvalidOperationException($"{t} is {bytes.Length} bytes; limit {MaxBytes}");
            return bytes;
        }

        /// <summary>
        /// null when the packet isn't one of ours, a type or version this build
        /// doesn't know, or not valid JSON.
        /// </summary>
        public static IMessage Decode(byte[] bytes, out string error)
            => Decode(bytes, out error, out _);

        /// <summary>
        /// Protocol is out because the handshake is how two players of the same
        /// build are told apart from two of different ones, so a handshake of
        /// another protocol is still decoded. Everything else keeps the strict gate.
        /// </summary>
        public static IMessage Decode(byte[] bytes, out string error, out int protocol)
        {
            error = null;
            protocol = -1;
            if (bytes == null || bytes.Length == 0) { error = "empty"; return null; }
            // Checked before any parsing, so an oversized packet costs nothing to reject.
            if (bytes.Length > MaxBytes) { error = "too large"; return null; }
            try
            {
                JObject env;
                using (var r = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(bytes))))
                {
                    // Keeps date-like strings, such as FirstCatchUtc, as the exact text that was
                    // sent.
                    r.DateParseHandling = DateParseHandling.None;
                    // Deeper nesting throws, which the catch below turns into "malformed".
                    r.MaxDepth = 64;
                    env = JObject.Load(r);
                }
                // protocol is set before any rejection, so a caller learns the peer's version even
                // for a refused packet.
                int v = env.Value<int?>("v") ?? -1; protocol = v;
                string type = env.Value<string>("t");
                // A handshake passes with any version so NetCompat can report the mismatch.
                if (v != Protocol && type != nameof(Handshake)) { error = $"protocol {v}, expected {Protocol}"; return null; }
                if (type == null || !Types.TryGetValue(type, out var t)) { error = $"unknown type {type}"; return null; }
                // The payload must be a JSON object; an array or a value is refused.
                if (!(env["p"] is JObject p)) { error = "no payload"; return null; }
                return (IMessage)p.ToObject(t, Serializer);
            }
            catch (Exception e) { error = "malformed: " + e.Message; return null; }
        }
    }

    /// <summary>First message on every link, because a peer without the same
    /// build and protocol would otherwise just build up garbage states.</summary>
    public sealed class Handshake : IMessage
    {
        public string ModVersion;
        public int Protocol;
        public string GameBuild;
        /// <summary>Hash of the sender's WEBFISHING fish data; a mismatch isn't
        /// fatal, it only produces a warning.</summary>
        public string FishDefHash;
        public bool HasCache;
        /// <summary>Who is on the other end; compatibility is decided on Linked,
        /// which the receiver works out.</summary>
        public ulong SteamId;
        public string Name;
    }

    public sealed class SpawnTag : IMessage
    {
        public int ObjectId;    // which HtF object this tags on the sender
        public WfItemTag Tag;
        public bool Threat;
    }

    public sealed class CatchEvent : IMessage
    {
        public string SpeciesId;
        public float WeightKg;
        public Quality Quality;
        public ulong HookerId;
        public string HookerName;
        public ulong KillerId;
        public string Island;
        public string Bait;
        public bool Shiny;
    }

    public sealed class JournalSnapshot : IMessage
    {
        public Journal Journal;
    }

    /// <summary>The whole enclosure with its hash and config, sent to a guest that
    /// has no valid copy to apply deltas to.</summary>
    public sealed class AqSnapshot : IMessage
    {
        public AquariumState State;
        public string Hash;
        public AquariumConfig Config;
    }

    /// <summary>
    /// What changed since the guest's copy: the fish that changed and all the scalars.
    /// The fish travel by uid, so a removal and an addition are one message. Hash is
    /// over the result, so a bad patch falls back to a full snapshot instead of
    /// quietly keeping a fish the host no longer has.
    /// </summary>
    public sealed class AqDelta : IMessage
    {
        /// <summary>
        /// Must equal the guest's current Seq, or Apply refuses the delta.
        /// </summary>
        public long BaseSeq;
        public long Seq;
        public List<AqFish> Upserts = new List<AqFish>();
        public List<long> Removed = new List<long>();
        /// <summary>Everything but fish: scalars, decorations, held, harpoons. Fish are in the lists above.</summary>
        public AquariumState Scalars;
        public string Hash;
        /// <summary>Happenings to re-play on the guest's view (a feed, a catch).</summary>
        public List<AqEvent> Events = new List<AqEvent>();
    }

    /// <summary>Liveness: lets a stalled guest ask for a snapshot, without sending the whole aquarium.</summary>
    public sealed class AqHash : IMessage
    {
        public long Seq;
        public string Hash;
    }

    /// <summary>A player in an aquarium session asks the host to do one thing.</summary>
    public sealed class AqRequest : IMessage
    {
        public string RequestId;
        public AqRequestKind Kind;
        public int FoodUnits;
        public UpgradeType Upgrade;
        public int Island;
        public float X, Y, Z, RotY;
        public long Uid;
        public bool On;             // SetWfLure / SetShinyCharm: the new position of the switch
    }

    public sealed class AqResult : IMessage
    {
        public string RequestId;
        public bool Ok;
        public string Error;
        /// <summary>
        /// On a purchase, the price that was charged.
        /// </summary>
        public long Amount;
    }

    /// <summary>Marks an object's item as shiny.</summary>
    public sealed class ShinyMark : IMessage
    {
        public int ObjectId;
        public int ItemId;
    }

    /// <summary>
    /// Whether HtF is raining on this client, and how much longer it will.
    /// </summary>
    public sealed class RainMessage : IMessage
    {
        public bool Active;
        public float SecondsLeft;
    }

    /// <summary>How a co-op guest learns a trophy attack has begun, how far along it
    /// is, and that it is over, without running anything of its own.</summary>
    public sealed class AttackState : IMessage
    {
        public AttackPhase Phase;
        public float Hp;
        public float MaxHp;
    }

    // Who is on the other end of a link, and whether it's one this build should
    // talk to at all. The game build and the fishdef hash don't gate, because a
    // difference there is a mismatch to warn about, not a fish to drop.
    public sealed class NetCompat
    {
        public bool Linked;
        public readonly List<string> Warnings = new List<string>();

        public static NetCompat Check(Handshake mine, Handshake theirs, string theirName)
        {
            var r = new NetCompat();
            string who = string.IsNullOrEmpty(theirName) ? "the other player" : Clean(theirName, 32);
            // Without both handshakes Linked stays false.
            if (mine == null || theirs == null)
            {
                r.Warnings.Add("no handshake");
                return r;
            }
            // A different protocol or mod version keeps the link down; the game build
            // only warns.
            if (theirs.Protocol != mine.Protocol || !SameText(theirs.ModVersion, mine.ModVersion))
            {
                r.Warnings.Add(
                    $"DorlaLix versions differ ({who} has {Show(theirs.ModVersion)}, you have {Show(mine.ModVersion)}): the " +
                    "aquarium, WEBFISHING fish and rain aren't shared this session. Install the same version to play together.");
                return r;
            }
            r.Linked = true;
            if (!SameText(theirs.GameBuild, mine.GameBuild))
                r.Warnings.Add($"How to Fish versions differ ({who} {Show(theirs.GameBuild)}, you {Show(mine.GameBuild)}); things may misbehave.");
            // Fish data hashes are compared only when both sides have extracted the fish.
            if (!theirs.HasCache)
                r.Warnings.Add($"{who} hasn't extracted the WEBFISHING fish yet, so they see How to Fish fish in their place.");
            else if (mine.HasCache && !SameText(theirs.FishDefHash, mine.FishDefHash))
                r.Warnings.Add($"{who}'s WEBFISHING fish data differs from yours; a few fish may look like How to Fish fish.");
            return r;
        }
        static bool SameText(string a, string b) => string.Equals(a ?? "", b ?? "", StringComparison.Ordinal);
        static string Show(string s) => string.IsNullOrEmpty(s) ? "unknown" : Clean(s, 24);

        /// <summary>For warnings that carry a display name: strip control characters
        /// and angle brackets, and cap it — the name comes from a peer's
        /// Steam profile, which we would rather not paste through unchecked.</summary>
        public static string Clean(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(Math.Min(s.Length, max));
            foreach (char c in s)
            {
                // The cap is checked before each remaining character, so max 3 turns "abcd" into
                // "abc..." and also turns "abc<" into "abc...", even though the bracket would have
                // been dropped.
                if (sb.Length >= max) { sb.Append("..."); break; }
                if (c == '<' || c == '>') continue;
                if (char.IsControl(c)) continue;
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
