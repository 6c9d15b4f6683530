using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>The character sheet's content, the difficulty of a level, and whether the character is in combat.</summary>
public interface ICharacterSheet
{
    CharacterSheet? Sheet { get; }

    /// <summary>
    /// Takes a level, not an entity, so any level can be rated against the character.
    /// </summary>
    LevelDifficulty DifficultyOf(int level);

    bool InCombat { get; }
}

/// <summary>The talent trees, the latest refusal and reset, and spending or resetting talents.</summary>
public interface ITalents
{
    TalentsView Talents { get; }

    TalentRefusal? LastTalentRefusal { get; }

    TalentReset? LastTalentReset { get; }

    /// <summary>
    /// A refusal is reported on LastTalentRefusal instead of a return value.
    /// </summary>
    void SpendTalent(int talent);

    void ResetTalents();
}
