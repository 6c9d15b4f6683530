namespace Renvevik.Client.Hud;

/// <summary>
/// A display color as the HUD carries it: normalized R/G/B floats, kept free
/// of any rendering type so the HUD presentation stays platform-neutral.
/// </summary>
internal readonly record struct HudColor(float R, float G, float B);
