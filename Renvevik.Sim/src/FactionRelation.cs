namespace Renvevik.Sim;

/// <summary>What a population culture thinks of another one.</summary>
public enum FactionRelation : byte
{
    Neutral = 0,
    Friendly,
    OpposingProtected,
    Hostile,
}
