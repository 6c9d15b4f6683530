namespace Renvevik.Client.Hud;

/// <summary>How one kind of floating combat text is drawn: its colour, its size against the font, and whether it stands out bold.</summary>
internal readonly record struct CombatTextStyle(HudColor Color, float Scale, bool Bold);
