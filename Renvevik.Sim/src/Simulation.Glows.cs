namespace Renvevik.Sim;
public sealed partial class Simulation
{
    /// <summary>The ability number of the player's glow — glowing ones (radiances, faq #127).</summary>
    public int GlowOf(int id) => _entities.TryGetValue(id, out var entity) ? entity.RadianceNumber : 0;

    /// <summary>Each player glowing with a radiance drops another on every party member alive in range (faq #127).</summary>
    private void PulseGlows()
    {
        foreach (var glower in _entities.Values)
        {
            if (glower.Kind is not EntityKind.Player || glower.RadianceNumber is 0) continue;
            var number = glower.RadianceNumber;
            var rank = RankOf(glower, number);
            // A dead glower, or one whose ability no longer has a radiance, loses its glow instead
            // of pulsing.
            var ability = glower.IsDead || rank is 0 ? null : AbilityFor(glower, number, rank);
            if (ability?.Radiance is not { } radiance) { glower.RadianceNumber = 0; continue; }

            _glowFriends.Clear();
            GridOf(EntityKind.Player).Within(glower.Position, radiance.Radius, _glowFriends);
            // The grid returns players in no fixed order; sorting by id keeps aura application
            // deterministic.
            _glowFriends.Sort((a, b) => a.Id.CompareTo(b.Id)); // world order, not grid order (faq #86)
            foreach (var friend in _glowFriends)
                if (CanHelp(glower, friend))
                    foreach (var effect in ability.Effects)
                        if (effect is ApplyAuraEffect aura)
                            ApplyAuraEffect(glower, friend, aura, number, false, ability, null, true);
        }
    }
}
