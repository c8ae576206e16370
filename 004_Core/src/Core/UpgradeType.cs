/*
 * Names the aquarium upgrade kinds, stored in JSON by member name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DorlaLix.Core
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UpgradeType
    {
        Capacity,
        AutoFeeder,
        Decor,
    }
}
