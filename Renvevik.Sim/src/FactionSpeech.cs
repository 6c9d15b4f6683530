using System.Globalization;
using System.Text;

namespace Renvevik.Sim;

/// <summary>
/// Talk as the server handles it. The client's ChatBubbles colours and ranges its own rendering,
/// but it must never decide what a sender is heard to say.
/// </summary>
public static class FactionSpeech
{
    public const int MaxLength = 120;

    /// <summary>
    /// A GM line may run to twice the normal limit.
    /// </summary>
    public const int MaxGmLength = 240;

    public const float SayRange = 25f;
    public const float YellRange = 100f;

    /// <summary>
    /// Generous for talk, well clear of anything a bot would script. The unit is messages per
    /// window, set here rather than guessed at in handler code.
    /// </summary>
    public const int MessagesPerWindow = 5;
    /// <summary>
    /// Five messages per 200 ticks; at 20 ticks a second that is five in ten seconds.
    /// </summary>
    public const int WindowTicks = 200;

    public static float RangeOf(ChatKind kind) => kind == ChatKind.Yell ? FactionSpeech.YellRange : FactionSpeech.SayRange;

    /// <summary>Another faction hears gibberish.</summary>
    public static bool Scrambles(int speakerFaction, int listenerFaction)
    {
        // Neutral listeners hear other Neutrals plainly; only differing ids scramble.
        return speakerFaction != listenerFaction;
    }

    /// <summary>Removes control characters and outer spaces rather than rejecting the whole message.</summary>
    public static string Clean(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // The normal message limit keeps this on the stack; only oversized input needs a
        // temporary heap buffer.
        var chars = text.Length <= 256 ? stackalloc char[text.Length] : new char[text.Length];

        for (var i = 0; i < text.Length; i++)
        {
            // Control characters become spaces first, so the later trim removes those at either
            // end too.
            chars[i] = char.IsControl(text[i]) ? ' ' : text[i];
        }

        return chars.Trim().ToString();
    }

    public static bool IsValid(string text)
    {
        // Whitespace-only text fails here, so a message that cleans down to nothing is rejected.
        if (string.IsNullOrWhiteSpace(text) || text.Length > FactionSpeech.MaxLength)
        {
            return false;
        }

        foreach (var c in text)
        {
            if (char.IsControl(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The syllables one faction's speech is made of, so the two read as different languages at a glance.</summary>
    private static readonly string[] OathboundSyllables =
        ["al", "en", "mar", "oth", "ve", "lor", "ise", "dar", "hal", "ren", "wyn", "ost", "el", "ae", "thal", "mer", "cor", "ian", "sel", "ra"];

    private static readonly string[] UnboundSyllables =
        ["kra", "gor", "ush", "bak", "ruk", "ska", "tor", "dru", "hask", "ob", "zar", "gul", "rek", "ma", "fen", "brak", "ug", "sko", "nar", "vek"];

    private static readonly string[] OtherSyllables =
        ["na", "lo", "ri", "ma", "te", "su", "ko", "vi", "da", "pe", "ul", "sa"];

    /// <summary>
    /// Any unknown or null faction id falls back to the shared syllable set.
    /// </summary>
    private static string[] SyllablesOf(string factionId) => factionId switch
    {
        "oathbound" => OathboundSyllables,
        "unbound" => UnboundSyllables,
        _ => OtherSyllables
    };

    /// <summary>
    /// Turns speech into the sounds of a faction's own tongue while keeping it apart. Each word
    /// always becomes the same syllables, so a repeated line is still recognisably repeated, only
    /// the meaning is gone. Letter case, spacing and punctuation come through unchanged.
    /// </summary>
    public static string Scramble(string text, string speakerFactionId)
    {
        // A null speaker faction id is allowed and takes the fallback syllables.
        ArgumentNullException.ThrowIfNull(text);

        var syllables = FactionSpeech.SyllablesOf(speakerFactionId);
        var sb = new StringBuilder(text.Length);
        var i = 0;
        while (i < text.Length)
        {
            // Non-word characters are copied one by one, keeping spacing and punctuation where
            // they were.
            if (!FactionSpeech.IsWordChar(text[i]))
            {
                sb.Append(text[i++]);
                continue;
            }

            var start = i;
            while (i < text.Length && FactionSpeech.IsWordChar(text[i]))
            {
                i++;
            }

            // Each word is scrambled alone, keyed only by its own letters, so the same word always
            // comes out the same.
            FactionSpeech.AppendWord(sb, text.AsSpan(start, i - start), syllables);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Unicode letters and digits, surrogate halves and combining marks. A letter that decomposes
    /// (é as e and a combining accent) would otherwise split one word into several, each
    /// scrambled alone.
    /// </summary>
    private static bool IsWordChar(char c)
    {
        return char.IsLetterOrDigit(c) || char.IsSurrogate(c)
            || CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;
    }

    private static void AppendWord(StringBuilder into, ReadOnlySpan<char> word, string[] syllables)
    {
        // Lower-cased one character at a time, so the seed does not depend on letter case.
        // Only a word longer than the stack buffer pays for a heap buffer.
        const int StackSize = 128;

        // The buffer holds the lower-case form used for the seed and for the same-spelling check.
        var lower = word.Length <= StackSize ? stackalloc char[word.Length] : new char[word.Length];
        for (var i = 0; i < word.Length; i++)
        {
            lower[i] = char.ToLowerInvariant(word[i]);
        }

        var seed = FactionSpeech.Fnv1a(lower);

        // Retry with another seed when the result happens to spell the source word.
        var built = new StringBuilder(word.Length + 4);
        for (var attempt = 0; attempt < 4; attempt++)
        {
            // Each retry moves the seed by a fixed large odd step, so the attempts draw different
            // sequences.
            FactionSpeech.Build(built, syllables, seed + (uint)(attempt * unchecked((int)0x9E3779B9)), word.Length);
            if (!FactionSpeech.SameLetters(built, lower))
            {
                break;
            }

            // After four spellings that still match the source, one extra syllable is appended, so
            // the result is longer and cannot match.
            if (attempt == 3)
            {
                built.Append(syllables[(int)(seed % (uint)syllables.Length)]);
            }
        }

        // A single capital letter counts as a capitalised word, not a shout.
        var shout = word.Length > 1 && FactionSpeech.IsAllUpper(word);
        for (var i = 0; i < built.Length; i++)
        {
            var c = built[i];
            // Only letter case is carried over; the output keeps the source word's length unless
            // the fallback lengthened it.
            into.Append(shout || (i == 0 && char.IsUpper(word[0])) ? char.ToUpperInvariant(c) : c);
        }
    }

    private static void Build(StringBuilder built, string[] syllables, uint seed, int length)
    {
        built.Clear();
        // A zero state would stay zero under xorshift forever, so zero is replaced.
        var state = seed == 0 ? 0x6D2B79F5u : seed;
        while (built.Length < length)
        {
            // An xorshift step; the same seed always gives the same syllables.
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            built.Append(syllables[(int)(state % (uint)syllables.Length)]);
        }

        // Cuts the last syllable so the output has exactly the source word's length.
        built.Length = length;
    }

    private static bool SameLetters(StringBuilder built, ReadOnlySpan<char> lower)
    {
        if (built.Length != lower.Length)
        {
            return false;
        }

        for (var i = 0; i < lower.Length; i++)
        {
            if (built[i] != lower[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Shouting in one tongue should still read as shouting in another.</summary>
    private static bool IsAllUpper(ReadOnlySpan<char> word)
    {
        // Digits and marks neither break nor make a shout; at least one capital is needed.
        var shout = false;
        foreach (var c in word)
        {
            if (char.IsLower(c))
            {
                return false;
            }

            shout |= char.IsUpper(c);
        }

        return shout;
    }

    private static uint Fnv1a(ReadOnlySpan<char> text)
    {
        // FNV-1a, 32-bit offset basis and prime.
        var hash = 2166136261u;
        foreach (var c in text)
        {
            // The UTF-16 code unit, low byte then high byte.
            hash = (hash ^ (byte)c) * 16777619u;
            hash = (hash ^ (byte)(c >> 8)) * 16777619u;
        }

        return hash;
    }
}

/// <summary>Counts one requester's recent messages so a bot scripting chat is cut off.</summary>
public sealed class SpeechRateLimit
{
    private readonly long[] _recent = new long[FactionSpeech.MessagesPerWindow];
    private int _next;
    private int _count;

    /// <summary>
    /// Holds the last five accepted ticks; a sixth is refused while the oldest is under 200 ticks
    /// old. Refused attempts are not recorded.
    /// </summary>
    public bool TryTake(long tick)
    {
        // _next points at the oldest entry once the ring is full.
        if (_count == _recent.Length && tick - _recent[_next] < FactionSpeech.WindowTicks)
        {
            return false;
        }

        _recent[_next] = tick;
        _next = (_next + 1) % _recent.Length;
        _count = Math.Min(_count + 1, _recent.Length);
        return true;
    }
}
