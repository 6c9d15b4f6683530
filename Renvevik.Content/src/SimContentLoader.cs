/*
 * Turns a loaded content set into the simulation's SimContent. Validation runs first and throws on
 * an invalid report. Each category's files are then deserialised by Read into DTOs and converted
 * by a matching Map helper, and the top-level catalogues are sorted by ordinal id. Only the
 * player's start zone becomes a ZoneDef, and the player's max health is derived from the
 * progression formulas and the start class rather than read from content. Content ids become enums
 * through switch helpers that match text exactly and send any other value to a fixed default.
 * Float tuning numbers pass through AsWritten before percent or curve maths. The helpers keep no
 * state, so order matters only where one result feeds another: the player picks the zone and
 * class, and companions are folded into the mob list.
 */
using Renvevik.Content.Typed;
using Renvevik.Content.Validation;
using Renvevik.Sim;

namespace Renvevik.Content;

/// <summary>Maps validated content into the frozen records the simulation factories consume, so the deterministic sim
/// never reads a file or a schema (§5.1). Ids are ordinally sorted, keeping the result independent of filesystem
/// enumeration. A failed validation stops the load (§6.4).</summary>
public static class SimContentLoader
{
    /// <summary>
    /// Loads the folder through ContentLoader and passes the set straight to Map, so a folder load
    /// gets the same validation and the same exceptions as mapping a set that is already in memory.
    /// </summary>
    public static SimContent LoadFromFolder(string contentRoot) => Map(ContentLoader.Load(contentRoot));

    public static SimContent Map(ContentSet content)
    {
        // Validation runs before any DTO is read, so a set with errors throws here and none of the
        // mapping below runs.
        var report = ContentValidationRunner.Run(content);
        if (!report.IsValid)
        {
            throw new ContentValidationException(report);
        }

        // Single requires exactly one player file, and none or two throw
        // InvalidOperationException. The player is read first because its StartZone and StartClass
        // choose the zone and class used further down.
        var player = Read<PlayerDefaultsDto>(content.InCategory("player").Single());
        // Every zone file is deserialised, so a malformed zone throws even when it is not the
        // start zone. Only the zone whose Id equals the player's StartZone under case-sensitive
        // string equality is kept, and Single throws if no zone or two zones match.
        var zone = content.InCategory("zones").Select(Read<ZoneDto>).Single(z => z.Id == player.StartZone);
        // Companions are mapped before mobs because each one is also turned into a MobDef and
        // merged into the mob list below.
        var companions = content.InCategory("companions")
            .Select(Read<CompanionDto>)
            .Select(MapCompanion)
            .OrderBy(c => c.Id, StringComparer.Ordinal)
            .ToArray();
        // Mob health comes straight from the content's MaxHealth, unlike the player's, which is
        // derived from the stat formulas further down. A missing ability list becomes empty.
        // Companion MobDefs are concatenated before the sort, so mobs and companions come out
        // interleaved in one ordinal id order.
        var mobs = content.InCategory("mobs").Select(Read<MobDto>)
            .Select(m => new MobDef(m.Id, m.Name, m.MoveSpeed, m.AggroRadius, m.LeashDistance,
                MapCombat(m, m.MaxHealth), m.Level, m.XpBase)
            {
                LootTableId = m.LootTable,
                Abilities = m.Abilities ?? Array.Empty<string>(),
                FactionId = m.Faction,
            })
            .Concat(companions.Select(c => c.ToMobDef()))
            .OrderBy(m => m.Id, StringComparer.Ordinal)
            .ToArray();
        // Classes are built and sorted before the start-class lookup, which searches this array.
        var classes = content.InCategory("classes").Select(Read<ClassDto>).Select(MapClass)
            .OrderBy(c => c.Id, StringComparer.Ordinal).ToArray();
        var abilities = content.InCategory("abilities").Select(Read<AbilityDto>).Select(MapAbility)
            .OrderBy(a => a.Id, StringComparer.Ordinal).ToArray();
        // Progression, like the player defaults, must be exactly one file, or Single throws.
        var progression = MapProgression(Read<ProgressionDto>(content.InCategory("progression").Single()));
        var items = content.InCategory("items").Select(Read<ItemDto>).Select(MapItem)
            .OrderBy(i => i.Id, StringComparer.Ordinal).ToArray();
        // Throws when no class, or more than one class, carries the player's StartClass id.
        var startClass = classes.Single(c => c.Id == player.StartClass);
        var loot = content.InCategory("loot").Select(Read<LootTableDto>).Select(MapLootTable)
            .OrderBy(t => t.Id, StringComparer.Ordinal).ToArray();
        var npcs = content.InCategory("npcs").Select(Read<NpcDto>).Select(MapNpc)
            .OrderBy(n => n.Id, StringComparer.Ordinal).ToArray();
        var vendors = content.InCategory("vendors").Select(Read<VendorDto>).Select(MapVendor)
            .OrderBy(v => v.Id, StringComparer.Ordinal).ToArray();
        var quests = content.InCategory("quests").Select(Read<QuestDto>).Select(MapQuest)
            .OrderBy(q => q.Id, StringComparer.Ordinal).ToArray();
        // Talent trees are sorted by the class they belong to, not by their own Id.
        var talentTrees = content.InCategory("talents").Select(Read<TalentTreeDto>).Select(MapTalentTree)
            .OrderBy(t => t.ClassId, StringComparer.Ordinal).ToArray();
        var props = content.InCategory("props").Select(Read<PropDto>).Select(MapProp)
            .OrderBy(p => p.Id, StringComparer.Ordinal).ToArray();
        // Spawns, prop placements and spirit points keep the order written in the zone file; only
        // the top-level catalogues are sorted. Placement rotations turn degrees into radians, e.g.
        // 90 becomes about 1.5708.
        var spawns = zone.MobSpawns.Select(s => new MobSpawnDef(s.Mob, MapPoint(s.Position), s.Id)).ToArray();
        var placements = zone.Props.Select(p => new PropPlacementDef(p.Id, p.Prop, MapPoint(p.Position),
            p.RotationDeg * (float)(System.Math.PI / 180), p.Scale, p.HeightOffset)).ToArray();
        var points = zone.SpiritPoints.Select(s =>
            new SpiritPointDef(s.Id, MapPoint(s.Position)) { FactionId = s.Faction }).ToArray();
        var factions = content.InCategory("factions").Select(Read<FactionDto>).Select(MapFaction)
            .OrderBy(f => f.Id, StringComparer.Ordinal).ToArray();
        // Weariness is optional, and with no rules file the result is null. Select is lazy and
        // FirstOrDefault stops at the first element, so only the first file the category yields is
        // deserialised and any others are never read.
        var weariness = content.InCategory("rules").Select(Read<WearinessDto>)
            .Select(MapWeariness).FirstOrDefault();
        // The player's max health is not written in content. It is the progression's health
        // formula applied to the start class's stats at level 1, so changing those formulas or the
        // class's base stats can change it.
        var maxHealth = progression.Stats.MaxHealth(startClass.StatsAt(1));
        // A PvpFlagSeconds of zero or below falls back to 300, while a value such as 45 stays 45.
        // Jump height, gravity and air control go through JumpStats.FromHeight instead of being
        // stored raw.
        var playerDef = new PlayerDef(player.Id, player.MoveSpeed, player.StartZone,
            MapCombat(player, maxHealth), JumpStats.FromHeight(player.JumpHeight, player.Gravity, player.AirControl),
            player.StartClass)
        {
            AutoReturnTicks = player.AutoReturnTicks,
            PvpFlagSeconds = player.PvpFlagSeconds > 0 ? player.PvpFlagSeconds : 300,
        };
        // The spawns, placements and spirit points built above go through the constructor, while
        // NPC placements are attached through an init property.
        var zoneDef = new ZoneDef(zone.Id, zone.Name, zone.SizeX, zone.SizeZ, MapPoint(zone.PlayerSpawn), spawns,
            placements, points)
        {
            Npcs = MapNpcPlacements(zone),
        };
        // The mob list handed over already contains the companions' mob records, and the
        // companions are also passed on separately.
        return new SimContent(playerDef, zoneDef, mobs, props)
        {
            Classes = classes,
            Progression = progression,
            Weariness = weariness,
            Abilities = abilities,
            Items = items,
            LootTables = loot,
            Npcs = npcs,
            Vendors = vendors,
            Quests = quests,
            TalentTrees = talentTrees,
            Factions = factions,
            Companions = companions,
        };
    }

    /// <summary>Maps one companion.</summary>
    public static CompanionDef MapCompanion(CompanionDto c)
    {
        // Every field is copied unchanged; only a missing ability list is replaced by an empty
        // array.
        ArgumentNullException.ThrowIfNull(c);
        return new CompanionDef(c.Id, c.Name, c.HealthPercent, c.DamagePercent, c.SwingTimerTicks,
            c.AttackRange, c.MoveSpeedPercent, c.FollowDistance, c.LeashDistance, c.GuardPercent,
            c.PvpDamagePercent, c.ThreatPercent, c.Abilities ?? Array.Empty<string>(),
            c.Limit, c.LifetimeTicks, c.LostWaitTicks);
    }

    public static FactionDef MapFaction(FactionDto f)
    {
        ArgumentNullException.ThrowIfNull(f);
        // The colour text is parsed with the same parser that prop colours use, and the start
        // facing is turned from degrees into radians like the zone rotations.
        PropValidator.TryParseColor(f.Color, out int rgb);
        return new FactionDef(f.Id, f.Name, f.Description, f.Capital, f.StartArea, rgb,
            f.StartZone, MapPoint(f.StartPosition), f.StartFacingDeg * (float)(Math.PI / 180));
    }

    public static TalentTreeDef MapTalentTree(TalentTreeDto t)
    {
        ArgumentNullException.ThrowIfNull(t);
        // Paths and their talents keep the order written in the file. Only whole trees are sorted,
        // by class, in Map.
        return new TalentTreeDef(t.Id, t.Version, t.Paths.Select(p => new TalentPathDef(
            p.Id, p.Name, p.Description, p.Talents.Select(MapTalent).ToArray())).ToArray());
    }

    /// <summary>
    /// A talent with no passive keeps Passive null, and a missing change list becomes an empty
    /// array. Stat and change ids go through the exact-match lookups below, whose defaults apply to
    /// any id they do not list.
    /// </summary>
    private static TalentDef MapTalent(TalentDto t) => new(t.Id, t.Name, t.Tier, t.Ranks)
    {
        Requires = t.Requires,
        Unlocks = t.Unlocks,
        Passive = t.Passive is null
            ? null
            : new TalentPassiveDef(TalentStatOf(t.Passive.Stat), t.Passive.PercentPerRank),
        Changes = (t.Changes ?? Array.Empty<TalentChangeDto>())
            .Select(c => new TalentChangeDef(c.Ability, TalentChangeKindOf(c.Number), c.PerRank)).ToArray(),
    };

    /// <summary>The content id of the stat a talent's passive raises per rank; unknown ids default to attack.</summary>
    public static TalentStat TalentStatOf(string stat) => stat switch
    {
        "guard" => TalentStat.Guard,
        "maxHealth" => TalentStat.MaxHealth,
        "maxResource" => TalentStat.MaxResource,
        "threat" => TalentStat.Threat,
        "healingReceived" => TalentStat.HealingReceived,
        "autoAttackDamage" => TalentStat.AutoAttackDamage,
        "companionHealth" => TalentStat.CompanionHealth,
        "companionDamage" => TalentStat.CompanionDamage,
        _ => TalentStat.CritChance,
    };

    /// <summary>The number a talent change moves, by its content id; unknown ids default to the damage percent.</summary>
    public static TalentChangeKind TalentChangeKindOf(string number) => number switch
    {
        "healPercent" => TalentChangeKind.HealPercent,
        "absorbPercent" => TalentChangeKind.AbsorbPercent,
        "costPercent" => TalentChangeKind.CostPercent,
        "cost" => TalentChangeKind.Cost,
        "cooldownTicks" => TalentChangeKind.CooldownTicks,
        "durationTicks" => TalentChangeKind.DurationTicks,
        "castTicks" => TalentChangeKind.CastTicks,
        "range" => TalentChangeKind.Range,
        "radius" => TalentChangeKind.Radius,
        "maxTargets" => TalentChangeKind.MaxTargets,
        "gain" => TalentChangeKind.Gain,
        "auraPercent" => TalentChangeKind.AuraPercent,
        "perExtra" => TalentChangeKind.PerExtra,
        "lockoutTicks" => TalentChangeKind.LockoutTicks,
        _ => TalentChangeKind.DamagePercent,
    };

    /// <summary>Maps one quest, resolving its objectives' kinds from their content ids (§8.41).</summary>
    public static QuestDef MapQuest(QuestDto q)
    {
        // Objectives and Rewards are read without a null fallback. The provided, reward and choice
        // item lists go through MapQuestItems, so any of those three may be absent.
        ArgumentNullException.ThrowIfNull(q);
        return new QuestDef(q.Id, q.Name)
        {
            GiverNpcId = q.Giver,
            TurnInNpcId = q.TurnIn,
            Level = q.Level,
            MinLevel = q.MinLevel,
            PreviousQuestId = q.Previous,
            Summary = q.Summary,
            OfferText = q.OfferText,
            ProgressText = q.ProgressText,
            DoneText = q.DoneText,
            Objectives = q.Objectives.Select(o => new QuestObjectiveDef(ObjectiveKindOf(o.Kind), o.Target, o.Count)).ToArray(),
            ProvidedItems = MapQuestItems(q.Provided),
            RewardXp = q.Rewards.Xp,
            RewardMoney = q.Rewards.Money,
            RewardItems = MapQuestItems(q.Rewards.Items),
            RewardChoices = MapQuestItems(q.Rewards.Choices),
        };
    }

    /// <summary>The kind a quest objective's <c>kind</c> id resolves to at value (§8.41): "kill" is the baseline so an
    /// unknown id stays a kill rather than breaking the load, matching the rest of this file's forgiving mappings.</summary>
    public static QuestObjectiveKind ObjectiveKindOf(string kind) => kind switch
    {
        "collect" => QuestObjectiveKind.Collect,
        "talkTo" => QuestObjectiveKind.TalkTo,
        _ => QuestObjectiveKind.Kill,
    };

    /// <summary>
    /// Turns an absent list into an empty array and keeps item order otherwise.
    /// </summary>
    private static QuestItemDef[] MapQuestItems(IReadOnlyList<QuestItemDto> items) =>
        (items ?? Array.Empty<QuestItemDto>()).Select(i => new QuestItemDef(i.Item, i.Count)).ToArray();

    public static NpcDef MapNpc(NpcDto n)
    {
        ArgumentNullException.ThrowIfNull(n);
        var npc = new NpcDef(n.Id, n.Name)
        {
            Greeting = n.Greeting,
            VendorId = n.Vendor,
            TrainerClassId = n.TrainerClass,
        };
        // WrongClassLine is applied with a with-expression only when content supplies one, so an
        // absent line leaves whatever value NpcDef starts with.
        string? wrong = n.WrongClassLine;
        return wrong is null ? npc : npc with { WrongClassLine = wrong };
    }

    public static VendorDef MapVendor(VendorDto v)
    {
        ArgumentNullException.ThrowIfNull(v);
        // Vendor items keep their written order, and each price is copied unchanged.
        return new VendorDef(v.Id, v.Items.Select(i => new VendorItemDef(i.Item, i.Price)).ToArray());
    }

    public static NpcPlacementDef[] MapNpcPlacements(ZoneDto zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // A zone with no NPC list yields an empty array. Each rotation is converted from degrees
        // to radians.
        return (zone.Npcs ?? Array.Empty<NpcPlacementDto>())
            .Select(n => new NpcPlacementDef(n.Id, n.Npc, MapPoint(n.Position), n.RotationDeg * (float)(Math.PI / 180)))
            .ToArray();
    }

    /// <summary>Maps one ranked-change block to the record rank resolution collapses, every number kept as written
    /// so the content's <c>Cost</c> is still its rank-one cost at load (§8.31).</summary>
    public static AbilityRankChanges MapRankChanges(AbilityRankDto r)
    {
        ArgumentNullException.ThrowIfNull(r);
        // Only these eight numbers are copied. The rank's Level and Price are taken separately by
        // MapAbility when it builds each AbilityRankDef.
        return new AbilityRankChanges
        {
            Cost = r.Cost,
            Bonus = r.Bonus,
            Min = r.Min,
            Max = r.Max,
            Gain = r.Gain,
            DurationTicks = r.DurationTicks,
            AuraAmount = r.AuraAmount,
            AuraPercent = r.AuraPercent,
        };
    }

    public static LootTableDef MapLootTable(LootTableDto t)
    {
        ArgumentNullException.ThrowIfNull(t);
        // Entries and groups keep their written order. An entry's Quest id is carried as QuestId,
        // and each group keeps its own chance with its weighted items inside it.
        return new LootTableDef(t.Id, t.MoneyMin, t.MoneyMax,
            t.Entries.Select(e => new LootEntryDef(e.Item, e.Chance, e.CountMin, e.CountMax)
            {
                QuestId = e.Quest,
            }).ToArray(),
            t.Groups.Select(g => new LootGroupDef(g.Chance,
                g.Items.Select(i => new LootGroupItemDef(i.Item, i.Weight, i.CountMin, i.CountMax)).ToArray())).ToArray());
    }

    public static ItemDef MapItem(ItemDto i)
    {
        ArgumentNullException.ThrowIfNull(i);
        // Quality, kind and slot ids resolve through the lookups below. An item without stats gets
        // a StatBlock from the parameterless constructor, and one without weapon numbers keeps
        // Weapon null.
        return new ItemDef(i.Id, i.Name, QualityOf(i.Quality), ItemKindOf(i.Kind))
        {
            Slot = EquipSlotOf(i.Slot),
            RequiredLevel = i.RequiredLevel,
            // Absent means usable by anyone.
            Classes = i.Classes?.ToArray() ?? Array.Empty<string>(),
            Stats = i.Stats is { } stats
                ? new StatBlock(stats.Brawn, stats.Grace, stats.Heart, stats.Wits)
                : new StatBlock(),
            Guard = i.Guard,
            Weapon = i.Weapon is { } w ? new WeaponStats(w.DamageMin, w.DamageMax, w.SwingTimerTicks) : null,
            BagSize = i.BagSize,
            StackSize = i.StackSize,
            BuyPrice = i.BuyPrice,
        };
    }

    /// <summary>
    /// Matching is exact, so any other text, including a different casing or a null quality, reads
    /// as Common.
    /// </summary>
    public static ItemQuality QualityOf(string quality) => quality switch
    {
        "poor" => ItemQuality.Poor,
        "uncommon" => ItemQuality.Uncommon,
        "rare" => ItemQuality.Rare,
        _ => ItemQuality.Common,
    };

    /// <summary>Unknown ids fall to <see cref="ItemKind.Junk"/>, the validator having already warned on them.</summary>
    public static ItemKind ItemKindOf(string kind) => kind switch
    {
        "weapon" => ItemKind.Weapon,
        "armor" => ItemKind.Armor,
        "bag" => ItemKind.Bag,
        "consumable" => ItemKind.Consumable,
        "quest" => ItemKind.Quest,
        _ => ItemKind.Junk,
    };

    /// <summary>Unknown or absent slots fall to <see cref="EquipSlot.None"/>, the validator having already warned.</summary>
    public static EquipSlot EquipSlotOf(string? slot) => slot switch
    {
        "weapon" => EquipSlot.Weapon,
        "offHand" => EquipSlot.OffHand,
        "head" => EquipSlot.Head,
        "chest" => EquipSlot.Chest,
        "legs" => EquipSlot.Legs,
        "feet" => EquipSlot.Feet,
        _ => EquipSlot.None,
    };

    public static ClassDef MapClass(ClassDto c)
    {
        ArgumentNullException.ThrowIfNull(c);
        ResourceDto res = c.Resource;
        // A FastRegenPercent of 0 becomes 100, while any other value is kept, so 0 reads as 100
        // and 250 stays 250. All other resource numbers are copied as written.
        var mana = new ResourceDef(res.Name, res.Max, res.Start, res.PerAutoAttackHit,
            res.PerHitTaken, res.OutOfCombatDecayPerSecond)
        {
            MaxPerWits = res.MaxPerWits,
            RegenPercentPerSecond = res.RegenPercentPerSecond,
            StartsFull = res.StartsFull,
            RegenPerSecond = res.RegenPerSecond,
            FastRegenAfterTicks = res.FastRegenAfterTicks,
            FastRegenPercent = res.FastRegenPercent == 0 ? 100 : res.FastRegenPercent,
            RegenPermillePerSecond = res.RegenPermillePerSecond,
        };
        // A class without a later-gain block keeps LaterGain null. Otherwise its per-level gains
        // are mapped with MapStats, like the base gains.
        var laterGain = c.LaterGain is { } extra ? new LaterGainDef(extra.FromLevel, MapStats(extra.GainTenthsPerLevel)) : null;
        // Ability grants and starting items keep their written order and are read without a null
        // fallback.
        return new ClassDef(c.Id, c.Name, MapStats(c.BaseStats), MapStats(c.GainTenthsPerLevel))
        {
            Resource = mana,
            LaterGain = laterGain,
            Abilities = c.Abilities.Select(a => new ClassAbilityDef(a.Ability, a.Level, a.Slot)).ToArray(),
            StartingItems = c.StartingItems.Select(i => new StartingItemDef(i.Item, i.Count)).ToArray(),
        };
    }

    public static AbilityDef MapAbility(AbilityDto a)
    {
        ArgumentNullException.ThrowIfNull(a);
        // The target rule resolves through TargetOf, and each effect resolves through MapEffect in
        // written order.
        var ability = new AbilityDef(a.Id, a.Name, TargetOf(a.Target), a.Range, a.Cost,
            a.CooldownTicks, a.TriggersGlobalCooldown, a.CastTicks,
            a.Effects.Select(MapEffect).ToArray())
        {
            ExtraCost = a.ExtraCost,
            TargetHealthBelowPercent = a.TargetHealthBelowPercent,
            OutOfCombatOnly = a.OutOfCombatOnly,
            TargetLockoutTicks = a.TargetLockoutTicks,
            MinRange = a.MinRange,
            CastDamageTakenPercent = a.CastDamageTakenPercent,
        };
        // Ranks are attached only when the list has at least one entry; a null or empty list
        // leaves the ability as built. Each rank's level and price sit beside the changes that
        // MapRankChanges copies.
        return a.Ranks is { Count: > 0 } ranks
            ? ability.WithRanks(ranks.Select(r => new AbilityRankDef(r.Level, r.Price, MapRankChanges(r))).ToArray())
            : ability;
    }

    /// <summary>The content name of an aura behaviour id, e.g. "healOverTime", as an <see cref="AuraKind"/>; an unknown
    /// name falls back to <see cref="AuraKind.DamageOverTime"/>, matching the validator's warning on the same name.</summary>
    public static AuraKind AuraKindOf(string aura) => aura switch
    {
        "healOverTime" => AuraKind.HealOverTime,
        "absorb" => AuraKind.Absorb,
        "statPercent" => AuraKind.StatPercent,
        "damageTakenPercent" => AuraKind.DamageTakenPercent,
        "damageDealtPercent" => AuraKind.DamageDealtPercent,
        "stun" => AuraKind.Stun,
        "slow" => AuraKind.Slow,
        "resourceOverTime" => AuraKind.ResourceOverTime,
        "instantCasts" => AuraKind.InstantCasts,
        "fasterCast" => AuraKind.FasterCast,
        "freeHeals" => AuraKind.FreeHeals,
        "controlImmune" => AuraKind.ControlImmune,
        "redirect" => AuraKind.Redirect,
        "reflect" => AuraKind.Reflect,
        "spellReflect" => AuraKind.SpellReflect,
        "cheatDeath" => AuraKind.CheatDeath,
        "healingTakenPercent" => AuraKind.HealingTakenPercent,
        _ => AuraKind.DamageOverTime,
    };

    /// <summary>The content name of a boost's stat id as an <see cref="AuraStat"/>; unknown names boost no stat, matching the validator.</summary>
    public static AuraStat AuraStatOf(string stat) => stat switch
    {
        "brawn" => AuraStat.Brawn,
        "grace" => AuraStat.Grace,
        "heart" => AuraStat.Heart,
        "wits" => AuraStat.Wits,
        "all" => AuraStat.All,
        "maxHealth" => AuraStat.MaxHealth,
        _ => AuraStat.None,
    };

    /// <summary>The content name of an area shape as an <see cref="AreaShape"/>, falling back to a cone for an unknown name.</summary>
    public static AreaShape AreaShapeOf(string shape) => shape switch
    {
        "circleAroundCaster" => AreaShape.CircleAroundCaster,
        "circleAtTarget" => AreaShape.CircleAtTarget,
        _ => AreaShape.FrontCone,
    };

    /// <summary>The content name of a target rule as an <see cref="AbilityTarget"/>, falling back to self for an unknown name.</summary>
    public static AbilityTarget TargetOf(string target) => target switch
    {
        "enemy" => AbilityTarget.Enemy,
        "friendly" => AbilityTarget.Friendly,
        "deadFriendly" => AbilityTarget.DeadFriendly,
        "ownCompanion" => AbilityTarget.OwnCompanion,
        _ => AbilityTarget.Self,
    };

    /// <summary>An effect multiplier as the whole percent it is stored as (<c>1.1f</c> is 110), rounded at the written
    /// digits, because a binary float multiplication lands on a neighbouring bit for some values — 1.1f * 100 is
    /// 110.00001 — and the percent arithmetic this feeds would silently read 109.</summary>
    public static int MultiplierPercent(float multiplier)
        => (int)Math.Round(AsWritten(multiplier) * 100.0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Dispatches on the effect's Kind text with exact matching. Any unlisted kind, or a null one,
    /// becomes a SlowEffect built from Percent and Ticks. Float multipliers become whole percents
    /// through MultiplierPercent, e.g. 1.5 becomes 150. A move effect maps its OnArrival effects by
    /// calling this method again, so arrival effects can nest. Missing ability or companion ids
    /// become empty strings, and unlisted command or stance ids fall to SetStance and None.
    /// </summary>
    private static AbilityEffect MapEffect(AbilityEffectDto e) => e.Kind switch
    {
        "weaponDamage" => new WeaponDamageEffect(MultiplierPercent(e.Multiplier), e.Bonus)
            { BonusPerExtra = e.PerExtra },
        "flatDamage" => new FlatDamageEffect(e.Min, e.Max) { WitsPercent = MultiplierPercent(e.Wits) },
        "heal" => new HealEffect(e.Min, e.Max) { WitsPercent = MultiplierPercent(e.Wits) },
        "cleanse" => new CleanseEffect(),
        "scaleThreat" => new ScaleThreatEffect(e.Percent),
        "raise" => new RaiseEffect(e.Percent),
        "interrupt" => new InterruptEffect(e.Ticks),
        "incapacitate" => new IncapacitateEffect(e.Ticks),
        "dispel" => new DispelEffect(),
        "detonate" => new DetonateEffect(e.Ability ?? string.Empty),
        "gainResource" => new GainResourceEffect(e.Amount),
        "stun" => new StunEffect(e.Ticks),
        "root" => new RootEffect(e.Ticks),
        "radiance" => new RadianceEffect(e.Radius),
        "summonCompanion" => new SummonCompanionEffect(e.Companion ?? string.Empty),
        "dismissCompanion" => new DismissCompanionEffect(),
        "companionCommand" => new CompanionCommandEffect(e.Command switch
            {
                "attack" => CompanionCommandKind.Attack,
                "recall" => CompanionCommandKind.Recall,
                _ => CompanionCommandKind.SetStance,
            },
            e.Stance switch
            {
                "guarding" => CompanionStance.Guarding,
                "hunting" => CompanionStance.Hunting,
                "holding" => CompanionStance.Holding,
                _ => CompanionStance.None,
            }),
        "reviveCompanion" => new ReviveCompanionEffect(e.Percent),
        "applyAura" => new ApplyAuraEffect(AuraKindOf(e.Aura), e.DurationTicks, e.PeriodTicks,
            MultiplierPercent(e.Multiplier), e.Amount, e.Percent, AuraStatOf(e.Stat))
            { WitsPercent = MultiplierPercent(e.Wits), AbilityId = e.Ability },
        "taunt" => new TauntEffect(e.Ticks),
        "extraThreat" => new ExtraThreatEffect(e.Percent),
        "area" => new AreaEffect(AreaShapeOf(e.Shape), e.Radius, e.MaxTargets, e.Angle),
        "move" => new MoveEffect(MotionKindOf(e.Motion), e.Speed, e.MaxDistance, e.StopAtReach, e.NeedsClearPath,
            (e.OnArrival ?? Array.Empty<AbilityEffectDto>()).Select(MapEffect).ToArray())
            { StopDistance = e.StopDistance },
        _ => new SlowEffect(e.Percent, e.Ticks),
    };

    /// <summary>A forced-motion kind by its content id; every id reads as <see cref="ForcedMotionKind.DashToTarget"/>.</summary>
    public static ForcedMotionKind MotionKindOf(string motion) => ForcedMotionKind.DashToTarget;

    /// <summary>Maps the progression's numbers as loaded.</summary>
    public static ProgressionDef MapProgression(ProgressionDto p)
    {
        // The level difference, stats, corpse, training, quest, out-of-combat and talent blocks
        // are read without null fallbacks. Only LaterPlateau is optional, and when it is absent
        // both its level and its kill worth become 0.
        ArgumentNullException.ThrowIfNull(p);
        LevelDifferenceDto ld = p.LevelDifference;
        StatFormulasDto s = p.Stats;
        // Float tuning numbers pass through AsWritten, so the curve sees the decimal that was
        // typed rather than the nearest binary float widened to a double.
        var pace = AsWritten(p.PaceKillsPerHour);
        // The pace growth percent becomes a fraction here, e.g. 10 becomes 0.1.
        var curve = new XpCurve(p.KillXpBase, p.KillXpStep, AsWritten(p.KillsWorthFactor),
            AsWritten(p.KillsWorthPower), p.KillsWorthPlateau, p.XpRoundTo, pace,
            p.PaceGrowthPercentPerLevel / 100.0)
        {
            LaterPlateauFromLevel = p.LaterPlateau?.FromLevel ?? 0,
            LaterPlateau = p.LaterPlateau?.KillsWorth ?? 0,
        };
        var levelDifference = new LevelDifferenceRules(
            ld.AbovePercentPerLevel, ld.AboveMaxPercent, ld.BelowPercentPerLevel,
            ld.GrayLevelsBelow, ld.OrangeLevelsAbove, ld.RedLevelsAbove);
        // Guard base and per-attacker-level guard are set as init properties on top of the
        // constructor's health, damage and crit numbers.
        var stats = new StatFormulas(s.HealthBase, s.HealthPerHeart, s.BrawnPerDamageSecond,
            s.CritBaseTenths, s.CritTenthsPerGrace)
        { GuardBase = s.GuardBase, GuardPerAttackerLevel = s.GuardPerAttackerLevel };
        // Respec prices are widened to long one by one. Both the percent-by-levels-below list and
        // the respec list are copied into new collections in their original order.
        return new ProgressionDef(p.MaxLevel, curve, levelDifference, stats)
        {
            CorpseMinTicks = p.Corpse.MinTicks,
            CorpseMaxTicks = p.Corpse.MaxTicks,
            TrainingCopperPerLevelSquared = p.Training.CopperPerLevelSquared,
            QuestCopperPerXpPercent = p.Quests.CopperPerXpPercentAtMaxLevel,
            QuestXpPercentByLevelsBelow = [.. p.Quests.XpPercentByLevelsBelow],
            OutOfCombatHealthPercent = p.OutOfCombat.HealthPercentPerSecond,
            OutOfCombatResourcePercent = p.OutOfCombat.ResourcePercentPerSecond,
            Talents = new TalentRespecRules(p.Talents.FirstLevel,
                [.. p.Talents.RespecPrices.Select(price => (long)price)],
                p.Talents.RespecDiscountTicks,
                p.Talents.FlatRespecBelowLevel,
                p.Talents.FlatRespecPrice),
        };
    }

    /// <summary>Maps a weariness rule, with its later block only where the author wrote one (§8.74).</summary>
    public static WearinessDef MapWeariness(WearinessDto w)
    {
        ArgumentNullException.ThrowIfNull(w);
        WearinessLaterDto? later = w.Later;
        // Duels and Arenas pass through unchanged, and a missing later block stays null.
        return new WearinessDef(w.StartAfterTicks, w.StepTicks, w.StepPercent, w.FloorPercent, w.Duels, w.Arenas,
            later is null ? null : new WearinessLaterDef(later.FromLevel, later.FloorPercent));
    }

    /// <summary>
    /// Formats the float with the round-trip "R" specifier and parses that text as a double, so
    /// 1.1f becomes exactly the double 1.1 instead of 1.100000023841858. Both steps use the
    /// invariant culture, so the decimal separator, and with it the result, does not depend on the
    /// machine's locale.
    /// </summary>
    private static double AsWritten(float value) =>
        double.Parse(value.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Stats are passed in the order brawn, grace, heart, wits, the same order used when item stats
    /// build a StatBlock.
    /// </summary>
    private static StatBlock MapStats(StatsDto s) => new(s.Brawn, s.Grace, s.Heart, s.Wits);

    /// <summary>Maps a prop declaration; an unknown shape is a rock.</summary>
    internal static PropDef MapProp(PropDto p)
    {
        // Shape names are matched exactly; any other name, including different casing, becomes a
        // rock.
        PropShape shape = p.Shape switch
        {
            "box" => PropShape.Box,
            "cone" => PropShape.Cone,
            "cylinder" => PropShape.Cylinder,
            _ => PropShape.Rock,
        };
        // Prop colours go through the same parser as faction colours, and the size's three axes
        // become separate constructor arguments.
        PropValidator.TryParseColor(p.Color, out int argb);
        return new PropDef(p.Id, p.Name, shape, p.Size.X, p.Size.Y, p.Size.Z, argb);
    }

    /// <summary>The fields every combat record shares, mapped in one place so a mob and the player cannot disagree
    /// about how a hit lands.</summary>
    private static CombatStats MapCombat(ICombatDto c, int maxHealth) =>
        new(maxHealth, c.AttackRange, c.SwingTimerTicks, c.DamageMin, c.DamageMax, c.RespawnTicks);

    /// <summary>A zone point is read on its ground plane (the player's spawn has no height): the sim stores x and z
    /// only (§6.4).</summary>
    private static GroundPoint MapPoint(GroundPointDto p) => new(p.X, p.Z);

    /// <summary>
    /// Deserialises one file. On failure the error is prefixed with the file's relative path and
    /// thrown as InvalidOperationException, so one bad file stops the whole load.
    /// </summary>
    private static T Read<T>(ContentFile file) where T : class
    {
        if (!ContentJson.TryRead<T>(file, out T? value, out string error))
        {
            throw new InvalidOperationException($"{file.RelativePath}: {error}");
        }

        // The null-forgiving operator relies on TryRead producing a value whenever it returns
        // true.
        return value!;
    }
}
