namespace Renvevik.Client.Hud;

/// <summary>
/// Frame-exact timing for one key hold: <see cref="PressedAt"/> is the press
/// datum, <see cref="SweepAt"/> is when the cooldown sweep first animated over
/// the slot (the first frame the element drew dimmed), and
/// <see cref="AnswerAt"/> is when the server's verdict resolved the press
/// (null until it does). The derived spans (press→sweep and press→answer)
/// are the press timing.
/// </summary>
/// <param name="Key">The raw key code the press was made with.</param>
/// <param name="PressedAt">Client clock time of the press (measurement datum).</param>
/// <param name="SweepAt">Client clock time of the first dimmed frame, or null if never reached.</param>
/// <param name="AnswerAt">Client clock time the server's verdict resolved the press, or null if it never arrived.</param>
internal readonly record struct PressTiming(
    int Key,
    TimeSpan PressedAt,
    TimeSpan? SweepAt,
    TimeSpan? AnswerAt);
