using System.Collections;
using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// The player's extra bars, made of abilities only (24 main keys, 12 more
/// beyond them). This is where a key press is matched with the cast answer,
/// and where the global cooldown is counted.
/// </summary>
public sealed class AbilityBar
{
	public const int Keys = 36;
	public const int RowLength = 12, Rows = 3, MainKeys = 2 * RowLength;

	/// <summary>How many abilities that found no free key are set aside, oldest
	/// dropped first.</summary>
	public const int UnplacedKept = 8;

	public AbilityDef? AbilityOn(int key) => key is >= 1 and <= Keys ? _keys[key - 1].Ability : null;

	/// <summary>The press throttle: presses refill at this rate, up to a burst.
	/// A press with no token left is not counted at all.</summary>
	public const double PressesPerSecond = 5;
	public const double PressBurst = 2 * PressesPerSecond;

	public Sweep GlobalCooldown(double now)
	{
		// A pending prediction wins over the server's end until the press is answered, times out,
		// or the bar is laid out again.
		if (_predictedGcd is { } p) return p;
		if (_realmGcdEnd <= 0) return default;
		// Only the end is known, so the start is taken as one full global cooldown earlier. An end
		// of 130 gives a sweep from 100 to 130.
		return new Sweep(_realmGcdEnd - GlobalCooldownTicks, _realmGcdEnd);
	}
	private long _realmGcdEnd;

	private readonly SimContent _content;
	private readonly Key[] _keys = new Key[Keys];
	private string? _classId;
	/// <summary>The ability id per key, as the player asked — what a class change
	/// is laid out by.</summary>
	private string[]? _wantedLayout;
	private int _level;
	private byte[]? _known;
	/// <summary>The talent tree and the ranks in it — what the bar works its
	/// abilities' worth out from.</summary>
	private TalentTreeDef? _tree;
	private byte[] _talents = [];

	/// <summary>What is set aside — the ability that found no free key, newest last.
	/// Most at <see cref="UnplacedKept"/>.</summary>
	private readonly List<UnplacedAbility> _unplaced = [];
	public IReadOnlyList<UnplacedAbility> Unplaced => _unplaced;
	private int _unplacedSerial;
	/// <summary>Which ability numbers have already been placed or set aside once.</summary>
	private readonly HashSet<int> _seen = [];
	/// <summary>The last refusal and what it said; null until the first one. The
	/// serial tells "the same as a moment ago" from "another one" — two identical
	/// ones may arrive in the same tick.</summary>
	public AbilityRefusal? LastRefusal { get; private set; }
	private int _serial;

	/// <summary>Whether the last counted press was one that could have cast.</summary>
	public bool LastPressCouldWork { get; private set; }
	/// <summary>The press tokens — one pool for every bar. Until the first press
	/// they are full.</summary>
	private double _tokens = PressBurst;
	private double _tokensAt = double.NaN;
	/// <summary>The global cooldown the client shows from the moment it asked,
	/// until the answer comes.</summary>
	private Sweep? _predictedGcd;
	private int _predictedGcdKey;

	private sealed class Key
	{
		public AbilityDef? Ability;
		public int Number;
		public int Rank;
		public Sweep Cooldown;
		public Sweep? Predicted;
		public bool Pressed;
		public double PressedAt;
	}

	public AbilityBar(SimContent content)
	{
		ArgumentNullException.ThrowIfNull(content);
		_content = content;
		for (int i = 0; i < Keys; i++) _keys[i] = new Key();
	}

	/// <summary>The class and level arrive with the character, and the bar lays
	/// out what it has.</summary>
	public void SetCharacter(string classId, int level)
	{
		_level = level;
		// When the class is the same only the level is taken, and the layout stays as it is.
		if (!string.Equals(classId, _classId, StringComparison.Ordinal))
		{
			_classId = classId;
			Class = _content.FindClass(classId);
			PlaceClassAbilities();
		}
	}

	public ClassDef? Class { get; private set; }

	/// <summary>Which ranks the character has. The first one lays the bar out;
	/// later ones rework the keys in place.</summary>
	public void SetKnown(ReadOnlySpan<byte> ranks)
	{
		// Identical ranks change nothing and keep every key's cooldown state.
		if (_known is not null && ranks.SequenceEqual(_known)) return;
		bool first = _known is null;
		_known = ranks.ToArray();
		if (first) { PlaceClassAbilities(); return; }
		// A key whose ability is no longer known is cleared; the rest take
		// their new rank.
		for (int i = 0; i < Keys; i++)
		{
			Key k = _keys[i];
			if (k.Number <= 0) continue;
			int rank = RankOf(k.Number);
			// A fresh Key also drops any cooldown, prediction or pending press the old ability
			// had.
			if (rank == 0) _keys[i] = new Key();
			else { k.Rank = rank; k.Ability = Worked(k.Number, k.Rank); }
		}
		if (Class is null) return;
		foreach (var own in OwnAbilities())
		{
			int number = _content.AbilityNumber(own.id);
			// _seen.Add runs before the key check. An ability that is already on a key is still
			// marked seen, and anything seen once is never auto-placed again, even after the
			// player takes it off.
			if (number <= 0 || RankOf(number) <= 0 || !_seen.Add(number) || KeyOf(number) is not null) continue;
			// FindIndex gives -1 when no key is empty, which turns free into 0.
			int free = Array.FindIndex(_keys, k => k.Ability is null) + 1;    // class order
			if (free >= 1) _keys[free - 1] = Make(number);
			else
			{
				// No free key: the ability is set aside, the oldest falling off
				// once the list is full.
				if (_unplaced.Count == UnplacedKept) _unplaced.RemoveAt(0);
				_unplaced.Add(new UnplacedAbility(number, _content.AbilityByNumber(number).Name, ++_unplacedSerial));
			}
		}
	}

	/// <summary>Which rank of an ability has been bought. With no rank list yet,
	/// rank one of every class ability the level allows.</summary>
	public int RankOf(int number)
	{
		if (_known is not null)
			return number >= 1 && number <= _known.Length ? _known[number - 1] : 0;
		if (Class is { } cls
			&& _content.AbilityByNumber(number) is { } a
			&& cls.FindAbility(a.Id) is { Level: var lv } && lv <= Math.Max(1, _level))
			return 1;
		return 0;
	}

	/// <summary>What the class trainer offers at the character's level.</summary>
	public IReadOnlyList<TrainingRow> Training
		=> Class is { } cls ? TrainerRules.Rows(_content, cls, Math.Max(1, _level), RankOf) : [];

	/// <summary>Every ability number the character holds, with the rank and
	/// bar key — 0 where it is on no key.</summary>
	public IReadOnlyList<SpellbookEntry> Spellbook
	{
		get
		{
			var list = new List<SpellbookEntry>();
			if (Class is null) return list;
			foreach (var own in OwnAbilities())
				if (_content.AbilityNumber(own.id) is var n && n > 0 && RankOf(n) is > 0 and var rank
					&& list.TrueForAll(e => e.Number != n))
					list.Add(new SpellbookEntry(n, Worked(n, rank), rank,
						_content.AbilityByNumber(n).RankCount, KeyOf(n) ?? 0));
			return list;
		}
	}

	/// <summary>Puts an owned, known ability on a key; one already on the bar
	/// is moved there instead.</summary>
	public bool Place(int number, int slot)
	{
		if (slot is < 1 or > Keys || RankOf(number) == 0 || !Owns(_content.AbilityByNumber(number)?.Id)) return false;
		if (KeyOf(number) is int from) return from == slot || Move(from, slot);
		// A new ability on the key that holds the predicted global cooldown drops that prediction.
		// Otherwise it would be tied to the wrong ability.
		if (_predictedGcdKey == slot) { _predictedGcd = null; _predictedGcdKey = 0; }
		_keys[slot - 1] = Make(number);
		return true;
	}

	public void SetTalents(TalentTreeDef tree, ReadOnlySpan<byte> ranks)
	{
		// The tree is compared by reference, so an equal tree that is a different object still
		// causes the keys to be worked out again.
		if (ReferenceEquals(tree, _tree) && ranks.SequenceEqual(_talents)) return;
		_tree = tree;
		_talents = ranks.ToArray();
		// The bar keeps its layout; only the worth is worked out again.
		foreach (var k in _keys)
			if (k.Number > 0) k.Ability = Worked(k.Number, k.Rank);
	}

	/// <summary>Every ability the character may have — what the class gives plus
	/// the tree's unlocks.</summary>
	private IEnumerable<(string? id, int slot)> OwnAbilities()
	{
		foreach (var own in Class?.Abilities ?? [])
			yield return (own.AbilityId, own.Slot);
		foreach (var talent in _tree?.All ?? [])
			if (talent.Unlocks is { } unlock) yield return (unlock, 0);
	}

	private bool Owns(string? id) => id is not null
		&& ((Class?.FindAbility(id) is not null) || TalentRules.IsTalentAbility(_tree, id));

	/// <summary>A fresh copy at the given rank, with the talents applied.</summary>
	public AbilityDef Worked(int number, int rank)
		=> TalentRules.Apply(_content.AbilityByNumber(number).AtRank(rank), _tree, _talents);

	/// <summary>Which ability id is on each key, blanks included.</summary>
	public IReadOnlyList<string?> Layout => _keys.Select(k => k.Ability?.Id).ToArray();
	/// <summary>The layout to put the class's abilities into; the bar is laid
	/// out again at once.</summary>
	public void SetLayout(IReadOnlyList<string?>? layout)
	{
		// Anything past the 36 keys is dropped. A null layout goes back to class order.
		_wantedLayout = layout?.Take(Keys).ToArray();
		PlaceClassAbilities();
	}

	/// <summary>Swaps two keys; the predicted global cooldown follows its key.</summary>
	public bool Move(int from, int to)
	{
		if (from is < 1 or > Keys || to is < 1 or > Keys || from == to) return false;
		(_keys[from - 1], _keys[to - 1]) = (_keys[to - 1], _keys[from - 1]);
		if (_predictedGcdKey == from || _predictedGcdKey == to)
			_predictedGcdKey = _predictedGcdKey == from ? to : from;
		return true;
	}

	/// <summary>Lays the bar out afresh: the player's wanted layout first, then
	/// every other known ability on its own key or the first free one.</summary>
	private void PlaceClassAbilities()
	{
		// Every key is replaced, so cooldowns, predictions and pending presses are all lost on a
		// relayout.
		for (int i = 0; i < Keys; i++) _keys[i] = new Key();
		_predictedGcd = null; _predictedGcdKey = 0;
		if (Class is null) return;
		// With no class, _seen is left as it was.
		_seen.Clear();
		// Already on a bar: stays where the player put it, and is not copied.
		var placed = new HashSet<string>(StringComparer.Ordinal);
		int? Known(string id)
		{
			int n = _content.AbilityNumber(id);
			return n > 0 && RankOf(n) > 0 ? n : null;
		}
		// What the player asked for first. Blank keys stay blank, and an
		// ability the character does not own or know is not placed.
		if (_wantedLayout is not null)
			for (int i = 0; i < _wantedLayout.Length; i++)
				if (_wantedLayout[i] is { } id && Owns(id) && Known(id) is { } n && placed.Add(id))
					_keys[i] = Make(n);
		// Whatever the player did not place, in class order — onto its own
		// key when that is clear, failing that the first clear one.
		foreach (var own in OwnAbilities())
		{
			if (placed.Contains(own.id) || Known(own.id) is not { } n) continue;
			// The class's own key is used only when it is clear. Otherwise the first clear key is
			// used, and with none, the ability stays off the bar.
			int free = own.slot is >= 1 and <= Keys && _keys[own.slot - 1].Ability is null
				? own.slot : Array.FindIndex(_keys, k => k.Ability is null) + 1;
			if (free >= 1) { _keys[free - 1] = Make(n); placed.Add(own.id); }
		}
		// Every known ability counts as seen, placed or not.
		foreach (var own in OwnAbilities())
			if (Known(own.id) is { } n) _seen.Add(n);
	}

	/// <summary>A key holding the ability at the rank the player has trained.</summary>
	private Key Make(int number)
	{
		int rank = RankOf(number);
		return new Key { Ability = Worked(number, rank), Number = number, Rank = rank };
	}

	/// <summary>The server's end of the global cooldown; never moved back.</summary>
	public void SetGlobalCooldownEnd(long endTick) => _realmGcdEnd = Math.Max(_realmGcdEnd, endTick);

	/// <summary>A key press — the ability number to cast, or 0 when there is
	/// nothing to send.</summary>
	public int Press(int key, double now)
	{
		AbilityDef? a = key >= 1 && key <= Keys ? _keys[key - 1].Ability : null;
		if (a is null) return 0;
		// One token per press, refilled at five a second up to a burst of ten.
		_tokens = double.IsNaN(_tokensAt) ? PressBurst
			: Math.Min(PressBurst, _tokens + (now - _tokensAt) * PressesPerSecond / TicksPerSecond);
		_tokensAt = now;
		// A press with no token returns before Pressed, PressedAt and LastPressCouldWork are
		// touched, so it leaves no trace on the key.
		if (_tokens < 1) return 0;
		_tokens -= 1;
		// The rank, the key's own cooldown and, where it applies, the global cooldown are all
		// checked against the prediction first. A second quick press therefore reads as unable to
		// cast.
		bool could = _keys[key - 1].Rank > 0
			&& !CooldownOf(_keys[key - 1]).IsRunning(now) && (!a.TriggersGlobalCooldown || !GlobalCooldown(now).IsRunning(now));
		if (could)
		{
			if (a.TriggersGlobalCooldown) { _predictedGcd = new Sweep(now, now + GlobalCooldownTicks); _predictedGcdKey = key; }
			// And the ability's own cooldown, shown until the answer comes.
			if (a.CooldownTicks is > 0 and var cd) _keys[key - 1].Predicted = new Sweep(now, now + cd);
		}
		_keys[key - 1].Pressed = true;
		_keys[key - 1].PressedAt = now;
		LastPressCouldWork = could;
		return _keys[key - 1].Number;
	}

	const double TicksPerSecond = 20;
	const int GlobalCooldownTicks = 30;

	public void OnEvent(in SimEvent e, int self)
	{
		if (e.Kind == SimEventKind.AbilityUsed && e.SourceId == self)
		{
			// The global cooldown end is counted from the event's tick, plus 30 ticks.
			if (_content.AbilityByNumber(e.Ability)?.TriggersGlobalCooldown is true) SetGlobalCooldownEnd(e.Tick + GlobalCooldownTicks);
			// An amount of 0 or less clears the key's cooldown.
			if (KeyOf(e.Ability) is int slot) { _keys[slot - 1].Cooldown = e.Amount > 0 ? new Sweep(e.Tick, e.Amount) : default; Answered(slot); }
		}
		// A failed cast answers the press; every reason but the quest
		// requirement is kept as the last refusal.
		else if (e.Kind == SimEventKind.AbilityFailed && e.TargetId == self)
		{
			if (KeyOf(e.Ability) is int s) Answered(s);
			// Only the low byte of Amount carries the reason.
			var f = (AbilityFailure)(byte)e.Amount;
			if (f != AbilityFailure.Replaced) LastRefusal = new AbilityRefusal(e.Ability, f, ++_serial);
		}
		// A cast that went through answers the press too.
		else if (e.Kind == SimEventKind.CastStarted && e.SourceId == self)
		{
			if (KeyOf(e.Ability) is int s) Answered(s);
			if (_content.AbilityByNumber(e.Ability)?.TriggersGlobalCooldown is true) SetGlobalCooldownEnd(e.Tick + GlobalCooldownTicks);
		}
		else if (e.Kind == SimEventKind.CastInterrupted && e.TargetId == self)
		{
			var f = (AbilityFailure)(byte)e.Amount;
			// A missing line of sight is kept as an invalid target.
			LastRefusal = new AbilityRefusal(e.Ability, f == AbilityFailure.NotInLineOfSight ? AbilityFailure.InvalidTarget : f, ++_serial);
		}
	}

	/// <summary>How long a press waits for an answer before it is taken as
	/// answered — two seconds.</summary>
	public const double PressTimeoutTicks = 40;

	public void Update(double now)
	{
		for (int i = 1; i <= Keys; i++)
			if (_keys[i - 1].Pressed && now - _keys[i - 1].PressedAt > PressTimeoutTicks) Answered(i);
	}

	private void Answered(int key) { _keys[key - 1].Pressed = false; _keys[key - 1].Predicted = null;
		if (_predictedGcdKey == key) { _predictedGcd = null; _predictedGcdKey = 0; } }

	/// <summary>Every key and where it stands. <c>slot</c> is 1-based. Keys show
	/// their own cooldown only, not the global one — see
	/// <see cref="GlobalCooldown"/>.</summary>
	public IReadOnlyList<ActionSlot> Slots(double now)
	{
		for (int i = 0; i < Keys; i++)
		{
			var k = _keys[i];
			_view[i] = new ActionSlot(i + 1, k.Ability, k.Number, k.Rank, k.Ability is not null && k.Rank > 0, CooldownOf(k), k.Pressed);
		}
		// The same array is filled on every call, so an earlier result shows the new state.
		return _view;
	}

	/// <summary>What shows under a key: the client's own prediction while the
	/// answer is outstanding, the server's cooldown otherwise.</summary>
	private static Sweep CooldownOf(Key k) => k.Predicted ?? k.Cooldown;

	private readonly ActionSlot[] _view = new ActionSlot[Keys];

	private int? KeyOf(int abilityNumber)
	{
		// Number 0 marks an empty key and never matches.
		for (int i = 0; i < Keys; i++) if (abilityNumber != 0 && _keys[i].Number == abilityNumber) return i + 1;
		return null;
	}
}
