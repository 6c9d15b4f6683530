using System.Numerics;

namespace Renvevik.Sim;

/// <summary>How a control effect sorts for the per-category immunity.</summary>
public enum ControlCategory : byte
{
    None = 0,
    Stun,
    Incapacitate,
    Silence,
    Root,
    Slow,
}

/// <summary>What kind of forced motion moves the holder.</summary>
public enum ForcedMotionKind : byte
{
    None = 0,
    /// <summary>A dash: step, leap or rush the holder to a point.</summary>
    DashToTarget = 1,
}

/// <summary>Why a movement lock ended.</summary>
public enum ForcedMotionEnd : byte
{
    None = 0,
    Arrived = 1,
    TargetLost = 2,
    Blocked = 3,
    Stopped = 4,
    TimedOut = 5,
}
