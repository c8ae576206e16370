using System;
using System.Collections.Generic;
using System.Linq;

namespace DorlaLix.Core
{
    /// <summary>
    /// What one player owns of the two key items, and whether each is switched on.
    /// </summary>
    public sealed class PlayerKeyItems
    {
        public ulong SteamId;
        public bool WfLure;
        public bool WfLureOn;
        public bool ShinyCharm;
        /// <summary>
        /// Stored as "off" so that the default false means a charm is on once owned, including in a
        /// record that lacks the field.
        /// </summary>
        public bool ShinyCharmOff;               // the charm is bought, then switched on and off
    }

    /// <summary>
    /// Key items of every player in a session, and the shop requests that buy or
    /// switch them.
    /// </summary>
    public sealed class KeyItems
    {
        public readonly List<PlayerKeyItems> Players;

        public KeyItems(List<PlayerKeyItems> players)
        {
            // The list passed in is kept, not copied, so the removal below also changes the
            // caller's list.
            Players = players ?? new List<PlayerKeyItems>();
            // A save loaded from disk, or one written back as JSON, has no reason to be
            // free of an empty record; dropping up front saves a check on every use.
            Players.RemoveAll(p => p == null || p.SteamId == 0);
        }

        public PlayerKeyItems Find(ulong id) => Players.FirstOrDefault(p => p.SteamId == id);
        /// <summary>
        /// Creates the record on demand; Handle calls it only after a successful charge, so a
        /// failed request adds no record.
        /// </summary>
        private PlayerKeyItems Get(ulong id)
        {
            var p = Find(id);
            if (p == null) Players.Add(p = new PlayerKeyItems { SteamId = id });
            return p;
        }

        public bool LureOn(ulong id) => Find(id)?.WfLureOn ?? false;
        public bool HasCharm(ulong id) => Find(id)?.ShinyCharm ?? false;
        public bool CharmOn(ulong id) { var p = Find(id); return p != null && p.ShinyCharm && !p.ShinyCharmOff; }

        /// <summary>
        /// One buy or toggle, charged through tryCharge at the given price. A request
        /// that is not a key item one fails with "not a shop request".
        /// </summary>
        public AqResult Handle(ulong sender, AqRequest req, int lurePrice, int charmPrice,
            Func<int, bool> tryCharge)
        {
            AqResult Fail(string why) => new AqResult { RequestId = req?.RequestId, Ok = false, Error = why };
            // Id 0 is refused here, just as the constructor drops records with it.
            if (req == null || sender == 0) return Fail("no request");
            switch (req.Kind)
            {
                case AqRequestKind.BuyWfLure:
                    // Ownership is checked before tryCharge, so an owner is never charged twice.
                    if (Find(sender)?.WfLure ?? false) return Fail("you already have the Web Fishing Lure");
                    if (!tryCharge(lurePrice)) return Fail($"it costs ${lurePrice}");
                    // Buying the lure also switches it on.
                    var pl = Get(sender); pl.WfLure = true; pl.WfLureOn = true;
                    return new AqResult { RequestId = req.RequestId, Ok = true, Amount = lurePrice };
                case AqRequestKind.BuyShinyCharm:
                    if (Find(sender)?.ShinyCharm ?? false) return Fail("you already have the Shiny Charm");
                    if (!tryCharge(charmPrice)) return Fail($"it costs ${charmPrice}");
                    // Buying the charm clears the off flag, so it starts on.
                    var pc = Get(sender); pc.ShinyCharm = true; pc.ShinyCharmOff = false;
                    return new AqResult { RequestId = req.RequestId, Ok = true, Amount = charmPrice };
                case AqRequestKind.SetShinyCharm:
                    var c = Find(sender);
                    if (c == null || !c.ShinyCharm) return Fail("you don't have the Shiny Charm");
                    // The request carries "on" while the record stores "off", hence the inversion.
                    c.ShinyCharmOff = !req.On;
                    return new AqResult { RequestId = req.RequestId, Ok = true };
                case AqRequestKind.SetWfLure:
                    var l = Find(sender);
                    if (l == null || !l.WfLure) return Fail("you don't have the Web Fishing Lure");
                    l.WfLureOn = req.On;
                    return new AqResult { RequestId = req.RequestId, Ok = true };
                default:
                    return Fail("not a shop request");
            }
        }

        public void Grant(ulong id, bool? lure, bool? charm)
        {
            var p = Get(id);
            // Granting or revoking the lure sets its switch to match, so a revoked lure is also
            // switched off.
            if (lure.HasValue) { p.WfLure = lure.Value; p.WfLureOn = lure.Value; }
            if (charm.HasValue) { p.ShinyCharm = charm.Value; p.ShinyCharmOff = false; }
        }

        public static bool IsKeyItemRequest(AqRequestKind k) =>
            k == AqRequestKind.BuyWfLure || k == AqRequestKind.BuyShinyCharm
            || k == AqRequestKind.SetWfLure || k == AqRequestKind.SetShinyCharm;
        /// <summary>Broadcast of everyone, so every player can see who has what this session.</summary>
        public KeyItemsState State() => new KeyItemsState
        {
            Players = Players.Select(p => new PlayerKeyItems
            {
                SteamId = p.SteamId, WfLure = p.WfLure, WfLureOn = p.WfLureOn,
                ShinyCharm = p.ShinyCharm, ShinyCharmOff = p.ShinyCharmOff
            }).ToList()
        };
    }

    public sealed class KeyItemsState : IMessage
    {
        public List<PlayerKeyItems> Players = new List<PlayerKeyItems>();
    }
}
