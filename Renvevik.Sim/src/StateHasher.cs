/*
 * Folds simulation values into a running 64-bit FNV-1a hash, one byte at a time, low byte first.
 * Every overload widens its input to a ulong, so each Add mixes exactly eight bytes. Callers such
 * as ThreatList.HashInto pass the hasher by ref so that it accumulates.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Renvevik.Sim;

internal struct StateHasher
{
    private const ulong OffsetBasis = 14695981039346656037UL;
    private const ulong Prime = 1099511628211UL;

    private ulong _hash;
    /// <summary>
    /// A default StateHasher has a zero _hash, so the first Add seeds the offset basis; until then
    /// Value reports the basis itself.
    /// </summary>
    private bool _started;

    public readonly ulong Value => _started ? _hash : OffsetBasis;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(ulong value)
    {
        if (!_started)
        {
            _hash = OffsetBasis;
            _started = true;
        }

        for (int i = 0; i < 8; i++)
        {
            _hash ^= unchecked((byte)(value >> (i * 8)));
            _hash *= Prime;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(long value) => Add(unchecked((ulong)value));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(int value) => Add(unchecked((uint)value));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(float value) => Add(BitConverter.SingleToInt32Bits(value));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(Vector3 value)
    {
        Add(value.X);
        Add(value.Y);
        Add(value.Z);
    }
}
