using System;
using System.Numerics;
#pragma warning disable IDE1006
#pragma warning disable S117

namespace Renvevik.Sim;

/// <summary>Mutable body state owned by the authoritative shard loop.</summary>
public struct PlayerMotionState
{
    public Vector3 Position;
    public Vector3 Velocity;
    public bool Grounded;
    public bool JumpHeldLast;
    public bool Moving;
    public byte MoveDir;
    public bool IsDead;
    public ForcedMotionState Forced;
    public int HeldTicks;

    // Slow: the percentage taken off the move speed, and how many ticks it lasts.
    public int SlowPercent;
    public int SlowTicks;

    // Root: how many ticks the player can't move at all.
    public int RootTicks;

    public readonly bool Held => HeldTicks > 0;
    public readonly bool Rooted => RootTicks > 0;

    /// <summary>Copies a snapshot's body into authoritative state.</summary>
    public static PlayerMotionState From(in EntitySnapshot e) => new()
    {
        Position = e.Position,
        Velocity = e.Velocity,
        Grounded = e.IsGrounded,
        JumpHeldLast = e.JumpHeld,
        Forced = e.Forced,
        IsDead = e.IsDead,
    };
}

/// <summary>
/// Player movement, called once per 50 ms tick:
/// horizontal input, jump, gravity and ground snap; nothing here knows about sockets.
/// </summary>
public sealed class PlayerMotion
{
    private readonly float _moveSpeed;
    private readonly JumpStats _jump;
    private readonly ZoneDef _zone;
    private readonly IGroundHeight _ground;

    public PlayerMotion(SimContent content, IGroundHeight ground)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(ground);
        _moveSpeed = content.Player.MoveSpeed;
        _jump = content.Player.Jump;
        _zone = content.Zone;
        _ground = ground;
        Obstacles = Sim.Obstacles.For(content, ground);
    }

    /// <summary>The zone's static collision, built from the same content.</summary>
    public Obstacles Obstacles { get; }

    /// <summary>One full tick: <see cref="ApplyInput"/> then <see cref="Move(ref PlayerMotionState)"/>.</summary>
    public MotionOutcome Tick(ref PlayerMotionState state, in SimInput input)
        => Tick(ref state, in input, forcedTarget: null, out _);

    public MotionOutcome Tick(
        ref PlayerMotionState state, in SimInput input, Vector3? forcedTarget, out ForcedMotionEnd ended)
        => ApplyInput(ref state, in input) | Move(ref state, forcedTarget, out ended);

    /// <summary>Reads the tick's input into the state and starts a jump on a fresh press while
    /// grounded and free to move. A dead body only tracks the jump button.</summary>
    public MotionOutcome ApplyInput(ref PlayerMotionState state, in SimInput input)
    {
        // A jump starts only on the rising edge of the button. Holding it down does not jump again
        // on landing.
        var jumpHeld = (input.Flags & InputFlags.JumpHeld) != 0;
        var jumpStarted = jumpHeld && !state.JumpHeldLast;
        state.JumpHeldLast = jumpHeld;

        // JumpHeldLast is updated before the dead check, so a press held through death does not
        // count as a fresh press afterwards.
        if (state.IsDead)
        {
            return MotionOutcome.None;
        }

        state.Moving = (input.Flags & InputFlags.Moving) != 0;
        state.MoveDir = input.MoveDir;

        if (jumpStarted && state.Grounded && !state.Forced.IsActive
            && !state.Held && !state.Rooted)
        {
            StartJump(ref state);
            return MotionOutcome.Jumped;
        }

        return MotionOutcome.None;
    }
    public MotionOutcome Move(ref PlayerMotionState state)
        => Move(ref state, forcedTarget: null, out _);

    /// <summary>Moves the body one tick, then counts down held, slow and root timers.</summary>
    public MotionOutcome Move(
        ref PlayerMotionState state, Vector3? forcedTarget, out ForcedMotionEnd ended)
    {
        var outcome = MoveOnce(ref state, forcedTarget, out ended);
        // The timers are decremented after the move, so a value of N affects exactly N ticks. They
        // never go below zero.
        state.HeldTicks = Math.Max(0, state.HeldTicks - 1);
        state.SlowTicks = Math.Max(0, state.SlowTicks - 1);
        state.RootTicks = Math.Max(0, state.RootTicks - 1);
        return outcome;
    }

    /// <param name="forcedTarget">The forced motion's destination, passed on to
    /// <see cref="ForcedMotion"/>.</param>
    private MotionOutcome MoveOnce(
        ref PlayerMotionState state, Vector3? forcedTarget, out ForcedMotionEnd ended)
    {
        ended = ForcedMotionEnd.None;

        if (state.Forced.IsActive && !state.IsDead)
        {
            ended = ForcedMotion.Step(
                ref state.Position, ref state.Velocity, ref state.Forced, forcedTarget,
                _zone, Obstacles);
            // During forced motion a grounded body stays on the ground, and one in the air keeps
            // falling under gravity.
            if (state.Grounded)
            {
                SnapToGround(ref state.Position, ref state.Velocity, ref state.Grounded, _ground);
                return MotionOutcome.None;
            }

            return Fall(ref state) ? MotionOutcome.Landed : MotionOutcome.None;
        }

        if (state.Grounded)
        {
            var groundWish = state.IsDead ? Vector2.Zero : DesiredGroundVelocity(in state);
            // 0.05 is one tick in seconds; for example, 6 m/s moves the body 0.3 m per tick.
            MoveTo(ref state.Position, ref state.Velocity,
                state.Position.X + (groundWish.X * 0.05f),
                state.Position.Z + (groundWish.Y * 0.05f), _zone);
            SnapToGround(ref state.Position, ref state.Velocity, ref state.Grounded, _ground);
            return MotionOutcome.None;
        }

        var horizontal = new Vector2(state.Velocity.X, state.Velocity.Z);
        if (state.IsDead)
        {
            horizontal = Vector2.Zero;
        }
        else
        {
            // Air control: steer toward the wished ground velocity, changing it by at most
            // AirControl times the move speed per second.
            var change = DesiredGroundVelocity(in state) - horizontal;
            // For example, with AirControl 2 and move speed 6, the horizontal velocity changes by
            // at most 0.6 m/s per tick.
            var maxDelta = _jump.AirControl * _moveSpeed * 0.05f;
            var length = change.Length();
            if (length > maxDelta)
            {
                change *= maxDelta / length;
            }

            horizontal += change;
        }

        MoveTo(ref state.Position, ref state.Velocity,
            state.Position.X + (horizontal.X * 0.05f),
            state.Position.Z + (horizontal.Y * 0.05f), _zone);

        return Fall(ref state) ? MotionOutcome.Landed : MotionOutcome.None;
    }

    /// <summary>Horizontal step clamped to the zone's bounds; velocity is the clamped distance
    /// over the tick.</summary>
    internal static void MoveTo(
        ref Vector3 position, ref Vector3 velocity, float x, float z, ZoneDef zone)
    {
        // Positions are kept within the zone's [0, Size] bounds. The velocity is recomputed from
        // the clamped step, so at a wall it drops to zero along that axis.
        var clampedX = Math.Clamp(x, 0, zone.SizeX);
        var clampedZ = Math.Clamp(z, 0, zone.SizeZ);
        velocity.X = (clampedX - position.X) / 0.05f;
        velocity.Z = (clampedZ - position.Z) / 0.05f;
        position.X = clampedX;
        position.Z = clampedZ;
    }

    internal static void SnapToGround(
        ref Vector3 position, ref Vector3 velocity, ref bool grounded, IGroundHeight ground)
    {
        position.Y = ground.HeightAt(position.X, position.Z);
        velocity.Y = 0;
        grounded = true;
    }

    private void StartJump(ref PlayerMotionState state)
    {
        var horizontal = DesiredGroundVelocity(in state);
        state.Velocity = new Vector3(horizontal.X, _jump.JumpVelocity, horizontal.Y);
        state.Grounded = false;
    }

    /// <returns>Whether the body landed on the ground this tick.</returns>
    private bool Fall(ref PlayerMotionState state)
    {
        var gravity = _jump.Gravity;
        // This is the constant-acceleration step over one tick, y + v·t − ½·g·t², with t = 0.05.
        var nextY = state.Position.Y
            + (state.Velocity.Y * 0.05f)
            - (0.5f * gravity * 0.05f * 0.05f);

        // Lands when the next height reaches the ground under the already moved position.
        if (nextY <= _ground.HeightAt(state.Position.X, state.Position.Z))
        {
            SnapToGround(ref state.Position, ref state.Velocity, ref state.Grounded, _ground);
            return true;
        }

        state.Position.Y = nextY;
        // The velocity update follows the position update, so the position uses the velocity from
        // the start of the tick.
        state.Velocity.Y -= gravity * 0.05f;
        return false;
    }

    private Vector2 DesiredGroundVelocity(in PlayerMotionState state)
    {
        if (!state.Moving || state.Held || state.Rooted)
        {
            return Vector2.Zero;
        }

        var direction = InputQuantizer.DirectionFromYaw(InputQuantizer.DequantizeMoveDir(state.MoveDir));
        return direction * SpeedOf(in state);
    }

    /// <summary>The effective ground speed: the base move speed, reduced by the active
    /// slow's percentage.</summary>
    private float SpeedOf(in PlayerMotionState state)
    {
        if (state.SlowTicks <= 0 || state.SlowPercent <= 0)
        {
            return _moveSpeed;
        }

        // The slow percentage is clamped to 0–100, so the speed is never negative; for example, a
        // 30% slow takes 6 m/s down to 4.2 m/s.
        return _moveSpeed * (100 - Math.Clamp(state.SlowPercent, 0, 100)) / 100f;
    }

}
