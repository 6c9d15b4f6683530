namespace Renvevik.Sim;

/// <summary>
/// One signal from the simulation to the rendering adapter:
/// damage numbers, death, projectiles, hit sparks. The adapter drives
/// animation and VFX off these — the sim itself never renders.
/// </summary>
/// <param name="Amount">Kind-dependent magnitude: post-mitigation damage for
/// DamageNumber, healing for HealNumber, a COPPER count for GoldDelta, an XP amount
/// for XpGain. Zero for AbilityUsed/Combo/PlayerDied/NpcDefeated.</param>
/// <param name="Flags">Semantic outcome / intent flags combined with bitwise OR;
/// None = neutral. DamageNumber carries Normal/Critical/Strong plus the resisted /
/// partially-resisted / vulnerable / miss / dodge / parry mitigation flags — explicit
/// outcome flags, never inferred from typed damage amounts. HealNumber carries
/// Heal/Critical/GlancingHeal.</param>
public readonly record struct SimEvent(
    long Tick,
    SimEventKind Kind,
    int SourceId,
    int TargetId,
    int Amount = 0,
    SimEventFlags Flags = SimEventFlags.None,
    // Ability id for AbilityUsed — drives the adapter's cast VFX. Also
    // available on hit-side events (the DamageNumber/HealNumber/etc. this
    // cast produced), where it lets the adapter tag downstream VFX back to
    // the originating cast. 0 = none.
    int Ability = 0,
    // Inventory events: Item is the item id; Reason is why the item
    // was added or removed.
    int Item = 0,
    ItemReason Reason = ItemReason.None,
    int Quest = 0);
