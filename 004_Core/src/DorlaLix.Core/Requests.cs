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
}
