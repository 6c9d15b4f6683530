namespace Renvevik.Sim;

/// <summary>
/// What a talent changes when taken. <c>+N</c> adds N manual ticks to the ability's cost (so the
/// ability takes longer); <c>-N</c> subtracts. Cosmetic talents change nothing mechanical.
/// </summary>
public sealed record TalentChangeDef(string AbilityId, TalentChangeKind Kind, int PerRank);

/// <summary>A flat "+X% of something" passion passive (These Ranks Call Thee, Known Unknown, Feet Firmly Planted).</summary>
public sealed record TalentPassiveDef(TalentStat Stat, int PercentPerRank);

/// <summary>One talent: a node in a path's column. <c>Requires</c> names the talent auto-filled when this one is
/// taken; <c>Unlocks</c> names the overview note. Both are display/refusal metadata, only the chain is logic.</summary>
public sealed record TalentDef(string Id, string Name, int Tier, int MaxRank)
{
    public string? Requires { get; init; }
    public string? Unlocks { get; init; }
    public IReadOnlyList<TalentChangeDef> Changes { get; init; } = [];
    public TalentPassiveDef? Passive { get; init; }
}

/// <summary>One passion path: its railroad, in column order, ranks taken from the top.</summary>
public sealed record TalentPathDef(string Id, string Name, string Description, IReadOnlyList<TalentDef> Talents);

/// <summary>
/// A class's whole tree: the paths, and one global numbering across them. <c>Number</c> is what the
/// wire carries (<c>rank &lt;number&gt;</c>), what the client keys its rings on, and what every stored
/// character talks in; position alone, never a name, so a renamed path or talent orphans nothing.
/// </summary>
public sealed record TalentTreeDef
{
    private readonly int[] _pathOf;

    public TalentTreeDef(string classId, int version, IReadOnlyList<TalentPathDef> paths)
    {
        // Paths must be non-null; a path with an empty Talents list simply contributes no numbers.
        ArgumentNullException.ThrowIfNull(classId);
        ArgumentNullException.ThrowIfNull(paths);
        ClassId = classId;
        Version = version;
        Paths = paths;

        var all = new List<TalentDef>();
        var pathOf = new List<int>();
        // Numbering runs path by path in list order, then down each column, so reordering paths or
        // inserting a talent shifts every later number that stored characters hold.
        for (var p = 0; p < paths.Count; p++)
        {
            foreach (var t in paths[p].Talents)
            {
                all.Add(t);
                pathOf.Add(p);
            }
        }
        All = all;
        // Parallel to All: index n - 1 holds the path index of talent number n, so PathOf is one
        // array read instead of a scan.
        _pathOf = pathOf.ToArray();
    }

    public string ClassId { get; }

    /// <summary>Bumped whenever the tree changes.</summary>
    public int Version { get; }

    public IReadOnlyList<TalentPathDef> Paths { get; }

    /// <summary>Every talent in presentation order: number <c>n</c> is index <c>n - 1</c>.</summary>
    public IReadOnlyList<TalentDef> All { get; }

    /// <summary>The talent with this number, or <c>null</c> for a number not in this tree.</summary>
    public TalentDef? ByNumber(int number) =>
        number < 1 || number > All.Count ? null : All[number - 1];

    /// <summary>Which path a numbered talent sits in; <c>-1</c> for a number not in this tree.</summary>
    public int PathOf(int number) =>
        number < 1 || number > All.Count ? -1 : _pathOf[number - 1];

    /// <summary>The number of a talent by id; <c>0</c> for an id not in this tree (a saved talent the tree dropped).</summary>
    public int NumberOf(string id)
    {
        for (var i = 0; i < All.Count; i++)
        {
            // Ordinal match, so ids differing only in case are different talents; with duplicate
            // ids the first in numbering order wins.
            if (string.Equals(All[i].Id, id, StringComparison.Ordinal)) return i + 1;
        }
        // Zero is never a valid number, since numbering starts at 1, so it is free to mean "not in
        // this tree".
        return 0;
    }

    // Same class, version and path list is the same tree: the cached index and array are derived from the
    // paths, so comparing them adds nothing.
    public bool Equals(TalentTreeDef? other) =>
        other is not null && ClassId == other.ClassId && Version == other.Version && ReferenceEquals(Paths, other.Paths);

    /// <summary>
    /// Hash uses only Version, so trees of different classes at the same version share a bucket;
    /// that is allowed, since Equals still tells them apart by ClassId and the path list.
    /// </summary>
    public override int GetHashCode() => Version;
}

/// <summary>
/// A class's respec schedule, shared by the command and the client's confirm text so the two can
/// never quote different prices.
/// </summary>
public sealed record TalentRespecRules(
    int FirstLevel,
    IReadOnlyList<long> Prices,
    long DiscountTicks,
    int FlatBelowLevel,
    long FlatPrice)
{
    /// <summary>The shipped rules.</summary>
    public static TalentRespecRules Standard { get; } = new(
        FirstLevel: 10,
        Prices: [10000, 30000, 60000, 100000, 150000], // 1g, 3g, 6g, 10g, 15g
        DiscountTicks: 1440000,
        FlatBelowLevel: 20,
        FlatPrice: 1000); // 10s

    /// <summary>
    /// Prices compared item by item, so two schedules built from separate lists with the same
    /// prices count as equal.
    /// </summary>
    public bool Equals(TalentRespecRules? other)
    {
        if (other is null || FirstLevel != other.FirstLevel || DiscountTicks != other.DiscountTicks
            || FlatBelowLevel != other.FlatBelowLevel || FlatPrice != other.FlatPrice
            || Prices.Count != other.Prices.Count)
        {
            return false;
        }
        for (var i = 0; i < Prices.Count; i++)
        {
            if (Prices[i] != other.Prices[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// Built only from fields Equals also compares, so two schedules equal by Equals always hash
    /// the same; the Prices are compared element by element there because a list compares by
    /// reference.
    /// </summary>
    public override int GetHashCode() => FirstLevel ^ Prices.Count;
}

/// <summary>One quoted reset: the price, which ladder it draws from, and the step the next would draw from.</summary>
public readonly record struct RespecQuote(long Price, TalentResetKind Kind, int StepAfter);
