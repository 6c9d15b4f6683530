namespace Renvevik.Sim;

/// <summary>
/// The game-wide progression rules: how high characters can level and what the
/// game around levelling is worth.
///
/// This is a definition, not code. Tuning the XP curve, the corpse window, what
/// hand-ins pay, or how training is priced is one line here rather than a hunt
/// through system logic.
///
/// <para>
/// The fields split into two halves:
/// <list type="bullet">
/// <item><description>The <b>authoritative half</b> - the level cap, the XP curve, the level-gap
/// rules, the stat formulas. These are required constructor arguments with no
/// defaults: a ruleset that forgot to say how XP curves is not a valid one.</description></item>
/// <item><description>The <b>economy half</b> - corpse timing, training cost, quest XP and payout,
/// regeneration. These have defaults and can be set in place with an initializer.
/// </description></item>
/// </list>
/// </para>
///
/// <para>
/// Two rulesets are equal when their level cap, curve, level-gap rules, stat
/// formulas and talent rules are equal; the other economy numbers do not take part.
/// </para>
/// </summary>
public sealed record ProgressionDef
{
    /// <summary>
    /// The standard ruleset, with a level cap of 60.
    /// </summary>
    public static ProgressionDef Standard { get; } = new(
        maxLevel: 60,
        curve: XpCurve.Standard,
        levelDifference: LevelDifferenceRules.Standard,
        stats: StatFormulas.Standard);

    /// <summary>
    /// Builds a ruleset from the four authoritative parts.
    ///
    /// The constructor derives the per-level XP table from the curve once up
    /// front, rather than asking the curve again on every lookup.
    /// </summary>
    public ProgressionDef(int maxLevel, XpCurve curve, LevelDifferenceRules levelDifference, StatFormulas stats)
    {
        ArgumentNullException.ThrowIfNull(curve);
        ArgumentNullException.ThrowIfNull(levelDifference);
        ArgumentNullException.ThrowIfNull(stats);
        // A cap below 1 would give the table fewer than two slots and leave no level 1 to start
        // from.
        if (maxLevel < 1) throw new ArgumentOutOfRangeException(nameof(maxLevel), maxLevel, "The level cap is at least 1.");

        MaxLevel = maxLevel;
        Curve = curve;
        LevelDifference = levelDifference;
        Stats = stats;

        // The table is indexed by level directly, so slot 0 and slot maxLevel stay zero; only 1 to
        // maxLevel-1 are filled. With a cap of 60 that is 61 slots and 59 curve calls.
        _xpToNext = new int[maxLevel + 1];
        // Each curve value is read once here; a curve that changes later will not alter this
        // ruleset's table.
        for (var level = 1; level < maxLevel; level++) _xpToNext[level] = curve.XpToNext(level);
    }

    // The per-level XP table, derived from the curve once in the constructor.
    private readonly int[] _xpToNext;
    /// <summary>
    /// These defaults hold unless an initializer sets them; the init accessors write the same
    /// fields, so the constructor never needs to see them.
    /// </summary>
    private readonly int _corpseMinTicks = 1200;
    private readonly int _corpseMaxTicks = 3600;
    private readonly int _trainingCopperPerLevelSquared = 5;
    private readonly int _questCopperPerXpPercent = 600;
    private readonly System.Collections.Generic.IReadOnlyList<int> _questXpPercentByLevelsBelow = [100, 100, 100, 100, 100, 80, 60, 40, 20, 10];
    private readonly TalentRespecRules _talents = TalentRespecRules.Standard;
    private readonly int _outOfCombatHealthPercent = 2;
    private readonly int _outOfCombatResourcePercent = 33;

    /// <summary>
    /// The level cap.
    /// </summary>
    public int MaxLevel { get; }

    /// <summary>The XP needed to advance each level.</summary>
    public XpCurve Curve { get; }

    /// <summary>The level-gap rules and their XP stepping.</summary>
    public LevelDifferenceRules LevelDifference { get; }

    /// <summary>Derived statistics, and the experience a kill is worth.</summary>
    public StatFormulas Stats { get; }

    /// <summary>The shortest time a corpse lies, in ticks.</summary>
    public int CorpseMinTicks { get => _corpseMinTicks; init => _corpseMinTicks = value; }

    /// <summary>The longest time a corpse lies, in ticks.</summary>
    public int CorpseMaxTicks { get => _corpseMaxTicks; init => _corpseMaxTicks = value; }

    /// <summary>
    /// Trainer price per level squared, in copper: a level-n lesson costs
    /// <c>n*n</c> times this.
    /// </summary>
    public int TrainingCopperPerLevelSquared { get => _trainingCopperPerLevelSquared; init => _trainingCopperPerLevelSquared = value; }

    /// <summary>
    /// What a trainer charges to take a character to <paramref name="level"/>.
    /// </summary>
    public long SuggestedTrainingPrice(int level) => (long)TrainingCopperPerLevelSquared * level * level;

    /// <summary>Copper earned per percentage point of a quest's XP reward.</summary>
    public int QuestCopperPerXpPercent { get => _questCopperPerXpPercent; init => _questCopperPerXpPercent = value; }

    /// <summary>
    /// Quest XP as a percentage, by how many levels below the turn-in the
    /// character is, last entry filling in for anything further: ten levels below
    /// is <c>10</c>, not zero.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<int> QuestXpPercentByLevelsBelow { get => _questXpPercentByLevelsBelow; init => _questXpPercentByLevelsBelow = value; }

    /// <summary>How talent re-specification is priced and when you may.</summary>
    public TalentRespecRules Talents { get => _talents; init => _talents = value; }

    /// <summary>
    /// The percentage of experience paid for a quest completed
    /// <paramref name="levelsBelow"/> levels under the character's turn-in: 100
    /// when not below it or when no ladder is set, otherwise read from
    /// <see cref="QuestXpPercentByLevelsBelow"/>, its last entry standing in for
    /// anything further.
    /// </summary>
    public int QuestXpPercent(int levelsBelow)
    {
        var ladder = QuestXpPercentByLevelsBelow;
        // A zero or negative gap means the character is not below the quest, and an empty ladder
        // has nothing to read, so both pay in full.
        if (levelsBelow <= 0 || ladder.Count == 0) return 100;
        // Gaps past the end clamp to the last entry: with the default ten-entry ladder, 5 below
        // gives 80 and 9 or 30 below both give 10.
        return ladder[System.Math.Min(levelsBelow, ladder.Count - 1)];
    }

    /// <summary>Out-of-combat regeneration, as a percentage of health.</summary>
    public int OutOfCombatHealthPercent { get => _outOfCombatHealthPercent; init => _outOfCombatHealthPercent = value; }

    /// <summary>Out-of-combat regeneration, as a percentage of mana.</summary>
    public int OutOfCombatResourcePercent { get => _outOfCombatResourcePercent; init => _outOfCombatResourcePercent = value; }

    /// <summary>The XP needed to advance from a level; zero outside 1 to below the cap.</summary>
    public int XpToNext(int level)
    {
        // Level 0, negative levels and the cap itself read as zero rather than indexing past the
        // filled part of the table.
        if (level < 1 || level >= MaxLevel) return 0;
        return _xpToNext[level]; // Authored to the cap; nothing is earned at it.
    }

    /// <summary>Total experience needed to reach a level from level 1.</summary>
    public long TotalXpToReach(int level)
    {
        long total = 0;
        // Sums the steps below the target, stopping at the cap; reaching level 3 is XpToNext(1) +
        // XpToNext(2), and levels at or under 1 total zero.
        for (var lower = 1; lower < System.Math.Min(level, MaxLevel); lower++) total += _xpToNext[lower];
        return total;
    }

    /// <summary>
    /// Experience from killing a mob, scaled by the level gap; a character at the
    /// level cap earns nothing.
    /// </summary>
    public int KillXp(int playerLevel, int mobLevel, int mobXpBase) =>
        playerLevel < MaxLevel ? (int)((long)mobXpBase * LevelDifference.XpPercent(mobLevel - playerLevel) / 100) : 0;

    /// <summary>The colour of the foe's level number before a fight: grey is beneath you, red is over you.</summary>
    public LevelDifficulty Difficulty(int playerLevel, int otherLevel) =>
        LevelDifference.Difficulty(otherLevel - playerLevel);

    /// <summary>
    /// Rulesets compare by level cap, curve, level-gap rules, stat formulas and talent rules.
    /// </summary>
    public bool Equals(ProgressionDef? other) =>
        other is not null
        && MaxLevel == other.MaxLevel
        && Curve == other.Curve
        && LevelDifference == other.LevelDifference
        && Stats == other.Stats
        && Talents == other.Talents;

    /// <summary>
    /// Equal rulesets always share a level cap, so hashing on it alone stays consistent with
    /// Equals, though every ruleset at the same cap lands in one bucket.
    /// </summary>
    public override int GetHashCode() => MaxLevel;
}
