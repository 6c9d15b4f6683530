namespace Renvevik.WorldApi;

/// <summary>
/// Decides which frames count as "jump pressed" for the move message: each key-down counts
/// for at least MinHeldInputs inputs, so a tap shorter than one input still gets through.
/// </summary>
public sealed class JumpInputLatch
{
    public const int MinHeldInputs = 3;
    private bool _held;
    private int _inputsLeft;

    public void SetHeld(bool held)
    {
        // Only the key-down edge arms the countdown, so holding the key does not restart it on
        // each call.
        if (held && !_held)
        {
            _inputsLeft = MinHeldInputs;
        }

        _held = held;
    }

    public bool NextInput()
    {
        // A tap released before the next input still counts for MinHeldInputs inputs; a key held
        // longer counts for as long as it is held.
        var pressed = _held || _inputsLeft > 0;
        if (_inputsLeft > 0)
        {
            _inputsLeft--;
        }

        return pressed;
    }
}
