using System.Text.Json.Serialization;

namespace Renvevik.Content.Typed;

/// <summary>
/// The global progression constants and formulas: the kill-experience schedule, the leveling pace, the level-difference gaps, the stat
/// formulas, the out-of-combat scalars, the mob-sizing guideline, the gear tiers, and the corpse timing.
/// </summary>
public sealed record ProgressionDto
{
    /// <summary>The document's id: "progression".</summary>
    public required string Id { get; init; }

    /// <summary>The level cap.</summary>
    public required int MaxLevel { get; init; }

    /// <summary>The base experience a kill at the player's level is worth.</summary>
    public required int KillXpBase { get; init; }
    /// <summary>The experience a kill is worth added per level below the player's.</summary>
    public required int KillXpStep { get; init; }

    /// <summary>How many kills fill a level for much of the hand-tuned range, the inverse of a fractional kills-worth (2 for a half).</summary>
    public required float KillsWorthFactor { get; init; }
    /// <summary>The exponent of the mid-band falloff.</summary>
    public required float KillsWorthPower { get; init; }
    /// <summary>Where the per-kill need settles.</summary>
    public required int KillsWorthPlateau { get; init; }

    /// <summary>The later plateau, reached past the planned region; absent and the base value holds.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public LaterPlateauDto? LaterPlateau { get; init; }

    /// <summary>The step the authored blend rounds to.</summary>
    public required int XpRoundTo { get; init; }

    /// <summary>The steady kill rate a level is sized to, in kills per hour of same-level play.</summary>
    public required float PaceKillsPerHour { get; init; }
    /// <summary>How much longer each level takes, in percent per level.</summary>
    public required int PaceGrowthPercentPerLevel { get; init; }

    /// <summary>The gaps between the player's level and a mob's, in either direction.</summary>
    public required LevelDifferenceDto LevelDifference { get; init; }

    /// <summary>The stat formulas: usable reservoirs, damage, and cadences, the healing and armor conversions, and the rounding.</summary>
    public required StatFormulasDto Stats { get; init; }

    /// <summary>The out-of-combat scalars: the regen-rate bonus and the full-rate limit.</summary>
    public required OutOfCombatDto OutOfCombat { get; init; }

    /// <summary>The mob-sizing guideline this progression implies.</summary>
    public required MobGuidelineDto MobGuideline { get; init; }

    /// <summary>The gear tiers in force.</summary>
    public required GearGuidelineDto GearGuideline { get; init; }

    /// <summary>How a mob's corpse runs out, in simulation ticks.</summary>
    public required CorpseDto Corpse { get; init; }

    /// <summary>What finishing a level at the cap can teach.</summary>
    public required TrainingDto Training { get; init; }

    /// <summary>The quest rewards, as round divisors of a level's roll.</summary>
    public required QuestProgressionDto Quests { get; init; }

    /// <summary>The talent progression: how many talents a class has, and which talent tiers each level unlocks.</summary>
    public required TalentProgressionDto Talents { get; init; }
}
