using Renvevik.Content.Typed;
using Renvevik.Sim;

namespace Renvevik.Content.Validation;

/// <summary>Player defaults: exactly one file, a start zone and start class that exist,
/// and sane movement, return, PvP flag and jump numbers (stories 4.3 and 8.1).</summary>
public sealed class PlayerDefaultsValidator : IContentValidator
{
    /// <summary>The longest PvP flag duration: an hour. The default (5 min) lives in
    /// player.json's pvpFlagSeconds; the ceiling stops a typo from pinning a player to
    /// PvP for so long the flag never wears off.</summary>
    public const int MaxPvpFlagSeconds = 3600;

    /// <summary>The tallest jump accepted: ten meters is more lift than the verticality
    /// designs need, and keeps a typo (a hundred) from launching the player out of the zone.</summary>
    public const float MaxJumpHeight = 10f;

    /// <summary>The heaviest gravity accepted: a hundred meters per second squared is already
    /// a pull so strong the player lands almost instantly; a typo far beyond it would just
    /// collapse the jump.</summary>
    public const float MaxGravity = 100f;

    /// <summary>The shortest air time a default jump may have, in ticks. Below this the jump
    /// is a twitch the player can't reliably act on, so the bounds reject it.</summary>
    public const int MinAirTimeTicks = 4;

    public string Name => "player-defaults";

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        // Zero files and two or more are both findings; the per-file checks below still run over
        // whatever valid files exist.
        int playerFiles = ContentJson.InCategory(content, "player").Count();
        if (playerFiles != 1)
            report.Add(this, "player/", $"Expected exactly one player defaults file, found {playerFiles}.");

        // Zone ids come from zones that parse, but class ids from the raw "id" field, so a class
        // file that fails its schema still counts as existing here.
        HashSet<string> zoneIds = new(
            ContentJson.ReadValid<ZoneDto>(content, "zones").Select(z => z.Value.Id), StringComparer.Ordinal);
        HashSet<string> classIds = ZoneValidator.RawIds(content, "classes");

        foreach ((ContentFile file, PlayerDefaultsDto player) in ContentJson.ReadValid<PlayerDefaultsDto>(content, "player"))
        {
            if (!IsPositive(player.MoveSpeed))
                report.Add(this, file.RelativePath,
                    $"moveSpeed must be a positive number, was {player.MoveSpeed}.");
            if (!zoneIds.Contains(player.StartZone))
                report.Add(this, file.RelativePath,
                    $"startZone '{player.StartZone}' is not a zone id.");
            // Zero is accepted on its own as "the same as respawnTicks"; any other value must lie
            // from respawnTicks to 72000, so with respawnTicks 600 a value of 300 is rejected.
            if (player.AutoReturnTicks != 0 &&
                (player.AutoReturnTicks < player.RespawnTicks || player.AutoReturnTicks > 72000))
                report.Add(this, file.RelativePath,
                    $"autoReturnTicks must be 0 (the same as respawnTicks) or from respawnTicks " +
                    $"({player.RespawnTicks}) to 72000, was {player.AutoReturnTicks}.");
            // Zero passes and stands for the default of 300 seconds, as the message states.
            if (player.PvpFlagSeconds < 0 || player.PvpFlagSeconds > MaxPvpFlagSeconds)
                report.Add(this, file.RelativePath,
                    $"pvpFlagSeconds must be 0 (the default, {300}) or from 1 to {MaxPvpFlagSeconds}, was {player.PvpFlagSeconds}.");
            if (!classIds.Contains(player.StartClass))
                report.Add(this, file.RelativePath,
                    $"startClass '{player.StartClass}' is not a class id.");
            CombatRules.Check(this, file, player, report);
            CheckJump(file, player, report);
        }
    }

    /// <summary>
    /// NaN and the infinities fail, since float.IsFinite is false for them and NaN also fails every
    /// comparison.
    /// </summary>
    internal static bool IsPositive(float value) => float.IsFinite(value) && value > 0;

    private void CheckJump(ContentFile file, PlayerDefaultsDto player, ContentValidationReport report)
    {
        // Height and gravity are judged first and kept in flags, because the air time check below
        // may only run when both are sane.
        bool heightOk = IsPositive(player.JumpHeight) && player.JumpHeight <= MaxJumpHeight;
        bool gravityOk = IsPositive(player.Gravity) && player.Gravity <= MaxGravity;

        if (!heightOk)
            report.Add(this, file.RelativePath,
                $"jumpHeight must be a positive number up to {MaxJumpHeight} m, was {player.JumpHeight}.");
        if (!gravityOk)
            report.Add(this, file.RelativePath,
                $"gravity must be a positive number up to {MaxGravity} m/s^2, was {player.Gravity}.");
        if (!float.IsFinite(player.AirControl) || player.AirControl is < 0 or > 1)
            report.Add(this, file.RelativePath,
                $"airControl must be between 0 and 1, was {player.AirControl}.");

        // A jump the player can act on: at least a few ticks off the ground. Only checkable
        // when both inputs are themselves sane.
        if (heightOk && gravityOk)
        {
            // Air time in seconds times the tick rate gives ticks; for example 0.1 s at 20 ticks a
            // second is 2 ticks, under MinAirTimeTicks of 4.
            float ticksInAir = JumpStats.FromHeight(player.JumpHeight, player.Gravity, 0f).AirTimeSeconds * Simulation.TickRate;
            if (ticksInAir < MinAirTimeTicks)
                report.Add(this, file.RelativePath,
                    $"a jump of {player.JumpHeight} m under gravity {player.Gravity} lasts {ticksInAir:F1} ticks; " +
                    $"it must last at least {MinAirTimeTicks}.");
        }
    }
}
