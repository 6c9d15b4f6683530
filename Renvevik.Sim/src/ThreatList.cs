/*
 * Keeps a small threat table as two parallel arrays in ascending id order and finds entries by
 * binary search. Set inserts or overwrites, Add builds on Get, and Top picks the leader. HashInto
 * feeds the table to StateHasher in id order.
 */
namespace Renvevik.Sim;

/// <summary>A short threat table: entity id -> threat value, kept sorted by id.</summary>
internal sealed class ThreatList
{
    /// <summary>
    /// Index i pairs _ids[i] with _values[i]. Only the first Count slots are live, and both arrays
    /// double from four when full.
    /// </summary>
    private int[] _ids = new int[4];
    private long[] _values = new long[4];

    public int Count { get; private set; }

    public int IdAt(int index) => _ids[index];

    public long ValueAt(int index) => _values[index];

    public long Get(int id)
    {
        int i = Find(id);
        // An absent id reads as zero, so Add on a new id stores just the amount.
        return i < 0 ? 0 : _values[i];
    }

    public bool Contains(int id) => Find(id) >= 0;

    public void Add(int id, long amount) => Set(id, Get(id) + amount);

    public void Set(int id, long value)
    {
        int i = Find(id);
        if (i >= 0)
        {
            _values[i] = value;
            return;
        }

        // Find gave the complement of the insertion point: with ids {2, 5}, inserting 4 gives
        // index 1, so 5 shifts to 2.
        i = ~i;
        if (Count == _ids.Length)
        {
            Array.Resize(ref _ids, Count * 2);
            Array.Resize(ref _values, Count * 2);
        }

        Array.Copy(_ids, i, _ids, i + 1, Count - i);
        Array.Copy(_values, i, _values, i + 1, Count - i);
        _ids[i] = id;
        _values[i] = value;
        Count++;
    }

    public bool Remove(int id)
    {
        int i = Find(id);
        if (i < 0)
        {
            return false;
        }

        Count--;
        Array.Copy(_ids, i + 1, _ids, i, Count - i);
        Array.Copy(_values, i + 1, _values, i, Count - i);
        return true;
    }

    /// <summary>
    /// Only the count resets; old entries stay in the arrays, outside the searched range.
    /// </summary>
    public void Clear() => Count = 0;

    /// <summary>Highest-threat entry by value. Returns the lowest id on ties.</summary>
    public (int Id, long Value) Top()
    {
        int best = -1;
        for (int i = 0; i < Count; i++)
        {
            // A strict > keeps the earliest index among equal values, which with ascending ids is
            // the lowest id; an empty list returns (0, 0).
            if (best < 0 || _values[i] > _values[best])
            {
                best = i;
            }
        }

        return best < 0 ? (0, 0) : (_ids[best], _values[best]);
    }

    public void HashInto(ref StateHasher hasher)
    {
        // The count goes first and the pairs follow in id order, so equal tables hash alike
        // whatever order their ids were added in.
        hasher.Add(Count);
        for (int i = 0; i < Count; i++)
        {
            hasher.Add(_ids[i]);
            hasher.Add(_values[i]);
        }
    }

    private int Find(int id) => Array.BinarySearch(_ids, 0, Count, id);
}
