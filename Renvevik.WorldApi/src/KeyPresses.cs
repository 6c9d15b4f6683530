namespace Renvevik.WorldApi;

/// <summary>
/// Turns polled key state into single presses. A key that went down and came up between two
/// sampled frames is still one press: the key events (which can arrive several to a frame)
/// and the polled state are consulted together.
/// </summary>
public sealed class KeyPresses<TKey> where TKey : notnull
{
    private readonly HashSet<TKey> _wentDown = [];

    /// <summary>
    /// Key-downs gather until EndFrame, so a press and release inside one frame are still seen by
    /// Pressed.
    /// </summary>
    public void OnKeyDown(TKey key) => _wentDown.Add(key);

    /// <summary>A press: the key was up last frame and is down now or went down since.</summary>
    public bool Pressed(TKey key, bool downNow, bool downLastFrame) =>
        !downLastFrame && (downNow || _wentDown.Contains(key));

    /// <summary>The key is down now, or was pressed since the last frame.</summary>
    public bool HeldOrTapped(TKey key, bool downNow, bool downLastFrame) =>
        downNow || Pressed(key, downNow, downLastFrame);

    /// <summary>
    /// Call this once per frame, after all Pressed checks, or a press is either lost or counted
    /// twice.
    /// </summary>
    public void EndFrame() => _wentDown.Clear();
}
