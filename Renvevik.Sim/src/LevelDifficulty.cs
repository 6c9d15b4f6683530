namespace Renvevik.Sim;

/// <summary>How a foe's level compares to the player's.</summary>
public enum LevelDifficulty : byte
{
    Gray = 1,
    Normal,
    Orange,
    Red,
}
