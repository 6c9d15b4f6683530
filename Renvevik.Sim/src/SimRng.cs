namespace Renvevik.Sim;

/// <summary>
/// The simulation's only source of chance: a seeded xorshift64* generator. The same seed gives
/// the same rolls on any machine, and its state is part of the state hash.
/// </summary>
public sealed class SimRng
{
    private ulong _state;

    public SimRng(ulong seed)
    {
        // A zero state would stay zero forever.
        _state = seed == 0 ? 0x9E3779B97F4A7C15UL : seed;
    }

    /// <summary>A number in [min, max); min when the range is empty.</summary>
    public int NextInt(int min, int max)
    {
        if (max <= min) return min;
        _state ^= _state >> 12;
        _state ^= _state << 25;
        _state ^= _state >> 27;
        var value = unchecked(_state * 2685821657736338717UL);
        return (int)(min + (long)((value >> 11) % (ulong)((long)max - min)));
    }

    internal void HashInto(ref StateHasher hasher) => hasher.Add(_state);
}
