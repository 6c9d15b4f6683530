/*
 * Internal getter-only contract for combat numbers: attack range, swing timer, damage bounds and
 * respawn ticks.
 */
namespace Renvevik.Content.Typed;

internal interface ICombatDto
{
    float AttackRange { get; }

    int SwingTimerTicks { get; }

    int DamageMin { get; }

    int DamageMax { get; }

    int RespawnTicks { get; }
}
