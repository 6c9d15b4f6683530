/*
 * Builds the content editor's field lists for each top-level json form, along with the default
 * documents, their folder paths and two helpers that derive a mob's numbers from the progression.
 * Each field pairs a getter with a setter, and most setters return a new record through `with`,
 * copying each nested record they touch rather than changing the one given. The private Int,
 * Float, Text, Bool and Choice factories turn typed accessors into FormField values and convert
 * the incoming value under the invariant culture. The internal field methods lend those same
 * factories to forms built elsewhere. Optional later records are started from the current numbers
 * on the first edit away from the shown default, and a from-level of 0 drops them again.
 */
using System.Globalization;

using Renvevik.Content.Typed;
using Renvevik.Content.Validation;

namespace Renvevik.Content.Editing;

/// <summary>
/// The content editor's top-level forms (slice 6.10): one <see cref="FormField{T}"/> list per top-level json
/// form, describing every field the editor shows. Deliberately not the nested effect lists or the items - those
/// are what the JSON editor is for.
/// </summary>
public static class ContentForms
{
	/// <summary>
	/// The level from which a weariness form offers its later healing floor (6b.1d-B: a fight at a higher level
	/// than this floors lower still), until such a level is set.
	/// </summary>
	public const int NewWearinessLaterFromLevel = 20;

	/// <summary>The ten kill-XP steps of a suggested quest (slice 5.7).</summary>
	public const int QuestXpSteps = 10;

	/// <summary>
	/// The level from which a suggested mob or item grows differently (slice 6b.1c: the mobs pay for gear from
	/// 23), until such a level is set.
	/// </summary>
	public const int NewLaterGuidelineFromLevel = 22;

	/// <summary>mobs/{id}.json.</summary>
	public static IReadOnlyList<FormField<MobDto>> Mob { get; } =
	[
		Text<MobDto>("name", "Name", "Display name.", m => m.Name, (m, v) => m with { Name = v }),
		Int<MobDto>("level", "Level", 1, 60, "1 to the level cap. Players 6 or more levels above get no XP (gray name).", m => m.Level, (m, v) => m with { Level = v }),
		Int<MobDto>("xpBase", "XP (same level)", 0, 1000, "XP for a kill at the mob's own level; the level difference changes it (+10% per level above, -10% per level below).", m => m.XpBase, (m, v) => m with { XpBase = v }),
		Int<MobDto>("maxHealth", "Max health", 1, 1000, "Health when spawned, respawned, or back home after evading.", m => m.MaxHealth, (m, v) => m with { MaxHealth = v }),
		Float<MobDto>("moveSpeed", "Move speed (m/s)", 0.5f, 20f, "Chase and run-home speed.", m => m.MoveSpeed, (m, v) => m with { MoveSpeed = v }),
		Float<MobDto>("aggroRadius", "Aggro radius (m)", 0.5f, 60f, "An idle mob attacks the nearest player this close (red circle).", m => m.AggroRadius, (m, v) => m with { AggroRadius = v }),
		Float<MobDto>("leashDistance", "Leash distance (m)", 1f, 200f, "Gives up and runs home beyond this distance from home (yellow circle). Must be more than the aggro radius.", m => m.LeashDistance, (m, v) => m with { LeashDistance = v }),
		Float<MobDto>("attackRange", "Attack range (m)", 0.5f, 10f, "Reach of its swings.", m => m.AttackRange, (m, v) => m with { AttackRange = v }),
		Int<MobDto>("swingTimerTicks", "Swing timer (ticks)", 1, 200, "Ticks between swings (20 ticks = 1 s).", m => m.SwingTimerTicks, (m, v) => m with { SwingTimerTicks = v }),
		Int<MobDto>("damageMin", "Damage min", 1, 200, "Smallest hit.", m => m.DamageMin, (m, v) => m with { DamageMin = v }),
		Int<MobDto>("damageMax", "Damage max", 1, 200, "Largest hit. At least damage min.", m => m.DamageMax, (m, v) => m with { DamageMax = v }),
		Int<MobDto>("respawnTicks", "Respawn (ticks)", 1, 12000, "Ticks dead before it respawns (20 ticks = 1 s).", m => m.RespawnTicks, (m, v) => m with { RespawnTicks = v }),
	];

	/// <summary>player-defaults.json.</summary>
	public static IReadOnlyList<FormField<PlayerDefaultsDto>> PlayerDefaults { get; } =
	[
		Float<PlayerDefaultsDto>("moveSpeed", "Run speed (m/s)", 0.5f, 20f, "Running speed.", p => p.MoveSpeed, (p, v) => p with { MoveSpeed = v }),
		Text<PlayerDefaultsDto>("startZone", "Start zone", "Zone id new players start in.", p => p.StartZone, (p, v) => p with { StartZone = v }),
		Text<PlayerDefaultsDto>("startClass", "Start class", "Class id every new character gets (all are Vowblades until class choice). Health comes from its Heart.",
			p => p.StartClass, (p, v) => p with { StartClass = v }),
		Float<PlayerDefaultsDto>("attackRange", "Attack range (m)", 0.5f, 10f, "Reach of auto-attack swings.", p => p.AttackRange, (p, v) => p with { AttackRange = v }),
		Int<PlayerDefaultsDto>("swingTimerTicks", "Swing timer (ticks)", 1, 200, "Ticks between swings (20 ticks = 1 s).", p => p.SwingTimerTicks, (p, v) => p with { SwingTimerTicks = v }),
		Int<PlayerDefaultsDto>("damageMin", "Unarmed damage min", 1, 200, "Smallest unarmed hit before Brawn adds its bonus.", p => p.DamageMin, (p, v) => p with { DamageMin = v }),
		Int<PlayerDefaultsDto>("damageMax", "Unarmed damage max", 1, 200, "Largest unarmed hit before Brawn. At least damage min.", p => p.DamageMax, (p, v) => p with { DamageMax = v }),
		Int<PlayerDefaultsDto>("respawnTicks", "Respawn (ticks)", 1, 12000, "Ticks dead before the player may return to the spirit point (20 ticks = 1 s).", p => p.RespawnTicks, (p, v) => p with { RespawnTicks = v }),
		Int<PlayerDefaultsDto>("autoReturnTicks", "Returns on its own (ticks)", 0, 72000, "A dead player goes back to the spirit point on its own after this long (a friend can raise it meanwhile; 6000 = 5 minutes). 0 = right after the respawn time.", p => p.AutoReturnTicks, (p, v) => p with { AutoReturnTicks = v }),
		Int<PlayerDefaultsDto>("pvpFlagSeconds", "PvP flag (seconds)", 0, 3600, "How long a PvP flag lasts after the last PvP action on a PvE realm (300 = 5 minutes). 0 = the default, 300.", p => p.PvpFlagSeconds, (p, v) => p with { PvpFlagSeconds = v }),
		Float<PlayerDefaultsDto>("jumpHeight", "Jump height (m)", 0.1f, 10f, "Height of a jump's peak.", p => p.JumpHeight, (p, v) => p with { JumpHeight = v }),
		Float<PlayerDefaultsDto>("gravity", "Gravity (m/s^2)", 1f, 100f, "Pull downward.", p => p.Gravity, (p, v) => p with { Gravity = v }),
		Float<PlayerDefaultsDto>("airControl", "Air control (0-1)", 0f, 1f, "How much the keys steer in the air.", p => p.AirControl, (p, v) => p with { AirControl = v }),
	];

	/// <summary>zones/{name}.json.</summary>
	public static IReadOnlyList<FormField<ZoneDto>> Zone { get; } =
	[
		Text<ZoneDto>("name", "Name", "Display name.", z => z.Name, (z, v) => z with { Name = v }),
		Float<ZoneDto>("sizeX", "Size X (m)", 10f, 2000f, "Zone width; everything must stay inside.", z => z.SizeX, (z, v) => ZoneEdits.Resize(z, v, z.SizeZ)),
		Float<ZoneDto>("sizeZ", "Size Z (m)", 10f, 2000f, "Zone depth; everything must stay inside.", z => z.SizeZ, (z, v) => ZoneEdits.Resize(z, z.SizeX, v)),
		Float<ZoneDto>("playerSpawn", "Player spawn X", 0f, 2000f, "Where players start and respawn.", z => z.PlayerSpawn.X, (z, v) => ZoneEdits.MovePlayerSpawn(z, v, z.PlayerSpawn.Z)),
		Float<ZoneDto>("playerSpawn", "Player spawn Z", 0f, 2000f, "Where players start and respawn.", z => z.PlayerSpawn.Z, (z, v) => ZoneEdits.MovePlayerSpawn(z, z.PlayerSpawn.X, v)),
	];

	/// <summary>classes/{id}.json.</summary>
	public static IReadOnlyList<FormField<ClassDto>> Class { get; } =
	[
		Text<ClassDto>("name", "Name", "Display name.", c => c.Name, (c, v) => c with { Name = v }),
		Int<ClassDto>("baseStats", "Brawn at level 1", 1, 100, "Weapon damage: each swing adds Brawn x swing seconds / 7.", c => c.BaseStats.Brawn, (c, v) => c with { BaseStats = c.BaseStats with { Brawn = v } }),
		Int<ClassDto>("baseStats", "Grace at level 1", 1, 100, "Crits: 3% + 0.1% per point.", c => c.BaseStats.Grace, (c, v) => c with { BaseStats = c.BaseStats with { Grace = v } }),
		Int<ClassDto>("baseStats", "Heart at level 1", 1, 100, "Health: 20 + 8 x Heart.", c => c.BaseStats.Heart, (c, v) => c with { BaseStats = c.BaseStats with { Heart = v } }),
		Int<ClassDto>("baseStats", "Wits at level 1", 1, 100, "Spell power and pools like Oil and Flow.", c => c.BaseStats.Wits, (c, v) => c with { BaseStats = c.BaseStats with { Wits = v } }),
		Int<ClassDto>("gainTenthsPerLevel", "Brawn per level (tenths)", 1, 100, "Added per level, in tenths of a point (20 = 2 a level).", c => c.GainTenthsPerLevel.Brawn, (c, v) => c with { GainTenthsPerLevel = c.GainTenthsPerLevel with { Brawn = v } }),
		Int<ClassDto>("gainTenthsPerLevel", "Grace per level (tenths)", 1, 100, "Added per level, in tenths of a point.", c => c.GainTenthsPerLevel.Grace, (c, v) => c with { GainTenthsPerLevel = c.GainTenthsPerLevel with { Grace = v } }),
		Int<ClassDto>("gainTenthsPerLevel", "Heart per level (tenths)", 1, 100, "Added per level, in tenths of a point.", c => c.GainTenthsPerLevel.Heart, (c, v) => c with { GainTenthsPerLevel = c.GainTenthsPerLevel with { Heart = v } }),
		Int<ClassDto>("gainTenthsPerLevel", "Wits per level (tenths)", 1, 100, "Added per level, in tenths of a point (5 = half a point a level).", c => c.GainTenthsPerLevel.Wits, (c, v) => c with { GainTenthsPerLevel = c.GainTenthsPerLevel with { Wits = v } }),
		Int<ClassDto>("laterGain", "Later gains after level", 0, 99, "Slice 6.16: up to this level the class grows by the gains above, each level after it by the later gains below. 0 = no later gains.",
			c => c.LaterGain?.FromLevel ?? 0, (c, v) => c with { LaterGain = v == 0 ? null : (c.LaterGain ?? NewLaterGain(c)) with { FromLevel = v } }),
		Int<ClassDto>("laterGain", "Later Brawn per level (tenths)", 0, 100, "After that level, added per level instead (tenths). Setting one with no later gains starts them after level 20.",
			c => c.LaterGain?.GainTenthsPerLevel.Brawn ?? 0, (c, v) => WithLaterGain(c, v, g => g with { Brawn = v })),
		Int<ClassDto>("laterGain", "Later Grace per level (tenths)", 0, 100, "After that level, added per level instead (tenths).",
			c => c.LaterGain?.GainTenthsPerLevel.Grace ?? 0, (c, v) => WithLaterGain(c, v, g => g with { Grace = v })),
		Int<ClassDto>("laterGain", "Later Heart per level (tenths)", 0, 100, "After that level, added per level instead (tenths; the Lampwright: 25 after level 20).",
			c => c.LaterGain?.GainTenthsPerLevel.Heart ?? 0, (c, v) => WithLaterGain(c, v, g => g with { Heart = v })),
		Int<ClassDto>("laterGain", "Later Wits per level (tenths)", 0, 100, "After that level, added per level instead (tenths).",
			c => c.LaterGain?.GainTenthsPerLevel.Wits ?? 0, (c, v) => WithLaterGain(c, v, g => g with { Wits = v })),
		Text<ClassDto>("resource", "Resource name", "The resource abilities cost (slice 5.2), e.g. Fervor.", c => c.Resource.Name, (c, v) => c with { Resource = c.Resource with { Name = v } }),
		Int<ClassDto>("resource", "Resource max", 1, 1000, "The most you can have.", c => c.Resource.Max, (c, v) => c with { Resource = c.Resource with { Max = v } }),
		Int<ClassDto>("resource", "Resource at start", 0, 1000, "What you have entering the world and after dying.", c => c.Resource.Start, (c, v) => c with { Resource = c.Resource with { Start = v } }),
		Int<ClassDto>("resource", "Per auto-attack hit", 0, 100, "Gained for each auto-attack that lands (Fervor: 8).", c => c.Resource.PerAutoAttackHit, (c, v) => c with { Resource = c.Resource with { PerAutoAttackHit = v } }),
		Int<ClassDto>("resource", "Per hit taken", 0, 100, "Gained each time you are hit (Fervor: 3).", c => c.Resource.PerHitTaken, (c, v) => c with { Resource = c.Resource with { PerHitTaken = v } }),
		Int<ClassDto>("resource", "Drain per second (out of combat)", 0, 100, "Lost per second out of combat (Fervor: 2).", c => c.Resource.OutOfCombatDecayPerSecond, (c, v) => c with { Resource = c.Resource with { OutOfCombatDecayPerSecond = v } }),
		Int<ClassDto>("resource", "Max per point of Wits", 0, 100, "The maximum grows by this per point of Wits (Oil: 100 + 5 x Wits; slice 5.8). 0 = a fixed maximum.", c => c.Resource.MaxPerWits, (c, v) => c with { Resource = c.Resource with { MaxPerWits = v } }),
		Int<ClassDto>("resource", "Refill % per second", 0, 100, "This percent of the maximum comes back every second, in combat or not (Oil: 2; slice 5.8).", c => c.Resource.RegenPercentPerSecond, (c, v) => c with { Resource = c.Resource with { RegenPercentPerSecond = v } }),
		Bool<ClassDto>("resource", "Starts full", "On: full when entering the world and after dying (Oil). Off: the start value (Fervor: 0).", c => c.Resource.StartsFull, (c, v) => c with { Resource = c.Resource with { StartsFull = v } }),
		Int<ClassDto>("resource", "Refill per second", 0, 100, "This much comes back every second, in combat or not (Flow: 3; slice 5.9).", c => c.Resource.RegenPerSecond, (c, v) => c with { Resource = c.Resource with { RegenPerSecond = v } }),
		Int<ClassDto>("resource", "Faster after (ticks unspent)", 0, 1200, "After this long without spending, the refill per second is faster (Flow: 60, 3 s). 0 = never.", c => c.Resource.FastRegenAfterTicks, (c, v) => c with { Resource = c.Resource with { FastRegenAfterTicks = v } }),
		Int<ClassDto>("resource", "Faster refill %", 0, 1000, "The faster refill in percent of the normal one (Flow: 200, twice as fast). 0 = 100.", c => c.Resource.FastRegenPercent, (c, v) => c with { Resource = c.Resource with { FastRegenPercent = v } }),
		Int<ClassDto>("resource", "Refill per second, of max (0.1%)", 0, 1000, "Slice 6.16: a second, the larger of \"Refill per second\" and this many tenths of a percent of the maximum comes back (Flow: 12, 1.2%). 0 = the flat refill only.",
			c => c.Resource.RegenPermillePerSecond, (c, v) => c with { Resource = c.Resource with { RegenPermillePerSecond = v } }),
	];

	/// <summary>abilities/{id}.json.</summary>
	public static IReadOnlyList<FormField<AbilityDto>> Ability { get; } =
	[
		Text<AbilityDto>("name", "Name", "Display name.", a => a.Name, (a, v) => a with { Name = v }),
		Choice<AbilityDto>("target", "Target", AbilityValidator.Targets, "enemy: your target, in range and in front of you. friendly: a friendly player you target, else you. self: always you. deadFriendly: a dead player you target (a raise).",
			a => a.Target, (a, v) => AbilityEdits.FitRange(a with { Target = v, Range = v == "self" ? 0f : a.Range > 0f ? a.Range : 5f })),
		Float<AbilityDto>("range", "Range (m)", 0f, 40f, "How far the target may be (0 for self, and for an area around the caster: its radius says how far).", a => a.Range, (a, v) => a with { Range = v }),
		Float<AbilityDto>("minRange", "Min range (m)", 0f, 40f, "A nearer enemy is refused (\"Too close\"; Charge: 8). 0 = none. Enemy abilities, below the range (slice 5.10a).", a => a.MinRange, (a, v) => a with { MinRange = MathF.Round(v, 1) }),
		Int<AbilityDto>("cost", "Cost", 0, 100, "Resource spent on use (the class's resource, e.g. Fervor).", a => a.Cost, (a, v) => a with { Cost = v }),
		Int<AbilityDto>("extraCost", "Extra cost (up to)", 0, 100, "Up to this much more is spent if you have it, never refused for it; weapon damage adds its \"per extra point\" for each (Finishing Blow: 40). 0 = none.", a => a.ExtraCost, (a, v) => a with { ExtraCost = v }),
		Int<AbilityDto>("targetHealthBelowPercent", "Target health below %", 0, 99, "Only on an enemy under this percent of its max health (Finishing Blow: 20). 0 = any.", a => a.TargetHealthBelowPercent, (a, v) => a with { TargetHealthBelowPercent = v }),
		Int<AbilityDto>("cooldownTicks", "Cooldown (ticks)", 0, 72000, "Its own cooldown (20 ticks = 1 s; up to 72000, one hour); 0 = none.", a => a.CooldownTicks, (a, v) => a with { CooldownTicks = v }),
		Bool<AbilityDto>("triggersGlobalCooldown", "Global cooldown", "On: starts and waits for the 1.5 s global cooldown. Off: neither.", a => a.TriggersGlobalCooldown, (a, v) => a with { TriggersGlobalCooldown = v }),
		Int<AbilityDto>("castTicks", "Cast time (ticks)", 0, 200, "0 = instant. A cast (20 ticks = 1 s) stops if the caster moves, jumps, is stunned, dazzled or silenced; its checks run again at its end, where it costs and lands (slice 5.8). Needs the global cooldown.", a => a.CastTicks, (a, v) => a with { CastTicks = v }),
		Bool<AbilityDto>("outOfCombatOnly", "Out of combat only", "On: refused while you are in combat, at the start and the end of its cast (Raise from the Deep; slice 5.9).", a => a.OutOfCombatOnly, (a, v) => a with { OutOfCombatOnly = v }),
		Int<AbilityDto>("targetLockoutTicks", "Not again on a target for (ticks)", 0, 72000, "The same target can't get it again this long after it lands (Water Ward: 300, 15 s; up to 72000, one hour). 0 = none. Friendly and self abilities.", a => a.TargetLockoutTicks, (a, v) => a with { TargetLockoutTicks = v }),
		Int<AbilityDto>("castDamageTakenPercent", "Damage taken while casting %", -90, 0, "While you cast it, damage you take changes by this percent, after Guard and damage-taken auras (Mend: -80). -90 to 0; 0 = none. Only heals with a cast time (slice 6.8).", a => a.CastDamageTakenPercent, (a, v) => a with { CastDamageTakenPercent = v }),
	];

	/// <summary>rules/weariness.json: the one fight-length healing curve (slice 6.8), shown in seconds.</summary>
	public static IReadOnlyList<FormField<WearinessDto>> Weariness { get; } =
	[
		Float<WearinessDto>("startAfterTicks", "First step after (s)", 0f, 600f, "Seconds of fighting before healing received first shrinks (0 to 600; stored as startAfterTicks).", w => Seconds(w.StartAfterTicks), (w, v) => w with { StartAfterTicks = Ticks(v) }),
		Float<WearinessDto>("stepTicks", "Then every (s)", 1f, 300f, "Seconds between two steps (1 to 300; stored as stepTicks).", w => Seconds(w.StepTicks), (w, v) => w with { StepTicks = Ticks(v) }),
		Int<WearinessDto>("stepPercent", "Each step takes off %", 1, 100, "Percent of normal healing each step takes off.", w => w.StepPercent, (w, v) => w with { StepPercent = v }),
		Int<WearinessDto>("floorPercent", "Never below %", 1, 100, "The least healing received, in percent of normal (healing never stops entirely).", w => w.FloorPercent, (w, v) => w with { FloorPercent = v }),
		Bool<WearinessDto>("duels", "In duels", "On: duels get Weariness.", w => w.Duels, (w, v) => w with { Duels = v }),
		Bool<WearinessDto>("arenas", "In arenas", "On: arenas get Weariness (Phase 8c; nothing reads it yet).", w => w.Arenas, (w, v) => w with { Arenas = v }),
		Int<WearinessDto>("later", "Another floor above level", 0, 99, "Slice 6b.1d-B: in a fight where either fighter is above this level, healing received falls to the floor below instead (the same steps); a fight between characters of this level or lower keeps \"Never below %\". 1 to the level cap minus 1; 0 = none.",
			w => w.Later?.FromLevel ?? 0, (w, v) => w with { Later = v == 0 ? null : (w.Later ?? NewWearinessLater(w)) with { FromLevel = v } }),
		Int<WearinessDto>("later", "Never below % above that level", 1, 100, $"The least healing received in such a fight, in percent of normal (1 to 100). With no such level set it shows \"Never below %\"; another number starts it above level {NewWearinessLaterFromLevel}.",
			w => w.Later?.FloorPercent ?? w.FloorPercent, (w, v) => w.Later is null && v == w.FloorPercent ? w : w with { Later = (w.Later ?? NewWearinessLater(w)) with { FloorPercent = v } }),
	];

	/// <summary>The later floor a weariness that has none yet starts with: its own floor, above the default level.</summary>
	private static WearinessLaterDto NewWearinessLater(WearinessDto w) => new() { FromLevel = NewWearinessLaterFromLevel, FloorPercent = w.FloorPercent };

	/// <summary>Where the weariness json lives in the folder.</summary>
	public static string WearinessPath => "rules/weariness.json";

	/// <summary>A new weariness: a step every 10 s after 30 s, down to 20%, and 1% above the default later level.</summary>
	public static WearinessDto NewWeariness() => new()
	{
		Id = "weariness",
		StartAfterTicks = 600,
		StepTicks = 200,
		StepPercent = 25,
		FloorPercent = 20,
		Duels = true,
		Arenas = true,
		Later = new WearinessLaterDto { FromLevel = NewWearinessLaterFromLevel, FloorPercent = 1 },
	};

	/// <summary>progression.json.</summary>
	public static IReadOnlyList<FormField<ProgressionDto>> Progression { get; } =
	[
		Int<ProgressionDto>("maxLevel", "Max level", 1, 100, "The level cap. Raising it needs no code.", p => p.MaxLevel, (p, v) => p with { MaxLevel = v }),
		Int<ProgressionDto>("killXpBase", "Kill XP base", 1, 500, "Same-level kill XP = base + step x level.", p => p.KillXpBase, (p, v) => p with { KillXpBase = v }),
		Int<ProgressionDto>("killXpStep", "Kill XP step", 0, 100, "Same-level kill XP = base + step x level.", p => p.KillXpStep, (p, v) => p with { KillXpStep = v }),
		Float<ProgressionDto>("killsWorthFactor", "Kills' worth factor", 0.1f, 50f, "Kills a level needs = min(plateau, factor x level^power).", p => p.KillsWorthFactor, (p, v) => p with { KillsWorthFactor = v }),
		Float<ProgressionDto>("killsWorthPower", "Kills' worth power", 0f, 4f, "Kills a level needs = min(plateau, factor x level^power).", p => p.KillsWorthPower, (p, v) => p with { KillsWorthPower = v }),
		Int<ProgressionDto>("killsWorthPlateau", "Kills' worth plateau", 1, 2000, "The most kills' worth any level needs.", p => p.KillsWorthPlateau, (p, v) => p with { KillsWorthPlateau = v }),
		Int<ProgressionDto>("laterPlateau", "Lower plateau from level", 0, 99, $"Slice 6.16: from this level on, a level needs at most the lower plateau below (never less XP than the level before). 0 = none.",
			p => p.LaterPlateau?.FromLevel ?? 0, (p, v) => p with { LaterPlateau = v == 0 ? null : (p.LaterPlateau ?? new() { FromLevel = v, KillsWorth = p.KillsWorthPlateau }) with { FromLevel = v } }),
		Int<ProgressionDto>("laterPlateau", "Lower plateau (kills' worth)", 0, 2000, $"The most kills' worth a level needs from that level on (195). Setting it with no lower plateau starts one at level {NewWearinessLaterFromLevel}.",
			p => p.LaterPlateau?.KillsWorth ?? 0, (p, v) => p.LaterPlateau is null && v == 0 ? p : p with { LaterPlateau = (p.LaterPlateau ?? new() { FromLevel = NewWearinessLaterFromLevel, KillsWorth = v }) with { KillsWorth = v } }),
		Int<ProgressionDto>("xpRoundTo", "Round XP to", 1, 1000, "XP per level is rounded to this.", p => p.XpRoundTo, (p, v) => p with { XpRoundTo = v }),
		Float<ProgressionDto>("paceKillsPerHour", "Pace (kills' worth/hour)", 10f, 1000f, "Only for the hour estimates: kills' worth an hour at level 1.", p => p.PaceKillsPerHour, (p, v) => p with { PaceKillsPerHour = v }),
		Int<ProgressionDto>("paceGrowthPercentPerLevel", "Pace growth (% per level)", 0, NewWearinessLaterFromLevel, "Only for the hour estimates: the pace rises by this % of the level-1 pace per level.", p => p.PaceGrowthPercentPerLevel, (p, v) => p with { PaceGrowthPercentPerLevel = v }),
		Int<ProgressionDto>("levelDifference", "XP +% per level above", 0, 100, "A mob above you gives this much more XP per level...", p => p.LevelDifference.AbovePercentPerLevel, (p, v) => p with { LevelDifference = p.LevelDifference with { AbovePercentPerLevel = v } }),
		Int<ProgressionDto>("levelDifference", "XP +% at most", 0, 500, "...up to this much more.", p => p.LevelDifference.AboveMaxPercent, (p, v) => p with { LevelDifference = p.LevelDifference with { AboveMaxPercent = v } }),
		Int<ProgressionDto>("levelDifference", "XP -% per level below", 0, 100, "A mob below you gives this much less XP per level.", p => p.LevelDifference.BelowPercentPerLevel, (p, v) => p with { LevelDifference = p.LevelDifference with { BelowPercentPerLevel = v } }),
		Int<ProgressionDto>("levelDifference", "Gray at levels below", 1, 60, "A mob this many levels below you or more gives no XP and shows gray.", p => p.LevelDifference.GrayLevelsBelow, (p, v) => p with { LevelDifference = p.LevelDifference with { GrayLevelsBelow = v } }),
		Int<ProgressionDto>("levelDifference", "Orange at levels above", 1, 60, "Names are orange from this many levels above you.", p => p.LevelDifference.OrangeLevelsAbove, (p, v) => p with { LevelDifference = p.LevelDifference with { OrangeLevelsAbove = v } }),
		Int<ProgressionDto>("levelDifference", "Red at levels above", 1, 60, "Names are red from this many levels above you.", p => p.LevelDifference.RedLevelsAbove, (p, v) => p with { LevelDifference = p.LevelDifference with { RedLevelsAbove = v } }),
		Int<ProgressionDto>("stats", "Health base", 0, 500, "Max health = base + per Heart x Heart.", p => p.Stats.HealthBase, (p, v) => p with { Stats = p.Stats with { HealthBase = v } }),
		Int<ProgressionDto>("stats", "Health per Heart", 1, 50, "Max health = base + per Heart x Heart.", p => p.Stats.HealthPerHeart, (p, v) => p with { Stats = p.Stats with { HealthPerHeart = v } }),
		Int<ProgressionDto>("stats", "Brawn per damage-second", 1, 50, "Each swing adds Brawn x swing seconds / this.", p => p.Stats.BrawnPerDamageSecond, (p, v) => p with { Stats = p.Stats with { BrawnPerDamageSecond = v } }),
		Int<ProgressionDto>("stats", "Crit base (0.1%)", 0, 1000, "Crit chance in tenths of a percent = base + per Grace x Grace.", p => p.Stats.CritBaseTenths, (p, v) => p with { Stats = p.Stats with { CritBaseTenths = v } }),
		Int<ProgressionDto>("stats", "Crit per Grace (0.1%)", 0, 100, "Crit chance in tenths of a percent = base + per Grace x Grace.", p => p.Stats.CritTenthsPerGrace, (p, v) => p with { Stats = p.Stats with { CritTenthsPerGrace = v } }),
		Int<ProgressionDto>("mobGuideline", "Mob health base", 1, 10000, "\"Suggest from level\": mob health = base + per level x level.", p => p.MobGuideline.HealthBase, (p, v) => p with { MobGuideline = p.MobGuideline with { HealthBase = v } }),
		Int<ProgressionDto>("mobGuideline", "Mob health per level", 0, 1000, "\"Suggest from level\": mob health = base + per level x level.", p => p.MobGuideline.HealthPerLevel, (p, v) => p with { MobGuideline = p.MobGuideline with { HealthPerLevel = v } }),
		Int<ProgressionDto>("mobGuideline", "Mob hit base (0.1)", QuestXpSteps, 10000, "\"Suggest from level\": average hit per 2 s swing in tenths = base + per level x level.", p => p.MobGuideline.HitBaseTenths, (p, v) => p with { MobGuideline = p.MobGuideline with { HitBaseTenths = v } }),
		Int<ProgressionDto>("mobGuideline", "Mob hit per level (0.1)", 0, 1000, "\"Suggest from level\": average hit per 2 s swing in tenths = base + per level x level.", p => p.MobGuideline.HitTenthsPerLevel, (p, v) => p with { MobGuideline = p.MobGuideline with { HitTenthsPerLevel = v } }),
		Int<ProgressionDto>("mobGuideline", "Elite health x", 1, 100, "An elite has this many times the suggested health (slice 6.8).", p => p.MobGuideline.EliteHealthTimes, (p, v) => p with { MobGuideline = p.MobGuideline with { EliteHealthTimes = v } }),
		Int<ProgressionDto>("mobGuideline", "Elite hits %", 100, 1000, "An elite hits this percent as hard as the suggested mob (slice 6.8).", p => p.MobGuideline.EliteDamagePercent, (p, v) => p with { MobGuideline = p.MobGuideline with { EliteDamagePercent = v } }),
		Int<ProgressionDto>("mobGuideline", "Later mob guideline after level", 0, 99, $"Slice 6b.1c: up to this level a suggested mob follows the numbers above; each level after it adds the later numbers below instead (22: the mobs pay for gear from 23). 1 to the level cap minus 1; 0 = none.",
			p => p.MobGuideline.Later?.FromLevel ?? 0, (p, v) => p with { MobGuideline = p.MobGuideline with { Later = v == 0 ? null : (p.MobGuideline.Later ?? NewLaterMob(p.MobGuideline)) with { FromLevel = v } } }),
		LaterMob("Later mob health per level", 1000, "After that level, health added a level instead", l => l.HealthPerLevel, (l, v) => l with { HealthPerLevel = v }),
		LaterMob("Later mob hit per level (0.1)", 1000, "After that level, added a level to the average hit per 2 s swing instead, in tenths", l => l.HitTenthsPerLevel, (l, v) => l with { HitTenthsPerLevel = v }),
		LaterMob("Later elite health x per level (0.01)", 100, "After that level, an elite's health factor grows by this many hundredths a level (8: 12 times at 22, 15.2 at 62)", l => l.EliteHealthTimesHundredthsPerLevel, (l, v) => l with { EliteHealthTimesHundredthsPerLevel = v }),
		LaterMob("Later elite hits % per level", 100, "After that level, an elite's hits grow by this many points a level (3: 130% at 22, 250% at 62)", l => l.EliteDamagePercentPerLevel, (l, v) => l with { EliteDamagePercentPerLevel = v }),
		Int<ProgressionDto>("outOfCombat", "Rest: health % a second", 1, 100, "Out of combat (5 s after the last damage), alive: this % of max health comes back every second.", p => p.OutOfCombat.HealthPercentPerSecond, (p, v) => p with { OutOfCombat = p.OutOfCombat with { HealthPercentPerSecond = v } }),
		Int<ProgressionDto>("outOfCombat", "Rest: extra Oil/Flow % a second", 0, 100, "Out of combat: a refilling resource (Oil, Flow) also gets this % of its max back every second, on top of its own refill. 0 = nothing extra.", p => p.OutOfCombat.ResourcePercentPerSecond, (p, v) => p with { OutOfCombat = p.OutOfCombat with { ResourcePercentPerSecond = v } }),
		Int<ProgressionDto>("corpse", "Corpse stays at least (ticks)", NewWearinessLaterFromLevel, 72000, "A corpse with loot left stays at least this long after the death, even when its mob is already back (20 ticks = 1 s).", p => p.Corpse.MinTicks, (p, v) => p with { Corpse = p.Corpse with { MinTicks = v } }),
		Int<ProgressionDto>("corpse", "Loot lasts at most (ticks)", NewWearinessLaterFromLevel, 72000, "Loot left on a corpse is gone this long after the death, taken or not.", p => p.Corpse.MaxTicks, (p, v) => p with { Corpse = p.Corpse with { MaxTicks = v } }),
		Int<ProgressionDto>("training", "Training price x level x level", 0, 1000, "\"Suggest price\" for a rank at a trainer: this x level x level copper.", p => p.Training.CopperPerLevelSquared, (p, v) => p with { Training = p.Training with { CopperPerLevelSquared = v } }),
		Int<ProgressionDto>("quests", "Quest coins per 100 XP at the cap", 0, 100000, "At the level cap a quest's XP is paid as coins: this many copper per 100 XP (slice 5.7).", p => p.Quests.CopperPerXpPercentAtMaxLevel, (p, v) => p with { Quests = p.Quests with { CopperPerXpPercentAtMaxLevel = v } }),
		.. QuestXpFields(),
	];

	/// <summary>progression.json's item stat formula (slice 6.10b), one field per number, in the file's order.</summary>
	public static IReadOnlyList<FormField<ProgressionDto>> GearGuideline { get; } =
	[
		Int<ProgressionDto>("gearGuideline", "Weapon damage/s base (0.1)", 1, 10000, "A melee weapon's average damage a second before Brawn, in tenths = base + per level x level (1 to 10000).", p => p.GearGuideline.WeaponDpsBaseTenths, (p, v) => Gear(p, g => g with { WeaponDpsBaseTenths = v })),
		Int<ProgressionDto>("gearGuideline", "Weapon damage/s per level (0.1)", 0, 1000, "Added a level, in tenths (0 to 1000).", p => p.GearGuideline.WeaponDpsTenthsPerLevel, (p, v) => Gear(p, g => g with { WeaponDpsTenthsPerLevel = v })),
		Int<ProgressionDto>("gearGuideline", "Caster weapon %", 1, 200, "A caster's weapon hits for this share of a melee weapon (it is for Wits, not swinging; 1 to 200).", p => p.GearGuideline.CasterWeaponPercent, (p, v) => Gear(p, g => g with { CasterWeaponPercent = v })),
		Int<ProgressionDto>("gearGuideline", "Great weapon %", 1, 200, $"Slice 6b.1c: a weapon held without an off hand (\"great\"; the Mender's Mace) hits for this share of a melee weapon (1 to 200).", p => p.GearGuideline.GreatWeaponPercent, (p, v) => Gear(p, g => g with { GreatWeaponPercent = v })),
		Int<ProgressionDto>("gearGuideline", "Weapon spread %", 0, 90, $"Damage min and max are this far either side of the average (0 to 90).", p => p.GearGuideline.WeaponSpreadPercent, (p, v) => Gear(p, g => g with { WeaponSpreadPercent = v })),
		Int<ProgressionDto>("gearGuideline", "Stat points per level (0.01)", 0, 1000, "A full-share item's stat points a level, in hundredths (4: the first point at level 13; 0 to 1000).", p => p.GearGuideline.StatHundredthsPerLevel, (p, v) => Gear(p, g => g with { StatHundredthsPerLevel = v })),

		SlotShare("Weapon", g => g.Weapon, (g, v) => g with { Weapon = v }),
		SlotShare("Off hand", g => g.OffHand, (g, v) => g with { OffHand = v }),
		SlotShare("Head", g => g.Head, (g, v) => g with { Head = v }),
		SlotShare("Chest", g => g.Chest, (g, v) => g with { Chest = v }),
		SlotShare("Legs", g => g.Legs, (g, v) => g with { Legs = v }),
		SlotShare("Feet", g => g.Feet, (g, v) => g with { Feet = v }),
		QualityShare("Poor", g => g.Poor, (g, v) => g with { Poor = v }),
		QualityShare("Common", g => g.Common, (g, v) => g with { Common = v }),
		QualityShare("Uncommon", g => g.Uncommon, (g, v) => g with { Uncommon = v }),
		QualityShare("Rare", g => g.Rare, (g, v) => g with { Rare = v }),
		GuardShare("Light", g => g.Light, (g, v) => g with { Light = v }),
		GuardShare("Medium", g => g.Medium, (g, v) => g with { Medium = v }),
		GuardShare("Heavy", g => g.Heavy, (g, v) => g with { Heavy = v }),
		Int<ProgressionDto>("gearGuideline", "Price x level x level", 0, 10000, "The suggested price: this x level x level copper, times the slot's and the quality's shares (0 to 10000).", p => p.GearGuideline.PriceCopperPerLevelSquared, (p, v) => Gear(p, g => g with { PriceCopperPerLevelSquared = v })),
		Int<ProgressionDto>("gearGuideline", "Later gear guideline after level", 0, 99, $"Slice 6b.1c: up to this level a suggested item grows by the two per-level numbers above; each level after it by the later numbers below instead (22, as the mobs). 1 to the level cap minus 1; 0 = none.",
			p => p.GearGuideline.Later?.FromLevel ?? 0, (p, v) => Gear(p, g => g with { Later = v == 0 ? null : (g.Later ?? NewLaterGear(g)) with { FromLevel = v } })),
		LaterGear("Later weapon damage/s per level (0.1)", 1000, "After that level, added to a melee weapon's damage a second a level instead, in tenths (3: a common weapon 14.9 at level 60)", l => l.WeaponDpsTenthsPerLevel, (l, v) => l with { WeaponDpsTenthsPerLevel = v }),
		LaterGear("Later stat points per level (0.01)", 1000, "After that level, a full-share item's stat points a level instead, in hundredths (110: 43 points at level 60)", l => l.StatHundredthsPerLevel, (l, v) => l with { StatHundredthsPerLevel = v }),
		HeartShare("Light", "keeps all its stat points as Wits and gets this percent of them as Heart on top (0 = none)", h => h.Light, (h, v) => h with { Light = v }),
		HeartShare("Medium", "gets this percent of its stat points as Heart (100 = all of them)", h => h.Medium, (h, v) => h with { Medium = v }),
		HeartShare("Heavy", "gets this percent of its stat points as Heart and nothing for the rest: its weight pays for its Guard (100 = all of them)", h => h.Heavy, (h, v) => h with { Heavy = v }),
	];

	/// <summary>The later gains a class that has none yet starts with: its own gains, after the default level.</summary>
	private static LaterGainDto NewLaterGain(ClassDto c) => new() { FromLevel = NewWearinessLaterFromLevel, GainTenthsPerLevel = c.GainTenthsPerLevel };

	/// <summary>The class with one later gain's value set: none, and no value to set, keeps the class as it is.</summary>
	private static ClassDto WithLaterGain(ClassDto c, int value, Func<StatsDto, StatsDto> change) =>
		c.LaterGain is null && value == 0 ? c : (c.LaterGain ?? NewLaterGain(c)) is var later ? c with { LaterGain = later with { GainTenthsPerLevel = change(later.GainTenthsPerLevel) } } : c;

	/// <summary>
	/// Converts ticks to seconds for display at 20 ticks a second, so the weariness default of 600
	/// shows as 30 and 200 shows as 10. The float division keeps fractions: 25 ticks shows as 1.25
	/// s.
	/// </summary>
	private static float Seconds(int ticks) => ticks / 20f;
	/// <summary>
	/// Turns the seconds typed in a weariness field back into whole ticks, rounding to the nearest
	/// tick rather than truncating. For example, 12.5 s gives 250 and 0.06 s gives 1. MathF.Round
	/// sends an exact half to the even neighbour by default, so 0.025 s (0.5 ticks) becomes 0. The
	/// int cast follows the rounding.
	/// </summary>
	private static int Ticks(float seconds) => (int)MathF.Round(seconds * 20f);

	/// <summary>
	/// Swaps in a changed copy of the progression's gear guideline while keeping every other
	/// progression number. Every gearGuideline field routes its setter through here, so a change to
	/// one gear number never drops the mob guideline, plateaus or quest settings.
	/// </summary>
	private static ProgressionDto Gear(ProgressionDto p, Func<GearGuidelineDto, GearGuidelineDto> change) => p with { GearGuideline = change(p.GearGuideline) };

	/// <summary>
	/// Builds one "share %" field (1 to 200) for a gear slot. It reads that slot's number from
	/// SlotPercent and writes through a copy of SlotPercent nested inside a copy of the gear
	/// guideline. The caller's get and with pick which slot, so "Weapon" gives the label "Weapon
	/// share %" and the help text "The weapon slot's share…".
	/// </summary>
	private static FormField<ProgressionDto> SlotShare(string slot, Func<GearSlotPercentDto, int> get, Func<GearSlotPercentDto, int, GearSlotPercentDto> with) =>
		Int<ProgressionDto>("gearGuideline", $"{slot} share %", 1, 200, $"The {slot.ToLowerInvariant()} slot's share of a full item's stats, Guard and price (1 to 200). A full armour set's Guard is split by the five armour slots' shares.",
			p => get(p.GearGuideline.SlotPercent), (p, v) => Gear(p, g => g with { SlotPercent = with(g.SlotPercent, v) }));
	/// <summary>
	/// Same shape as SlotShare, but it reads and writes QualityPercent, so each quality tier's
	/// percent of a common item gets its own 1 to 200 field. The quality name is lower-cased only
	/// inside the help text, not in the label.
	/// </summary>
	private static FormField<ProgressionDto> QualityShare(string quality, Func<GearQualityPercentDto, int> get, Func<GearQualityPercentDto, int, GearQualityPercentDto> with) =>
		Int<ProgressionDto>("gearGuideline", $"{quality} quality %", 1, 200, $"A {quality.ToLowerInvariant()} item's weapon damage, stats, Guard and price, in percent of a common one's (1 to 200).",
			p => get(p.GearGuideline.QualityPercent), (p, v) => Gear(p, g => g with { QualityPercent = with(g.QualityPercent, v) }));
	/// <summary>
	/// Guard field for one armour weight, kept between 0 and 49. It reads and writes GuardPercent
	/// through the same copy-on-edit path as the other gear shares, and the label reads, for
	/// example, "Heavy armour: % off a hit".
	/// </summary>
	private static FormField<ProgressionDto> GuardShare(string weight, Func<GearGuardPercentDto, int> get, Func<GearGuardPercentDto, int, GearGuardPercentDto> with) =>
		Int<ProgressionDto>("gearGuideline", $"{weight} armour: % off a hit", 0, 49, $"A full common {weight.ToLowerInvariant()} set's Guard takes this percent off a same-level attacker's hit, at every level (0 to 49).",
			p => get(p.GearGuideline.GuardPercent), (p, v) => Gear(p, g => g with { GuardPercent = with(g.GuardPercent, v) }));

	/// <summary>The later entry a mob guideline that has none yet starts with: its own per-level numbers, elites unchanged.</summary>
	private static MobGuidelineLaterDto NewLaterMob(MobGuidelineDto g) => new()
	{
		FromLevel = NewLaterGuidelineFromLevel, HealthPerLevel = g.HealthPerLevel, HitTenthsPerLevel = g.HitTenthsPerLevel,
		EliteHealthTimesHundredthsPerLevel = 0, EliteDamagePercentPerLevel = 0,
	};
	/// <summary>
	/// Builds a field for one number of the later mob guideline, ranging from 0 to max. With no
	/// later entry the getter shows 0, and a 0 written back leaves the progression untouched, so
	/// browsing the form never creates an entry. Any other value first starts an entry through
	/// NewLaterMob and then sets this one number on it. Setting 0 while an entry exists keeps the
	/// entry with a 0 in it; only the "after level" field set to 0 removes it.
	/// </summary>
	private static FormField<ProgressionDto> LaterMob(string label, int max, string help, Func<MobGuidelineLaterDto, int> get, Func<MobGuidelineLaterDto, int, MobGuidelineLaterDto> with) =>
		Int<ProgressionDto>("mobGuideline", label, 0, max, $"{help} (0 to {max}). Setting one with no later mob guideline starts it after level {NewLaterGuidelineFromLevel}.",
			p => p.MobGuideline.Later is { } later ? get(later) : 0, (p, v) => v == 0 && p.MobGuideline.Later is null ? p : p with { MobGuideline = p.MobGuideline with { Later = with(p.MobGuideline.Later ?? NewLaterMob(p.MobGuideline), v) } });
	/// <summary>
	/// Starter for a later gear guideline at NewLaterGuidelineFromLevel. It copies the current
	/// weapon and stat per-level growth, so a fresh entry changes nothing until one of its numbers
	/// is edited. HeartPercent is not set here; the Heart fields treat its absence as
	/// PlainHeartPercent.
	/// </summary>
	private static GearGuidelineLaterDto NewLaterGear(GearGuidelineDto g) => new()
	{
		FromLevel = NewLaterGuidelineFromLevel, WeaponDpsTenthsPerLevel = g.WeaponDpsTenthsPerLevel, StatHundredthsPerLevel = g.StatHundredthsPerLevel,
	};
	/// <summary>
	/// Later gear field with the same rules as LaterMob. A missing entry reads as 0, writing 0 into
	/// a missing entry is a no-op, and any other value creates the entry from NewLaterGear before
	/// setting the one number. The edit goes through Gear, so the rest of the progression is kept.
	/// </summary>
	private static FormField<ProgressionDto> LaterGear(string label, int max, string help, Func<GearGuidelineLaterDto, int> get, Func<GearGuidelineLaterDto, int, GearGuidelineLaterDto> with) =>
		Int<ProgressionDto>("gearGuideline", label, 0, max, $"{help} (0 to {max}). Setting one with no later gear guideline starts it after level {NewLaterGuidelineFromLevel}.",
			p => p.GearGuideline.Later is { } later ? get(later) : 0, (p, v) => v == 0 && p.GearGuideline.Later is null ? p : Gear(p, g => g with { Later = with(g.Later ?? NewLaterGear(g), v) }));
	/// <summary>
	/// Heart shares assumed whenever the later gear guideline has no HeartPercent of its own: light
	/// 0, medium 100, heavy 100. These values serve as the default the Heart fields display and
	/// compare against. The property is read only inside the field lambdas, so it is set before any
	/// of them runs even though its initializer comes after the lists'.
	/// </summary>
	public static GearHeartPercentDto PlainHeartPercent { get; } = new() { Light = 0, Medium = 100, Heavy = 100 };
	/// <summary>
	/// Heart % field for one armour weight, from 0 to 200. It displays the stored HeartPercent,
	/// falling back to PlainHeartPercent when there is no later entry or that entry has none.
	/// Writing the plain value while nothing is stored returns the progression unchanged. Any other
	/// value creates the later entry if needed and stores a full HeartPercent built by WithHeart.
	/// For example, setting Medium to 80 with nothing stored gives a later entry at the default
	/// level with Heart shares 0, 80 and 100.
	/// </summary>
	private static FormField<ProgressionDto> HeartShare(string weight, string what, Func<GearHeartPercentDto, int> get, Func<GearHeartPercentDto, int, GearHeartPercentDto> with) =>
		Int<ProgressionDto>("gearGuideline", $"Later {weight.ToLowerInvariant()} armour: Heart %", 0, 200, $"Slice 6b.1d-B: after the later gear guideline's level, a suggested {weight.ToLowerInvariant()} armour piece {what}; rounded down; 0 to 200. Only for a piece without other stats of its own.",
			p => get(p.GearGuideline.Later?.HeartPercent ?? PlainHeartPercent), (p, v) => p.GearGuideline.Later?.HeartPercent is null && v == get(PlainHeartPercent) ? p : Gear(p, g => g with { Later = WithHeart(g.Later ?? NewLaterGear(g), h => with(h, v)) }));
	/// <summary>
	/// Applies one weight's change to the later entry's HeartPercent, starting from
	/// PlainHeartPercent when none is stored. Starting from the plain shares means that once one
	/// weight is edited, the two other weights keep their plain values instead of falling to zero.
	/// </summary>
	private static GearGuidelineLaterDto WithHeart(GearGuidelineLaterDto later, Func<GearHeartPercentDto, GearHeartPercentDto> change) => later with { HeartPercent = change(later.HeartPercent ?? PlainHeartPercent) };

	/// <summary>
	/// Wraps typed int accessors in a FormField of kind Int, passing min and max through. The
	/// getter's int is handed over as the form's value. The setter converts whatever value arrives
	/// with Convert.ToInt32 under the invariant culture: a boxed double is rounded to the nearest
	/// integer (halves to even), a digit string is parsed, and a string with a fraction throws
	/// FormatException.
	/// </summary>
	private static FormField<T> Int<T>(string json, string label, int min, int max, string help, Func<T, int> get, Func<T, int, T> with) =>
		new(json, label, FieldKind.Int, min, max, help, d => get(d), (d, v) => with(d, Convert.ToInt32(v, CultureInfo.InvariantCulture)));
	/// <summary>
	/// Float counterpart of Int. Convert.ToSingle with the invariant culture parses a string with a
	/// dot as the decimal separator regardless of the user's culture, so "1.5" always means one and
	/// a half. Boxed integers and doubles are converted numerically.
	/// </summary>
	private static FormField<T> Float<T>(string json, string label, float min, float max, string help, Func<T, float> get, Func<T, float, T> with) =>
		new(json, label, FieldKind.Float, min, max, help, d => get(d), (d, v) => with(d, Convert.ToSingle(v, CultureInfo.InvariantCulture)));
	/// <summary>
	/// Text field with both bounds at 0. The setter casts the incoming value straight to string, so
	/// any other type throws InvalidCastException, while null passes through to the record
	/// unchanged.
	/// </summary>
	private static FormField<T> Text<T>(string json, string label, string help, Func<T, string> get, Func<T, string, T> with) =>
		new(json, label, FieldKind.Text, 0, 0, help, d => get(d), (d, v) => with(d, (string)v));
	/// <summary>
	/// Bool field whose bounds are set to 0 and 1. The setter unboxes with a direct cast, so the
	/// value must arrive as a bool; null or any other type throws.
	/// </summary>
	private static FormField<T> Bool<T>(string json, string label, string help, Func<T, bool> get, Func<T, bool, T> with) =>
		new(json, label, FieldKind.Bool, 0, 1, help, d => get(d), (d, v) => with(d, (bool)v));
	/// <summary>
	/// Choice field that carries its option list into the FormField. The setter only casts to
	/// string and does not check the value against the options itself; for the ability target, the
	/// options come from AbilityValidator.Targets.
	/// </summary>
	private static FormField<T> Choice<T>(string json, string label, IReadOnlyList<string> options, string help, Func<T, string> get, Func<T, string, T> with) =>
		new(json, label, FieldKind.Choice, 0, 0, help, d => get(d), (d, v) => with(d, (string)v), options);

	/// <summary>One field for slices that build their own form (weapons, tiles); see the nested items edits.</summary>
	internal static FormField<T> IntField<T>(string json, string label, int min, int max, string help, Func<T, int> get, Func<T, int, T> with) => Int(json, label, min, max, help, get, with);

	/// <summary><see cref="IntField{T}"/>'s drop-down (slice 6b.3: the content editor's pickers).</summary>
	internal static FormField<T> ChoiceField<T>(string json, string label, IReadOnlyList<string> options, string help, Func<T, string> get, Func<T, string, T> with) =>
		Choice(json, label, options, help, get, with);

	/// <summary><see cref="IntField{T}"/> for real numbers (slice 6b.3: an item's weapon speed, in seconds).</summary>
	internal static FormField<T> FloatField<T>(string json, string label, float min, float max, string help, Func<T, float> get, Func<T, float, T> with) => Float(json, label, min, max, help, get, with);
	/// <summary>
	/// Internal pass-through to Bool, so forms built outside this class make their checkboxes
	/// exactly as the lists here do, with the same 0 to 1 bounds and unboxing setter.
	/// </summary>
	internal static FormField<T> BoolField<T>(string json, string label, string help, Func<T, bool> get, Func<T, bool, T> with) => Bool(json, label, help, get, with);
	/// <summary>
	/// Text field like Text, except that maxLength goes into the max slot where Text passes 0, so a
	/// long-text field carries its length limit in the same place numeric fields carry their upper
	/// bound.
	/// </summary>
	internal static FormField<T> LongTextField<T>(string json, string label, int maxLength, string help, Func<T, string> get, Func<T, string, T> with) => new(json, label, FieldKind.Text, 0, maxLength, help, d => get(d), (d, v) => with(d, (string)v));

	/// <summary>
	/// Yields the ten quest XP percent fields, one for each index of XpPercentByLevelsBelow, and is
	/// spread once into the Progression list. Each getter reads its own index. An empty list shows
	/// 100 in every field, and a shorter list repeats its last entry through the Math.Min clamp:
	/// with [100, 90, 80], the field for 5 levels below shows 80.
	/// </summary>
	private static IEnumerable<FormField<ProgressionDto>> QuestXpFields()
	{
		// Counts from 0 up to QuestXpSteps - 1, so the fields cover 0 to 9 levels below, and the
		// last one also stands for any larger gap.
		for (var i = 0; i < QuestXpSteps; i++)
		{
			// The for loop's variable is one variable shared by every iteration, so lambdas
			// capturing i would all see 10 once the loop ends and would index past the list.
			// Copying the value into at gives each field's getter and setter its own index.
			var at = i;
			// Only the final step's label gets a "+", because its entry is the one the getter's
			// clamp reuses for every larger gap.
			yield return Int<ProgressionDto>("quests", at == QuestXpSteps - 1 ? $"Quest XP % at {at}+ levels below" : $"Quest XP % at {at} levels below", 1, 100,
				"A quest this many levels below you pays this percent of its XP (never 0; coins are never reduced; slice 5.8).",
				p => p.Quests.XpPercentByLevelsBelow.Count == 0 ? 100 : p.Quests.XpPercentByLevelsBelow[Math.Min(at, p.Quests.XpPercentByLevelsBelow.Count - 1)],
				(p, v) => p with { Quests = p.Quests with { XpPercentByLevelsBelow = WithEntry(p.Quests.XpPercentByLevelsBelow, at, v) } });
		}
	}

	/// <summary><paramref name="list"/> with one entry set, padding with the last existing one (100 for an empty list) as needed.</summary>
	private static List<int> WithEntry(IReadOnlyList<int> list, int index, int value)
	{
		// Copies the list so the record being edited keeps its original list. The setter then
		// stores the new list in a fresh Quests copy.
		var result = new List<int>(list);
		// The padding value is the last existing entry, or 100 for an empty list. This matches
		// what the getter already shows for the missing indexes, so writing one entry does not
		// change what the others display.
		var last = result.Count > 0 ? result[^1] : 100;
		// Grows the list until the index exists. For example, [100, 90] with index 4 becomes [100,
		// 90, 90, 90] before the entry is set to 50, giving [100, 90, 90, 90, 50]. An index
		// already inside the list adds nothing.
		while (result.Count <= index)
			result.Add(last);
		// Overwrites only the requested entry, and the padded entries before it stay at the
		// padding value.
		result[index] = value;
		// Returns the new list, which holds at least index + 1 entries, never fewer than the
		// original.
		return result;
	}

	/// <summary>
	/// A mob's health and hits from its level, using the progression's mob guideline (slice 6.10): the one
	/// way the file's other numbers - the swing timer, damage split and XP per level - stay.
	/// </summary>
	public static MobDto SuggestFromLevel(MobDto mob, ProgressionDto progression)
	{
		// Both arguments are dereferenced below, so null input is rejected up front with
		// ArgumentNullException.
		ArgumentNullException.ThrowIfNull(mob);
		// The progression supplies every guideline number read below, so it must not be null
		// either.
		ArgumentNullException.ThrowIfNull(progression);
		// Treats a level of 0 or below as level 1, so a new or half-edited mob still gets positive
		// guideline numbers.
		var level = Math.Max(1, mob.Level);
		// A mob's numbers follow the mob guideline's, then its later numbers from that level. The guideline's
		// average hit is in tenths per 2-second swing (400 = 2 s of 20 ticks, times 10), scaled to this mob's swing timer.
		var guideline = progression.MobGuideline;
		// Splits the level into two counts: low multiplies the guideline's own per-level numbers,
		// and high multiplies the later ones. When there is no later entry, the later per-level
		// terms below fall to 0 through `?? 0`, whatever high is.
		var (low, high) = ItemEdits.Levels(level, guideline.Later?.FromLevel);
		// Computes the average hit in tenths per 2-second swing. For example, with base 40, 10 per
		// level, low 5 and high 0, this gives 40 + 50 = 90 tenths, which is 9 points per 2-second
		// swing.
		var hitTenths = guideline.HitBaseTenths + guideline.HitTenthsPerLevel * low + (guideline.Later?.HitTenthsPerLevel ?? 0) * high;
		// Despite its name, ticks holds the average hit in whole points for this mob's own swing
		// timer: hitTenths × SwingTimerTicks / 400, truncated and kept at least 1. For example, 90
		// tenths with a 40-tick swing gives 9, and with a 30-tick swing gives 2700 / 400 = 6 (6.75
		// truncated).
		var ticks = Math.Max(1, (int)(hitTenths * mob.SwingTimerTicks / 400L));
		// The spread from the average: +-2/7 of an average hit, at least +-2 above a hit of 2, damage min kept at least 1.
		var spread = Math.Max(ticks > 2 ? 2 : 0, ticks * 2 / 7);
		// Derives the damage spread from that average: the larger of ticks × 2 / 7 and 2 (or 0
		// when the average is 2 or less). An average of 9 gives a spread of 2, so 7 to 11; 14
		// gives 4, so 10 to 18; 2 gives 0, so 2 to 2. The copy keeps all other numbers, and XpBase
		// uses the clamped level with no later split.
		return mob with
		{
			MaxHealth = (int)(guideline.HealthBase + guideline.HealthPerLevel * low + (guideline.Later?.HealthPerLevel ?? 0) * high),
			DamageMin = Math.Max(1, ticks - spread),
			DamageMax = ticks + spread,
			XpBase = progression.KillXpBase + progression.KillXpStep * level,
		};
	}

	/// <summary>An elite variant of <paramref name="mob"/> at the same level (slice 6.8), with the progression's numbers.</summary>
	public static MobDto EliteOf(MobDto mob, ProgressionDto progression)
	{
		// The mob's current health and damage are read below, so a null mob is rejected here.
		ArgumentNullException.ThrowIfNull(mob);
		// The elite multipliers come from the progression's mob guideline, so a null progression
		// is rejected as well.
		ArgumentNullException.ThrowIfNull(progression);
		// An elite multiplies the mob's health and hits by the guideline's elite numbers; past the mob guideline's
		// later level (slice 6b.1c) both grow a level at a time, the health factor in hundredths.
		var guideline = progression.MobGuideline;
		// Keeps only the second count from ItemEdits.Levels, the one the later guideline
		// multiplies. With no later entry the per-level elite growth below is 0, so the value of
		// this count no longer matters.
		var levelsAbove = ItemEdits.Levels(Math.Max(1, mob.Level), guideline.Later?.FromLevel).Item2;
		// Computes the health factor in hundredths, in long. For example, 12 times with 8
		// hundredths a level and 40 levels counted gives 1200 + 320 = 1520, which is 15.2 times.
		var healthTimesHundredths = guideline.EliteHealthTimes * 100L + (guideline.Later?.EliteHealthTimesHundredthsPerLevel ?? 0) * levelsAbove;
		// Computes the damage percent the same way but in whole points. For example, 130 with 3 a
		// level over 40 levels gives 250%.
		var damagePercent = guideline.EliteDamagePercent + (guideline.Later?.EliteDamagePercentPerLevel ?? 0) * levelsAbove;
		// Scales the mob's current health and damage, truncating each product: 100 health at 1520
		// hundredths gives 1520, and a minimum hit of 7 at 250% gives 17 (17.5 cut). Because the
		// input is scaled as given, applying this to its own result multiplies again, while
		// SuggestFromLevel's numbers can be used as the base.
		return mob with
		{
			MaxHealth = (int)(mob.MaxHealth * healthTimesHundredths / 100),
			DamageMin = (int)(mob.DamageMin * damagePercent / 100),
			DamageMax = (int)(mob.DamageMax * damagePercent / 100),
		};
	}

	/// <summary>Where one ability's json lives in the folder.</summary>
	public static string AbilityPath(string id) => "abilities/" + id + ".json";

	/// <summary>A new ability: a 3-metre strike on an enemy, no cost and no cooldown.</summary>
	public static AbilityDto NewAbility(string id, string name) => new()
	{
		Id = id,
		Name = name,
		Target = "enemy",
		Range = 3,
		Cost = 0,
		CooldownTicks = 0,
		TriggersGlobalCooldown = true,
		CastTicks = 0,
		Effects = [AbilityEdits.NewEffect("weaponDamage")],
	};

	/// <summary>Where one class's json lives in the folder.</summary>
	public static string ClassPath(string id) => "classes/" + id + ".json";

	/// <summary>A new class: 10 in every stat and every gain, and a plain resource.</summary>
	public static ClassDto NewClass(string id, string name) => new()
	{
		Id = id,
		Name = name,
		BaseStats = new StatsDto { Brawn = 10, Grace = 10, Heart = 10, Wits = 10 },
		GainTenthsPerLevel = new StatsDto { Brawn = 10, Grace = 10, Heart = 10, Wits = 10 },
		Resource = new ResourceDto { Name = "Resource", Max = 100, Start = 0, PerAutoAttackHit = 0, PerHitTaken = 0, OutOfCombatDecayPerSecond = 0 },
		Abilities = Array.Empty<ClassAbilityDto>(),
		StartingItems = Array.Empty<StartingItemDto>(),
	};

	/// <summary>Where one mob's json lives in the folder.</summary>
	public static string MobPath(string id) => "mobs/" + id + ".json";

	/// <summary>A new mob: level 1, a modest health and a gentle swing.</summary>
	public static MobDto NewMob(string id, string name) => new()
	{
		Id = id,
		Name = name,
		Level = 1,
		XpBase = 50,
		MaxHealth = 50,
		MoveSpeed = 5,
		AggroRadius = 8,
		LeashDistance = 35,
		AttackRange = 2.5f,
		SwingTimerTicks = 40,
		DamageMin = 4,
		DamageMax = 8,
		RespawnTicks = 600,
	};
}
