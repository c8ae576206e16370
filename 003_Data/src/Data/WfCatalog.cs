/*
 * Data shapes of the extracted catalog and the enums that FishMapper reads and writes. Each enum
 * is serialised by name through StringEnumConverter, so JSON stores names rather than numbers.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DorlaLix.Data;

/// <summary>Fish pool as WF groups its loot.</summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum WfPool
{
    Freshwater,
    Saltwater,
    Rain,
    /// <summary>
    /// Misc has no ZoneFor case of its own, so it maps to Anywhere and its spawn weight is scaled
    /// by MiscSpawnScale.
    /// </summary>
    Misc,
}

[JsonConverter(typeof(StringEnumConverter))]
public enum RainCondition
{
    ModRain,
    Storm,
    Night,
    /// <summary>
    /// Either is true during storm or night.
    /// </summary>
    Either,
}

[JsonConverter(typeof(StringEnumConverter))]
public enum ZoneRule
{
    Freshwater,
    Saltwater,
    AnyDuringRain,
    Anywhere,
}

[JsonConverter(typeof(StringEnumConverter))]
public enum Aggression
{
    Passive,
    Flee,
    Bite,
}

[JsonConverter(typeof(StringEnumConverter))]
public enum SizeClass
{
    Small,
    Medium,
    Eel,
    Flat,
    Shark,
    Giant,
}

public sealed class WfFish
{
    public string Id;                 // wf:trout
    public string Name;
    public string Description;
    public string Blurb;
    public string LootTable;
    public WfPool Pool;
    /// <summary>
    /// Map clamps this to 0..2, but WfWorth uses the raw value.
    /// </summary>
    public int Tier;                  // 0..2
    public float CatchDifficulty;
    public float CatchSpeed;
    public float LootWeight;
    public float AvgSizeCm;
    public float SellMultiplier = 1f;
    public int SellValue;
    public int ObtainXp;
    /// <summary>
    /// When set, the worth is derived from Tier and LootWeight and SellValue is ignored.
    /// </summary>
    public bool GenerateWorth;
    public bool Rare;
    public WfSprite Sprite;
}

public sealed class WfSprite
{
    public List<string> Frames = new List<string>();
    public float Fps;
    public int Width;
    public int Height;
    public string Filter = "point";   // "point" or "linear"
}

public sealed class WfCatalog
{
    public const int CurrentSchema = 1;

    public int Schema = 1;
    public string ExtractorVersion;
    public string ExtractedUtc;
    public string SourceFile;
    public string SourceSha256;
    public string SteamBuildId;
    public List<WfFish> Fish = new List<WfFish>();
}
