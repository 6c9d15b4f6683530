using Renvevik.Content.Typed;
using Renvevik.Content.Validation;

namespace Renvevik.Content.Editing;

/// <summary>
/// Edits one class's talent tree: its paths, talents and change rows, and the form fields that edit them.
/// </summary>
public static class TalentEdits
{
    /// <summary>The requires picker's first entry: nothing is needed first.</summary>
    public const string None = "(none)";

    /// <summary>A talent's kind: the one ability it unlocks. Becomes an unlock talent.</summary>
    public const string Unlock = "unlocks";

    /// <summary>A talent's kind: a passive stat bonus. Becomes a passive talent.</summary>
    public const string Passive = "passive";

    /// <summary>A talent's kind: changes to numbers on what a class already has. Becomes a talent that changes.</summary>
    public const string Changes = "changes";

    /// <summary>A talent's three kinds. The commonest first, so a new talent lands on what most are.</summary>
    public static IReadOnlyList<string> Kinds { get; } = [Passive, Changes, Unlock];

    /// <summary>A class's tree file, relative to the root it lives under.</summary>
    public static string TreePath(string classId) => $"talents/{classId}.json";

    /// <summary>
    /// A new, valid tree with three paths of one placeholder tier-1 talent each, ids free of
    /// <paramref name="takenTalentIds" />: placeholders you are meant to rewrite.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="takenTalentIds" /> is null.</exception>
    public static TalentTreeDto NewTree(string classId, IEnumerable<string> takenTalentIds)
    {
        ArgumentNullException.ThrowIfNull(takenTalentIds);

        // Ordinal comparison matches how ids are compared everywhere else in this class.
        var taken = new HashSet<string>(takenTalentIds, StringComparer.Ordinal);
        var paths = new List<TalentPathDto>();

        for (var number = 1; number <= 3; number++)
        {
            var pathId = $"path_{number}";
            // Tree ids are recorded as they are handed out, so the three placeholders never
            // collide with each other. For example, class "mage" gets mage_path_1_talent_1,
            // mage_path_2_talent_1 and so on.
            var talentId = NextTalentId($"{classId}_{pathId}", taken);

            taken.Add(talentId);
            paths.Add(new()
            {
                Id = pathId,
                Name = $"Path {number}",
                Description = "PLACEHOLDER: what this path is for.",
                Talents = [NewTalent(talentId, 1)],
            });
        }

        return new()
        {
            Id = classId,
            Version = 1,
            Paths = paths,
        };
    }

    /// <summary>A talent with placeholder fields and a valid passive.</summary>
    /// <returns>The new talent.</returns>
    public static TalentDto NewTalent(string id, int tier) => new()
    {
        Id = id,
        Name = "New talent",
        Tier = tier,
        Ranks = 1,
        Passive = new()
        {
            Stat = TalentTreeValidator.Stats[0],
            PercentPerRank = 1,
        },
    };

    /// <summary>
    /// The first <c>{prefix}_talent_n</c> not in <paramref name="taken" />.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="taken" /> is null.</exception>
    public static string NextTalentId(string prefix, IReadOnlySet<string> taken)
    {
        ArgumentNullException.ThrowIfNull(taken);

        // This never ends on its own. It stops only because a finite set must miss some number, so
        // taken must not be a set that claims to contain every id.
        for (var number = 1; ; number++)
        {
            var candidate = $"{prefix}_talent_{number}";

            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Which kind a talent form edits: unlocks when it has an unlock, else changes when it has change rows, else
    /// passive.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="talent" /> is null.</exception>
    public static string KindOf(TalentDto talent)
    {
        ArgumentNullException.ThrowIfNull(talent);

        return talent.Unlocks is not null ? Unlock
            : talent.Changes is not null ? Changes
            : Passive;
    }

    /// <summary>
    /// The talent with <paramref name="kind" />'s one block, filled with placeholder values for that kind, and the
    /// other two cleared; the talent itself when it already has exactly that one block.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="talent" /> is null.</exception>
    public static TalentDto SetKind(TalentDto talent, string kind, string firstAbility)
    {
        ArgumentNullException.ThrowIfNull(talent);

        // Both checks are needed. KindOf reports only the first block it finds, so a talent
        // holding two blocks would pass the first check yet still needs clearing.
        if (KindOf(talent) == kind && (talent.Unlocks is not null ? 1 : 0) + (talent.Passive is not null ? 1 : 0) + (talent.Changes is not null ? 1 : 0) == 1)
        {
            return talent;
        }

        // All three blocks are cleared first, so the result always holds exactly one, whatever the
        // talent held before.
        var cleared = talent with
        {
            Unlocks = null,
            Passive = null,
            Changes = null,
        };

        return kind switch
        {
            Unlock => cleared with
            {
                Ranks = 1,
                Unlocks = firstAbility,
            },
            Changes => cleared with
            {
                Changes =
                [
                    new()
                    {
                        // This can be an empty string when no abilities exist (see TalentFields).
                        // The row is then kept, but it holds no ability.
                        Ability = firstAbility,
                        Number = "damagePercent",
                        PerRank = 5,
                    },
                ],
            },
            _ => cleared with
            {
                Passive = new()
                {
                    Stat = TalentTreeValidator.Stats[0],
                    PercentPerRank = 1,
                },
            },
        };
    }

    /// <summary>A path's fields: its id, name and description, all of which is plain text.</summary>
    public static IReadOnlyList<FormField<TalentPathDto>> PathFields { get; } =
    [
        ContentForms.LongTextField<TalentPathDto>(
            json: "id",
            label: "Path id",
            maxLength: 48,
            help: "snake_case, unique in the tree. Not in saved data or on the wire (renaming it resets nobody's talents).",
            get: path => path.Id,
            with: (path, value) => path with { Id = value }),
        ContentForms.LongTextField<TalentPathDto>(
            json: "name",
            label: "Path name",
            maxLength: 40,
            help: "What the talent window shows. Never a faction's id or name.",
            get: path => path.Name,
            with: (path, value) => path with { Name = value }),
        ContentForms.LongTextField<TalentPathDto>(
            json: "description",
            label: "Description",
            maxLength: 200,
            help: "One plain sentence on what the path is for.",
            get: path => path.Description,
            with: (path, value) => path with { Description = value }),
    ];

    /// <summary>
    /// A talent's own fields: id, name, tier, ranks, requires and kind. The requires picker offers
    /// <see cref="None" /> and <paramref name="earlier" /> without the talent itself; a kind change fills the new
    /// block with the first of <paramref name="abilityIds" />.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="talent" />, <paramref name="earlier" /> or <paramref name="abilityIds" /> is null.
    /// </exception>
    public static IReadOnlyList<FormField<TalentDto>> TalentFields(
        TalentDto talent,
        IReadOnlyList<string> earlier,
        IReadOnlyList<string> abilityIds)
    {
        ArgumentNullException.ThrowIfNull(talent);
        ArgumentNullException.ThrowIfNull(earlier);
        ArgumentNullException.ThrowIfNull(abilityIds);

        // With no abilities, a kind change fills its block with an empty ability.
        var first = abilityIds.Count > 0 ? abilityIds[0] : string.Empty;
        var requires = new List<string> { None };

        // The talent is left out so it cannot be picked as its own requirement. Ids are matched
        // with ordinal string equality.
        requires.AddRange(earlier.Where(id => id != talent.Id));

        var requiresValues = requires.ToArray();

        return
        [
            ContentForms.LongTextField<TalentDto>(
                json: "id",
                label: "Talent id",
                maxLength: 48,
                help: "snake_case, unique across every tree. Saved characters hold it: changing it raises the tree version (a free reset).",
                get: each => each.Id,
                with: (each, value) => each with { Id = value }),
            ContentForms.LongTextField<TalentDto>(
                json: "name",
                label: "Talent name",
                maxLength: 40,
                help: "What the talent window shows.",
                get: each => each.Name,
                with: (each, value) => each with { Name = value }),
            ContentForms.IntField<TalentDto>(
                json: "tier",
                label: "Tier",
                min: 1,
                max: 6,
                help: "1 to 6. Tier n opens at 5 x (n - 1) points in the path. Tiers 2, 4 and 6 hold the path's one unlock.",
                get: each => each.Tier,
                with: (each, value) => each with { Tier = value }),
            ContentForms.IntField<TalentDto>(
                json: "ranks",
                label: "Ranks",
                min: 1,
                max: 5,
                help: "1 to 5; an unlock has one.",
                get: each => each.Ranks,
                with: (each, value) => each with { Ranks = value }),
            ContentForms.ChoiceField<TalentDto>(
                json: "requires",
                label: "Requires",
                options: requiresValues,
                help: "A talent of an earlier tier of the same path that needs a rank first, or (none).",
                get: each => each.Requires ?? None,
                with: (each, value) => each with { Requires = value == None ? null : value }),
            ContentForms.ChoiceField<TalentDto>(
                json: "kind",
                label: "Kind",
                options: Kinds,
                help: "passive: a stat bonus. changes: numbers on abilities. unlocks: teaches an ability (one no class trains).",
                get: KindOf,
                with: (each, value) => SetKind(each, value, first)),
        ];
    }

    /// <summary>An unlock talent's one field: the ability it teaches, picked from <paramref name="abilityIds" />.</summary>
    public static FormField<TalentDto> UnlockField(IReadOnlyList<string> abilityIds)
    {
        return ContentForms.ChoiceField<TalentDto>(
            json: Unlock,
            label: "Unlocks ability",
            options: abilityIds,
            help: "The ability it teaches: one no class trains, no other talent teaches, and without trainer ranks.",
            get: talent => talent.Unlocks ?? string.Empty,
            with: (talent, value) => talent with { Unlocks = value });
    }

    /// <summary>A passive talent's fields, once its passive block exists.</summary>
    public static IReadOnlyList<FormField<TalentPassiveDto>> PassiveFields { get; } =
    [
        ContentForms.ChoiceField<TalentPassiveDto>(
            json: "stat",
            label: "Stat",
            options: TalentTreeValidator.Stats,
            help: "The stat it raises (or lowers).",
            get: passive => passive.Stat,
            with: (passive, value) => passive with { Stat = value }),
        ContentForms.IntField<TalentPassiveDto>(
            json: "percentPerRank",
            label: "% per rank",
            min: -50,
            max: 50,
            help: "-50 to 50, not 0.",
            get: passive => passive.PercentPerRank,
            with: (passive, value) => passive with { PercentPerRank = value }),
    ];

    /// <summary>
    /// A talent-type change row's fields, the ability picker offering <paramref name="abilityIds" />.
    /// </summary>
    public static IReadOnlyList<FormField<TalentChangeDto>> ChangeFields(IReadOnlyList<string> abilityIds)
    {
        return
        [
            ContentForms.ChoiceField<TalentChangeDto>(
                json: "ability",
                label: "Ability",
                options: abilityIds,
                help: "An ability the class has by the tier's level (on its list, or taught by its talents).",
                get: change => change.Ability,
                with: (change, value) => change with { Ability = value }),
            ContentForms.ChoiceField<TalentChangeDto>(
                json: "number",
                label: "Number",
                options: TalentTreeValidator.Numbers,
                help: "Which of its numbers changes. Every row of one talent gets the same number and amount.",
                get: change => change.Number,
                with: (change, value) => change with { Number = value }),
            ContentForms.IntField<TalentChangeDto>(
                json: "perRank",
                label: "Per rank",
                min: -100,
                max: 100,
                help: "Added per rank: percent for the ...Percent numbers, else ticks, meters or points. Not 0.",
                get: change => change.PerRank,
                with: (change, value) => change with { PerRank = value }),
        ];
    }

    /// <summary>
    /// The ids of every talent in <paramref name="pathIndex" />'s path with a tier below <paramref name="tier" />, in
    /// path order. Empty when the index does not point at a path.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="tree" /> is null.</exception>
    public static IReadOnlyList<string> Earlier(TalentTreeDto tree, int pathIndex, int tier)
    {
        ArgumentNullException.ThrowIfNull(tree);

        // An out-of-range path gives an empty list, so the requires picker then offers only
        // (none).
        if (pathIndex < 0 || pathIndex >= tree.Paths.Count)
        {
            return [];
        }

        var ids = new List<string>();
        ids.AddRange(
            from talent in tree.Paths[pathIndex].Talents
            where talent.Tier < tier
            select talent.Id);
        return ids;
    }

    /// <summary>
    /// <paramref name="tree" />'s path at <paramref name="index" /> replaced by <paramref name="path" />, or the same
    /// tree when <paramref name="index" /> is not within its paths.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="tree" /> is null.</exception>
    public static TalentTreeDto SetPath(TalentTreeDto tree, int index, TalentPathDto path)
    {
        ArgumentNullException.ThrowIfNull(tree);

        return WithPaths(tree, Replace(tree.Paths, index, path));
    }

    /// <summary>
    /// <paramref name="tree" /> with a new path appended, holding one placeholder tier-1 talent whose id is free of
    /// <paramref name="takenTalentIds" />.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="tree" /> or <paramref name="takenTalentIds" /> is null.
    /// </exception>
    public static TalentTreeDto AddPath(TalentTreeDto tree, IEnumerable<string> takenTalentIds)
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(takenTalentIds);

        var pathIds = tree.Paths.Select(path => path.Id).ToHashSet(StringComparer.Ordinal);
        // Numbering starts at count+1 and skips ids in use. So with paths path_1 and path_3 (count
        // 2), the new path becomes path_4, not path_3.
        var number = tree.Paths.Count + 1;

        while (pathIds.Contains($"path_{number}"))
        {
            number++;
        }

        var pathId = $"path_{number}";
        // Unlike NewTree, the new id is not added to the set, because only one talent is created
        // here.
        var taken = new HashSet<string>(takenTalentIds, StringComparer.Ordinal);

        var path = new TalentPathDto
        {
            Id = pathId,
            Name = $"Path {number}",
            Description = "PLACEHOLDER: what this path is for.",
            Talents =
            [
                NewTalent(
                    NextTalentId($"{tree.Id}_{pathId}", taken),
                    tier: 1),
            ],
        };

        return tree with
        {
            Paths = [.. tree.Paths, path],
        };
    }

    /// <summary>
    /// <paramref name="tree" />'s paths without <paramref name="index" />, or the same tree when <paramref name="index" />
    /// is not within its paths.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="tree" /> is null.</exception>
    public static TalentTreeDto RemovePath(TalentTreeDto tree, int index)
    {
        ArgumentNullException.ThrowIfNull(tree);

        return WithPaths(tree, Remove(tree.Paths, index));
    }

    /// <summary>
    /// <paramref name="tree" />'s paths with <paramref name="index" />'s one moved <paramref name="by" />, or the same
    /// tree when either end is not within its paths.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="tree" /> is null.</exception>
    public static TalentTreeDto MovePath(TalentTreeDto tree, int index, int by)
    {
        ArgumentNullException.ThrowIfNull(tree);

        return WithPaths(tree, Move(tree.Paths, index, by));
    }

    /// <summary>
    /// <paramref name="tree" /> with <paramref name="pathIndex" />'s talent <paramref name="index" /> replaced by
    /// <paramref name="talent" />.
    /// </summary>
    /// <remarks>
    /// A <c>requires</c> pointing at a talent that is no longer there would fail the save, so one that pointed at the
    /// talent under its old id follows the new one instead. The rest of the tree is not looked at.
    /// </remarks>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="tree" /> or <paramref name="talent" /> is null.
    /// </exception>
    public static TalentTreeDto SetTalent(TalentTreeDto tree, int pathIndex, int index, TalentDto talent)
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(talent);

        // An out-of-range path or talent index leaves the tree as it was, reference and all.
        if (!Inside(tree.Paths, pathIndex) || !Inside(tree.Paths[pathIndex].Talents, index))
        {
            return tree;
        }

        var path = tree.Paths[pathIndex];
        var oldId = path.Talents[index].Id;
        var talents = path.Talents.ToList();

        talents[index] = talent;

        // Requires links are only rewritten on a rename. The talent's other field edits leave
        // links alone.
        if (oldId != talent.Id)
        {
            for (var i = 0; i < talents.Count; i++)
            {
                // The edited talent itself is skipped, so its own requires is never rewritten to
                // point at itself. Only this path is searched, because requires only names talents
                // of the same path.
                if (i != index && talents[i].Requires == oldId)
                {
                    talents[i] = talents[i] with { Requires = talent.Id };
                }
            }
        }

        return SetPath(tree, pathIndex, path with { Talents = talents });
    }

    /// <summary>
    /// <paramref name="tree" /> with a placeholder passive talent added to <paramref name="pathIndex" />, at that
    /// path's highest tier (tier 1 while it has none), with an id free of <paramref name="takenTalentIds" />, or the
    /// same tree when <paramref name="pathIndex" /> is not within its paths.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="tree" /> or <paramref name="takenTalentIds" /> is null.</exception>
    public static TalentTreeDto AddTalent(TalentTreeDto tree, int pathIndex, IEnumerable<string> takenTalentIds)
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(takenTalentIds);

        if (!Inside(tree.Paths, pathIndex))
        {
            return tree;
        }

        var path = tree.Paths[pathIndex];
        // The new talent joins the path's current top tier, clamped to 1–6 so a bad stored tier
        // cannot give an out-of-range placeholder. For example, a path with tiers 1, 2 and 4 gets
        // a tier-4 talent.
        var tier = path.Talents.Count == 0 ? 1 : Math.Clamp(path.Talents.Max(talent => talent.Tier), 1, 6);
        var taken = new HashSet<string>(takenTalentIds, StringComparer.Ordinal);
        // The new id is checked only against takenTalentIds, not against the tree. So the caller
        // must include the tree's own ids, or the new id may clash.
        var id = NextTalentId(prefix: $"{tree.Id}_{path.Id}", taken);
        var talents = new List<TalentDto>(capacity: path.Talents.Count + 1);

        talents.AddRange(path.Talents);
        talents.Add(NewTalent(id, tier));
        return SetPath(tree, pathIndex, path with { Talents = talents });
    }

    /// <summary>
    /// <paramref name="tree" /> without <paramref name="pathIndex" />'s talent <paramref name="index" />, or the same
    /// tree when either is not within the tree.
    /// </summary>
    /// <remarks>
    /// Other talents of the path that required the removed one have their <c>requires</c> cleared.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="tree" /> is null.</exception>
    public static TalentTreeDto RemoveTalent(TalentTreeDto tree, int pathIndex, int index)
    {
        ArgumentNullException.ThrowIfNull(tree);

        if (!Inside(tree.Paths, pathIndex) || !Inside(tree.Paths[pathIndex].Talents, index))
        {
            return tree;
        }

        var path = tree.Paths[pathIndex];
        var id = path.Talents[index].Id;
        // This runs on the list after removal, so the removed talent itself is never rewritten.
        // Any talent that required it loses the link instead of pointing at a missing id.
        var talents = Remove(path.Talents, index).Select(
                talent => talent.Requires == id
                    ? talent with { Requires = null }
                    : talent)
            .ToArray();

        return SetPath(tree, pathIndex, path with { Talents = talents });
    }

    /// <summary>
    /// <paramref name="tree" /> with a talent moved <paramref name="by" /> within its path, or the same tree at either
    /// end or when either index is not within the tree.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="tree" /> is null.</exception>
    public static TalentTreeDto MoveTalent(TalentTreeDto tree, int pathIndex, int index, int by)
    {
        ArgumentNullException.ThrowIfNull(tree);

        if (!Inside(tree.Paths, pathIndex))
        {
            return tree;
        }

        var path = tree.Paths[pathIndex];
        var moved = Move(path.Talents, index, by);

        // Move returns its input list when either end is out of range, and the reference check
        // turns that into the same tree. That way callers can detect a no-op.
        return ReferenceEquals(moved, path.Talents) ? tree : SetPath(tree, pathIndex, path with { Talents = moved });
    }

    /// <summary>
    /// <paramref name="talent" /> with a change row added, its first entry's number and per rank with <paramref name="ability" />, or with
    /// the defaults when it has none yet.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="talent" /> is null.</exception>
    public static TalentDto AddChange(TalentDto talent, string ability)
    {
        ArgumentNullException.ThrowIfNull(talent);

        var existing = talent.Changes ?? [];
        var row = existing.Count > 0
            ? existing[0] with { Ability = ability }
            : new TalentChangeDto
            {
                Ability = ability,
                Number = "damagePercent",
                PerRank = 5,
            };
        var changes = new TalentChangeDto[1 + existing.Count];
        var writeAt = 0;

        foreach (var each in existing)
        {
            changes[writeAt] = each;
            writeAt++;
        }

        changes[writeAt] = row;
        return talent with { Changes = changes };
    }

    /// <summary><paramref name="talent" /> with its passive replaced by <paramref name="passive" />.</summary>
    public static TalentDto SetPassive(TalentDto talent, TalentPassiveDto passive)
    {
        ArgumentNullException.ThrowIfNull(talent);
        return talent with { Passive = passive };
    }

    /// <summary>
    /// <paramref name="talent" /> with its change row <paramref name="index" /> replaced by <paramref name="row" />,
    /// propagating a changed <c>number</c> or <c>perRank</c> to the talent's other entries (one change, every row).
    /// Returns <paramref name="talent" /> when it has no rows or <paramref name="index" /> is not within them.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="talent" /> or <paramref name="row" /> is null.
    /// </exception>
    public static TalentDto SetChange(TalentDto talent, int index, TalentChangeDto row)
    {
        ArgumentNullException.ThrowIfNull(talent);
        ArgumentNullException.ThrowIfNull(row);

        var all = talent.Changes;

        if (all is null || !Inside(all, index))
        {
            return talent;
        }

        var replaced = all[index];
        var rows = all.ToList();

        rows[index] = row;

        // Only a change to number or perRank spreads. If every row already matches the edited one,
        // this leaves the rest untouched.
        if (replaced.Number != row.Number || replaced.PerRank != row.PerRank)
        {
            for (var i = 0; i < rows.Count; i++)
            {
                // Every row, the edited one included, takes the new number and per rank, so a
                // talent's rows never disagree. Editing only the ability on one row leaves the
                // others as they were.
                rows[i] = rows[i] with { Number = row.Number, PerRank = row.PerRank };
            }
        }

        return talent with { Changes = rows };
    }

    /// <summary>
    /// <paramref name="talent" /> without change row <paramref name="index" />; <paramref name="talent" /> itself when
    /// it has no rows, and unchanged rows when <paramref name="index" /> is not within them.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="talent" /> is null.</exception>
    public static TalentDto RemoveChange(TalentDto talent, int index)
    {
        ArgumentNullException.ThrowIfNull(talent);

        var all = talent.Changes;

        // Remove returns the same list for a bad index, but the talent is still copied by with, so
        // the result is a new reference holding the same rows.
        return all is null ? talent : talent with { Changes = Remove(all, index) };
    }

    /// <summary>
    /// Whether <paramref name="draft" /> needs a higher version than the saved tree <paramref name="saved" />: whether
    /// anything a saved character's talents are keyed on has changed. False when there is no saved tree.
    /// </summary>
    /// <remarks>
    /// Everything in the tree counts except its version, the paths' names and descriptions, and the talents' names.
    /// </remarks>
    public static bool NeedsNewVersion(TalentTreeDto? saved, TalentTreeDto draft)
    {
        ArgumentNullException.ThrowIfNull(draft);

        return saved is not null &&
               ContentJsonWriter.Write(Structure(saved)) != ContentJsonWriter.Write(Structure(draft));
    }

    /// <summary>
    /// <paramref name="draft" /> with its version moved to what it should be: the saved tree's version when nothing a
    /// save is keyed on has changed, that plus one when it has, or unchanged when there is no saved tree.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="draft" /> is null.</exception>
    public static TalentTreeDto FollowVersionRule(TalentTreeDto? saved, TalentTreeDto draft)
    {
        ArgumentNullException.ThrowIfNull(draft);

        if (saved is null)
        {
            return draft;
        }

        // The version is taken from the saved tree, not the draft, so repeated edits never stack
        // raises. For example, saved version 3 with a changed talent id gives 4 however often this
        // runs, and undoing the change brings it back to 3.
        var required = NeedsNewVersion(saved, draft) ? saved.Version + 1 : saved.Version;

        // The draft is returned as is when its version already matches, so callers can spot "no
        // change" by reference.
        return draft.Version == required ? draft : draft with { Version = required };
    }

    /// <summary>
    /// What a save is keyed on: the tree with its version, its paths' names and descriptions, and its talents' names
    /// neutralized. Everything else, and the order of paths and talents, is left in.
    /// </summary>
    private static TalentTreeDto Structure(TalentTreeDto tree)
    {
        return tree with
        {
            Version = 0,
            Paths = (from path in tree.Paths
            select path with
            {
                Name = string.Empty,
                Description = string.Empty,
                Talents = (from talent in path.Talents
                    select talent with { Name = string.Empty }).ToArray(),
            }).ToArray(),
        };
    }

    private static bool Inside<T>(IReadOnlyList<T> list, int index) => index >= 0 && index < list.Count;

    /// <summary>
    /// <paramref name="tree" /> with its paths replaced, or <paramref name="tree" /> itself when that is its paths.
    /// </summary>
    private static TalentTreeDto WithPaths(TalentTreeDto tree, IReadOnlyList<TalentPathDto> paths)
    {
        // Replace, Remove and Move all return their input list on a bad index. The reference check
        // passes that on, so no-op edits keep the original tree instance.
        return ReferenceEquals(paths, tree.Paths) ? tree : tree with { Paths = paths };
    }

    private static IReadOnlyList<T> Replace<T>(IReadOnlyList<T> list, int index, T item)
    {
        if (!Inside(list, index))
        {
            return list;
        }

        // Replace and Remove copy before editing, so the input list is never changed in place and
        // earlier trees stay valid.
        var changed = list.ToList();

        changed[index] = item;
        return changed;
    }

    private static IReadOnlyList<T> Remove<T>(IReadOnlyList<T> list, int index)
    {
        if (!Inside(list, index))
        {
            return list;
        }

        var changed = list.ToList();

        changed.RemoveAt(index);
        return changed;
    }

    /// <summary>
    /// Despite the name, this swaps the two elements. With by of ±1 that is the same as a move, but
    /// a larger by swaps across the gap and leaves the items between in place. For example,
    /// [a,b,c,d] with index 0 and by 2 gives [c,b,a,d].
    /// </summary>
    private static IReadOnlyList<T> Move<T>(IReadOnlyList<T> list, int index, int by)
    {
        var to = index + by;

        // Both ends must be in range. So moving the first item up, or the last down, returns the
        // list unchanged.
        if (!Inside(list, index) || !Inside(list, to))
        {
            return list;
        }

        var changed = list.ToList();
        var held = changed[to];

        changed[to] = changed[index];
        changed[index] = held;
        return changed;
    }
}
