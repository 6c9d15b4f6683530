namespace Renvevik.Sim;

/// <summary>An order a player gives their companion.</summary>
public enum CompanionCommandKind : byte
{
    Attack = 1,
    Recall,
    SetStance,
}

/// <summary>How a companion behaves when not given an order.</summary>
public enum CompanionStance : byte
{
    None = 0,
    Guarding,
    Hunting,
    Holding,
}
