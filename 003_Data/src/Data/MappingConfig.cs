/*
 * Tuning numbers read by FishMapper and other code, with defaults set by field initializers;
 * values loaded from JSON replace only the fields present.
 */
namespace DorlaLix.Data;

/// <summary>Tuning settings for mapping WF fish into HTF.</summary>
public sealed class MappingConfig
{
    /// <summary>
    /// No initializer, so it defaults to ModRain, the first enum value.
    /// </summary>
    public RainCondition RainCondition;
    public float WfCatchShare = 0.25f;       // fraction of eligible weight granted to WF catchables
    public float SpawnWeightScale = 1f;
    public float RainSpawnScale = 1f;
    public float MiscSpawnScale = 0.02f;
    public float ShinyChance = 0.0005f;
    public float TntWfShare = 0.25f;
    public float BossShinyChance = 0.01f;
    public float ShinyCharmChance = 0.002f;

    // ---- generator knobs ------------------------------------------------------

    public int[] MinBaitTierByWfTier = { 0, 0, 1 };
    /// <summary>
    /// An exponent below 1 compresses worth differences; 0.5 compares square roots.
    /// </summary>
    public float ValueSpreadExponent = 0.5f;
    public float RelativeWorthMin = 0.25f;
    public float RelativeWorthMax = 4f;
    public float RelativeHpMin = 0.5f;
    public float RelativeHpMax = 2.5f;
    /// <summary>
    /// Compared with greater-or-equal, so difficulty exactly 3 flees.
    /// </summary>
    public float FleeDifficulty = 3f;

    public float WeightCoeff = 0.000012f;
    public float WeightExponent = 3f;
    public float WeightSpread = 0.35f;
    public float MinWeightKg = 0.010f;
    public float MaxMeanWeightKg = 1500f;
    public float WeightRollMin = 0.3f;
    public float WeightRollMax = 3f;

    /// <summary>
    /// Both bounds are inclusive: 40 cm is Small and 500 cm is Giant.
    /// </summary>
    public float SmallMaxCm = 40f;           // Small/Medium boundary
    public float GiantMinCm = 500f;          // Medium/Giant boundary

    // ---- shop ------------------------------------------------------------------
    public int WfLurePrice = 1000;
    public int WfLureIsland = -1;
    public int ShinyCharmIsland;
    public int ShinyCharmPrice = 9999;
}
