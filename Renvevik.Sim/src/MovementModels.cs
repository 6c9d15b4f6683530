namespace Renvevik.Sim;

/// <summary>
/// Bit flags for player input and movement results, which can combine: Moving | JumpHeld is 5.
/// </summary>
[Flags]
public enum InputFlags : byte
{
    None = 0,
    Moving = 1,
    AutoAttack = 2,
    JumpHeld = 4,
}

[Flags]
public enum MotionOutcome
{
    None = 0,
    Jumped = 1,
    Landed = 2,
}

public enum PropShape : byte
{
    Box = 1,
    Cone,
    Cylinder,
    Rock,
}
