using System.Numerics;

namespace Renvevik.WorldApi;

/// <summary>
/// Exponential follow written as a closed form in elapsed seconds, so the result does not
/// drift with the frame rate: several short steps land on the same value as one long step,
/// up to float rounding.
/// </summary>
public static class SmoothFollow
{
    /// <param name="timeConstantSeconds">
    /// Seconds for the remaining gap to shrink by a factor of e; non-positive snaps to the target.
    /// </param>
    /// <param name="elapsedSeconds">Seconds since the last render step; non-positive changes nothing.</param>
    public static float Toward(float current, float target, float timeConstantSeconds, float elapsedSeconds)
    {
        // A NaN or infinite current value snaps to the target, so a bad value cannot stay stuck.
        if (!float.IsFinite(current) || timeConstantSeconds <= 0f)
        {
            return target;
        }

        if (elapsedSeconds <= 0f)
        {
            return current;
        }

        // Each step keeps exp(-dt/tau) of the gap: with tau 0.1 s and dt 0.1 s, about 37% of the
        // gap is left.
        return target + (current - target) * MathF.Exp(-elapsedSeconds / timeConstantSeconds);
    }
}
