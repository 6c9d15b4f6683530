using System.Globalization;
using Renvevik.Sim;

namespace Renvevik.Client.Hud;

/// <summary>One rendered floating combat-text item: <c>Age</c> grows from zero toward
/// <see cref="CombatText.Lifetime"/>, and <c>Lane</c> (0/1/2) is the side-by-side slot used
/// when several texts land on the same entity in the same frame.</summary>
/// <param name="EntityId">The entity the text floats over.</param>
/// <param name="Text">What is shown — a pre-computed number/word.</param>
/// <param name="Kind">Which accent palette to style against (see <see cref="CombatText.Styles"/>).</param>
/// <param name="Age">How long ago this text was spawned.</param>
/// <param name="Lane">The side-by-side slot (0/1/2); see <see cref="CombatText.LaneOffset"/>.</param>
internal readonly record struct FloatingText(
    int EntityId,
    string Text,
    CombatTextKind Kind,
    TimeSpan Age,
    int Lane);

/// <summary>
/// The client-side floating-text system: turns the simulation's per-frame events into
/// short-lived floating words above whichever entity each one concerns, and owns the fixed
/// rise/fade maths a renderer needs to draw them — no MonoGame anywhere in this type,
/// so the interesting behaviour is testable headlessly without a window.
/// </summary>
internal sealed class CombatText
{
    /// <summary>How long a floating text lives before it is removed.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(1.3);

    /// <summary>How many logical pixels a text rises over its whole lifetime.</summary>
    public const float RisePixels = 60f;

    /// <summary>Side-by-side slots per entity, so two texts landing the same frame do not
    /// collide on the same pixel.</summary>
    public const int Lanes = 3;

    /// <summary>
    /// This is the cap on live texts across all entities, enforced at the end of each Update.
    /// </summary>
    private const int MaxTexts = 60;

    private readonly List<FloatingText> _texts = [];

    /// <summary>Every live text, in the order they were spawned.</summary>
    public IReadOnlyList<FloatingText> Texts => _texts;

    /// <summary>Shared across the whole client, not per spawn.</summary>
    private static readonly IReadOnlyDictionary<CombatTextKind, CombatTextStyle> _styles = new Dictionary<CombatTextKind, CombatTextStyle>
    {
        [CombatTextKind.Damage] = new(new(1f, 1f, 1f),          1.4f, false),
        [CombatTextKind.Crit] = new(new(1f, 0.8f, 0.15f),       2.2f, true),
        [CombatTextKind.DamageTaken] = new(new(1f, 0.3f, 0.25f), 1.4f, false),
        [CombatTextKind.Heal] = new(new(0.35f, 1f, 0.35f),      1.4f, false),
        [CombatTextKind.Evade] = new(new(0.75f, 0.75f, 0.8f),   1.3f, false),
        [CombatTextKind.Absorbed] = new(new(0.55f, 0.8f, 1f),   1.3f, false),
        [CombatTextKind.Immune] = new(new(0.85f, 0.85f, 0.9f),  1.3f, true),
        [CombatTextKind.Saved] = new(new(1f, 0.9f, 0.5f),       1.6f, true),
        [CombatTextKind.Mirrored] = new(new(0.7f, 0.9f, 1f),    1.4f, true),
    };

    /// <summary>The fixed styling per text kind — one table, shared across the whole client.</summary>
    public static IReadOnlyDictionary<CombatTextKind, CombatTextStyle> Styles => _styles;

    /// <summary>
    /// Invariant culture keeps the digits fixed, for example 1234 and never "1.234" or "1 234",
    /// whatever the client locale is.
    /// </summary>
    private static string Number(int amount) => amount.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The floating text for a saving ability: its name as content knows it, if content is
    /// available at all; otherwise a plain word.
    /// </summary>
    public static string SavedText(SimEvent e, SimContent? content)
    {
        // Without content, or when the number is unknown to it, the text falls back to the plain
        // word "Saved!".
        AbilityDef? ability = content?.AbilityByNumber(e.Ability);
        return ability is null ? "Saved!" : $"{ability.Name}!";
    }

    /// <summary>The chat-log line for damage an ability spared — owned here, not by
    /// the chat box itself, so the line is testable without constructing a MonoGame
    /// <see cref="Microsoft.Xna.Framework.Graphics.SpriteFont"/>.</summary>
    public static string SparedChatLine(SimEvent e, SimContent? content)
    {
        AbilityDef? ability = content?.AbilityByNumber(e.Ability);
        // Invariant formatting applies to the interpolated amount as well, so the chat line reads
        // the same in every locale.
        return string.Create(CultureInfo.InvariantCulture, $"{(ability is null ? "Something" : ability.Name)} spared you {e.Amount} damage.");
    }

    /// <summary>
    /// The small, pure, no-state core of this system: the table that decides what a text
    /// says, what kind it is, and which entity it floats over, given one event and the local
    /// character's id — nothing about MonoGame or time lives here. A <see langword="null"/>
    /// result means "draw nothing" for this event.
    /// </summary>
    public static (int EntityId, CombatTextKind Kind, string? Text)? Classify(SimEvent e, int me)
        => Classify(e, me, content: null);

    /// <summary>
    /// The full classification table, consulting <paramref name="content"/> (when available)
    /// only for the ability's name — kind and target never depend on it.
    /// </summary>
    public static (int EntityId, CombatTextKind Kind, string? Text)? Classify(SimEvent e, int me, SimContent? content)
    {
        switch (e.Kind)
        {
            case SimEventKind.CheatedDeath:
                // Both directions float the text over the target, whichever side the local
                // character is on.
                if (e.SourceId == me || e.TargetId == me)
                    return (e.TargetId, CombatTextKind.Saved, SavedText(e, content));
                return null;

            case SimEventKind.SpellMirrored:
                if (e.SourceId == me || e.TargetId == me)
                    return (e.TargetId, CombatTextKind.Mirrored, "Mirrored!");
                return null;

            case SimEventKind.Hit:
                // A hit on the local character is reported from its own side, even when it is also
                // the source. A zero amount with no Absorbed flag still shows as "-0".
                if (e.TargetId == me)
                    return e.Amount == 0 && (e.Flags & SimEventFlags.Absorbed) != 0
                        ? (me, CombatTextKind.Absorbed, "Absorbed")
                        : (me, CombatTextKind.DamageTaken, "-" + Number(e.Amount));
                // Only the target's side changes with the flags. Absorbed takes priority over
                // Critical, so an absorbed crit reads "Absorbed" rather than "0!".
                if (e.SourceId == me)
                {
                    if (e.Amount == 0 && (e.Flags & SimEventFlags.Absorbed) != 0)
                        return (e.TargetId, CombatTextKind.Absorbed, "Absorbed");
                    return (e.Flags & SimEventFlags.Crit) != 0
                        ? (e.TargetId, CombatTextKind.Crit, Number(e.Amount) + "!")
                        : (e.TargetId, CombatTextKind.Damage, Number(e.Amount));
                }
                return null;

            case SimEventKind.Healed:
                // Only positive heals the local character received or cast.
                return e.Amount > 0 && (e.TargetId == me || e.SourceId == me)
                    ? (e.TargetId, CombatTextKind.Heal, "+" + Number(e.Amount))
                    : null;

            case SimEventKind.Evade:
                // This appears only for the local character's own attacks. An evade by the local
                // character as target produces nothing.
                return e.SourceId == me ? (e.TargetId, CombatTextKind.Evade, "Evade") : null;

            case SimEventKind.ControlImmune:
                return e.SourceId == me || e.TargetId == me
                    ? (e.TargetId, CombatTextKind.Immune, "Immune")
                    : null;

            default:
                return null;
        }
    }

    /// <summary>
    /// Advances lifetimes by <paramref name="elapsed"/>, drops any text that aged out, then
    /// spawns new texts from this frame's simulation events. <paramref name="me"/> is the
    /// local character's entity id, or <see langword="null"/> when none is known yet — in
    /// which case the pass still ages out existing texts, but spawns nothing.
    /// </summary>
    public void Update(IReadOnlyList<SimEvent> events, int? me, TimeSpan elapsed)
    {
        ArgumentNullException.ThrowIfNull(events);

        // Age out first, so anything already past its lifetime is gone before new texts spawn.
        for (int i = _texts.Count - 1; i >= 0; i--)
        {
            // The item is a readonly record struct, so `with` makes a new copy. It has to be
            // written back into the list or removed, and changing t alone would not touch the
            // list.
            FloatingText t = _texts[i];
            t = t with { Age = t.Age + elapsed };
            // The check uses >=, so a text whose age reaches exactly Lifetime goes in this pass.
            // Rise therefore never sees a progress of 1 or more on a live text.
            if (t.Age >= Lifetime)
                _texts.RemoveAt(i);
            else
                _texts[i] = t;
        }

        // Ageing has already happened by this point, so existing texts still expire while no local
        // character is known.
        if (me is not { } local)
            return;

        foreach (SimEvent e in events)
        {
            (int entityId, CombatTextKind kind, string? text)? result = Classify(e, local, Content);
            // A null Text is skipped here as well as a null result, so a classification can
            // decline to draw without needing a separate kind.
            if (result is not { } r || r.text is null)
                continue;

            // Lane: how many texts on this same entity were spawned this frame, modulo
            // Lanes — 0, 1, 2 for the first, second, third (and wrapping), side by side instead
            // of overlapping.
            int lane = _texts.Count(t => t.EntityId == r.entityId && t.Age == TimeSpan.Zero) % Lanes;
            // Age zero marks a text spawned in this pass, because ageing has already run, so every
            // older text has Age above zero whenever elapsed is positive. With a zero elapsed,
            // earlier texts also still count and take up lanes.
            _texts.Add(new FloatingText(r.entityId, r.text, r.kind, TimeSpan.Zero, lane));
        }

        // The trim runs after spawning and drops from the front, which holds the oldest texts
        // since they are added in spawn order. With 60 live texts and 5 new ones, the 5 oldest go,
        // even if they are still well inside their lifetime.
        if (_texts.Count > MaxTexts)
            _texts.RemoveRange(0, _texts.Count - MaxTexts);
    }

    /// <summary>Drops every text.</summary>
    public void Clear() => _texts.Clear();

    /// <summary>Optional content, so abilities show their names on floating text and the
    /// chat log.</summary>
    public SimContent? Content { get; set; }

    /// <summary>How far, in logical pixels, <paramref name="t"/> has risen above its spawn
    /// point by now — <see cref="RisePixels"/> scaled by how far through its
    /// <see cref="Lifetime"/> it is; <c>t.Text</c> itself is what a renderer draws, positioned
    /// this far above the entity and offset by <see cref="LaneOffset"/>.</summary>
    public static float Rise(FloatingText t) => RisePixels * (float)(t.Age / Lifetime);

    /// <summary>The fade alpha for <paramref name="t"/> at its current age: fully opaque for
    /// the first two thirds of its life, then fading to zero linearly over the last third.</summary>
    public static float Alpha(FloatingText t)
    {
        var progress = (float)(t.Age / Lifetime);
        // Up to this fraction of Lifetime the text stays fully opaque. With a Lifetime of 1.3 s,
        // that is about 0.87 s.
        const float holdFraction = 2f / 3f;
        // The last third maps progress 2/3..1 onto alpha 1..0. At 0.8 of the lifetime, alpha is (1
        // - 0.8) * 3 = 0.6. The clamp keeps the value between 0 and 1 for any age past Lifetime.
        return progress < holdFraction ? 1f : Math.Clamp((1f - progress) * 3f, 0f, 1f);
    }

    /// <summary>The horizontal offset, in logical pixels, for side-by-side lane
    /// <paramref name="lane"/> — 0 means centred on the entity, 1 means to the right, 2 to the left.</summary>
    public static float LaneOffset(int lane) => lane switch
    {
        1 => 34f,
        2 => -34f,
        _ => 0f,
    };
}
