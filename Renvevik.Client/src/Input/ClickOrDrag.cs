namespace Renvevik.Client.Input;

/// <summary>
/// A held button is a CLICK until it has MOVED: a click may pick something up, a drag may not.
/// A press is resolved on RELEASE: a release close to the press, with no travel past
/// <see cref="DragPixels" /> in between, is the click; a drag is not.
/// </summary>
internal sealed class ClickOrDrag
{
    /// <summary>How far a held button may travel, in pixels, and still be a click: past it is a drag.</summary>
    public const int DragPixels = 4;

    private (int X, int Y)? _downAt;
    private bool _dragged;

    /// <summary>Step one frame: <paramref name="down"/> is the button; the answer, on release, is where the press CLOSED, else null.</summary>
    public (int X, int Y)? Update(bool down, int x, int y)
    {
        if (down)
        {
            if (_downAt is { } start)
            {
                // Once set, the drag flag stays set until the next press, even if the cursor comes
                // back.
                if (Far(start, x, y)) _dragged = true;
            }
            else
            {
                // A new press starts here; the previous press's drag flag is cleared with it.
                _downAt = (x, y);
                _dragged = false;
            }
            return null;
        }
        // A release with no tracked press, such as after Cancel, gives nothing.
        if (_downAt is not { } at) return null;

        _downAt = null;
        // A click only if the button never travelled far and was released near where it went down.
        return !_dragged && !Far(at, x, y) ? (x, y) : null;
    }

    /// <summary>Forget the press - the window lost focus, so no release is coming to close it.</summary>
    public void Cancel() => _downAt = null;

    /// <summary>
    /// Each axis is tested on its own: a move of 4 pixels on both axes is still a click, 5 on
    /// either is a drag.
    /// </summary>
    private static bool Far((int X, int Y) start, int x, int y) =>
        System.Math.Abs(x - start.X) > DragPixels || System.Math.Abs(y - start.Y) > DragPixels;
}
