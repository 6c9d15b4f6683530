using System.Linq;
using Microsoft.Xna.Framework.Input;
using Renvevik.WorldApi;

namespace Renvevik.Client.Input;

/// <summary>
/// Which key fires each action-bar SLOT: 12 per row (keys 1..12), 36 across the three rows
/// (plain key, then shift+key, then ctrl+key). <b>Client-local</b>: what a key does is small
/// and client-only.
/// </summary>
internal sealed class ActionBarKeys
{
    /// <summary>
    /// Order matters: index 9 is D0, so slot 10 is "0" and slots 11 and 12 are "-" and "=".
    /// </summary>
    private static readonly Keys[] RowKeys =
        [Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9,
            Keys.D0, Keys.OemMinus, Keys.OemPlus];

    /// <summary>The default map: the number row (0, -, =); shift for the second row; ctrl for the third.</summary>
    public static ActionBarKeys Default { get; } = new(Enumerable.Range(0, AbilityBar.Keys)
        .Select(i => new KeyChord(RowKeys[i % 12], i / 12 == 1, i / 12 == 2)).ToArray());

    private readonly KeyChord[] _chords;

    /// <summary>Build a map from one chord per slot; anything else is a coding error, thrown.</summary>
    public ActionBarKeys(System.Collections.Generic.IReadOnlyList<KeyChord> chords)
    {
        System.ArgumentNullException.ThrowIfNull(chords);
        // Exactly 36 chords, one per slot, so slot index arithmetic never runs past the array.
        if (chords.Count != AbilityBar.Keys)
            throw new System.ArgumentException($"A key map has one chord per slot ({AbilityBar.Keys}).", nameof(chords));
        // Copied so a caller that later changes its list cannot change the map.
        _chords = chords.ToArray();
    }

    /// <summary>
    /// Slots are 1-based: slot 1 is index 0, and slot 0 or 37 throws IndexOutOfRangeException.
    /// </summary>
    public KeyChord ChordOf(int slot) => _chords[slot - 1];

    /// <summary>The slot (1-based) a press of <paramref name="key"/> with these modifiers would use, or none.</summary>
    public int? SlotFor(Keys key, bool shift, bool ctrl = false)
    {
        // The first matching slot wins, so a chord shared by two slots always fires the lower
        // slot.
        for (int i = 0; i < _chords.Length; i++)
            if (_chords[i].Key == key && _chords[i].Shift == shift && _chords[i].Ctrl == ctrl)
                return i + 1;
        return null;
    }

    /// <summary>Every key some slot uses, so the game can ask whether ONE of them was pressed.</summary>
    public System.Collections.Generic.IEnumerable<Keys> KeysUsed => _chords.Select(c => c.Key).Distinct();

    /// <summary>A chord's own text, for a tooltip and the rebind field; Keys.D1 is "1", as the player reads it.</summary>
    public string Label(int slot)
    {
        var c = ChordOf(slot);
        // D0..D9 are contiguous, so Keys.D7 minus Keys.D0 is 7 and gives "7".
        var key = c.Key switch
        {
            >= Keys.D0 and <= Keys.D9 => ((char)('0' + (c.Key - Keys.D0))).ToString(),
            Keys.OemMinus => "-",
            Keys.OemPlus => "=",
            _ => c.Key.ToString(),
        };
        // Ctrl is written before Shift; Default never sets both, so a label such as "Shift+3" is
        // typical.
        return (c.Ctrl ? "Ctrl+" : "") + (c.Shift ? "Shift+" : "") + key;
    }
}
