using System.Numerics;
using Renvevik.Sim;

namespace Renvevik.Client.Input;

/// <summary>
/// The heading a walking player carries: the direction of the move, turned into a yaw by
/// <see cref="InputQuantizer.YawFromDirection" />. Standing still keeps the current heading.
/// <paramref name="backpedal" /> walks backwards while facing forwards, so the heading is taken
/// from <c>-dir</c>, not <c>+dir</c>.
/// </summary>
internal static class PlayerFacing
{
    public static float Next(float current, Vector2 moveDirection, bool backpedal)
    {
        // Carry the last yaw while holding still.
        if (moveDirection == Vector2.Zero) return current;
        // Backpedalling negates the move, so walking back along +X keeps the yaw of facing -X.
        return InputQuantizer.YawFromDirection(backpedal ? -moveDirection : moveDirection);
    }
}
