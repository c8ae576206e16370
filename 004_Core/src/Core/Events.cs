/*
 * Declares the push events and requests passed between host and clients, both written to JSON by
 * member name through StringEnumConverter, and the interface through which host code reaches a
 * player's held fish, food, coins and lobby.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DorlaLix.Core
{
    /// <summary>
    /// Host→clients push events.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AqEventKind
    {
        FishDied,
        AttackStarted,
        AttackEnded,
    }

    /// <summary>Client→host requests.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AqRequestKind
    {
        /// <summary>
        /// These kinds travel by name, so renaming a member changes what is sent, while reordering
        /// them does not.
        /// </summary>
        Deposit,
        Feed,
        Collect,
        Upgrade,
        ToggleZen,
        SnapshotPlease,
        Place,
        Pack,
        TakeOut,
        BuyWfLure,
        BuyShinyCharm,
        SetWfLure,
        SetShinyCharm,
    }

    /// <summary>Host abstraction over where the IO actually lands.</summary>
    public interface IAquariumPorts
    {
        HeldFish PeekHeldFish(ulong playerId);
        bool TakeHeldFish(ulong playerId, HeldFish fish);
        int ValueOf(HeldFish fish);
        int TakeFood(ulong playerId, int units);
        /// <summary>
        /// A charge reports whether it went through, whereas Pay returns nothing, so only a charge
        /// can be refused.
        /// </summary>
        bool TryCharge(ulong playerId, int coins);
        void Pay(ulong playerId, int coins);
        IReadOnlyCollection<ulong> PlayersInLobby();
        string NameOf(ulong playerId);
        bool IsHost(ulong playerId);
        bool GiveFish(ulong playerId, AqFish fish);
    }
}
