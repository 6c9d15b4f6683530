/*
 * Keeps the client HUD's state between frames and turns an IWorld snapshot into display lines,
 * colours and key rectangles. Update is meant to run once per frame with the elapsed time. It
 * counts down the on-screen timers, picks up refusals and resets by comparing serials, and reads
 * the frame's events for level-ups, quest changes, duel lines and combat text. It also closes loot
 * and NPC windows that are out of reach and times the last key press. Input handlers (key presses,
 * drags, clicks, dialog answers) change the controller's own state and pass actions on to the
 * world. VisibleTexts then gathers every open section's lines into one ordered list, and Reset
 * clears session state when a new session starts.
 */
using System.Globalization;
using System.Numerics;
using Renvevik.Sim;
using Renvevik.Client.Input;
using Renvevik.WorldApi;

namespace Renvevik.Client.Hud;

/// <summary>
/// One key press, measured with the same clock the client presses keys with.
/// </summary>
/// <param name="Key">the physical key (1..36)</param>
/// <param name="PressedAt">when the key went down, on the HUD's own clock</param>
/// <param name="SweepAt">
/// when the global cooldown or the slot's own cooldown was first seen running; empty until then
/// </param>
/// <param name="AnswerAt">
/// when the key was first seen back up; empty until then
/// </param>
public readonly record struct PressTiming(int Key, TimeSpan PressedAt, TimeSpan? SweepAt, TimeSpan? AnswerAt);

/// <summary>
/// What the HUD keeps between frames, and the text lines it shows for the world.
/// </summary>
internal sealed class HudController
{
    /// <summary>The level-up line stays on screen for this long.</summary>
    public static readonly TimeSpan LevelUpFlashTime = TimeSpan.FromSeconds(2.5);
    /// <summary>
    /// Time left for the level-up line. Update subtracts each frame's elapsed time and clears
    /// FlashLevel once this reaches zero or below, so the value can sit negative between flashes.
    /// </summary>
    private TimeSpan _flashLeft;

    /// <summary>A refusal message stays on screen for this long.</summary>
    public static readonly TimeSpan RefusalTime = TimeSpan.FromSeconds(2);
    /// <summary>
    /// One countdown shared by every refusal source. Each refusal that changes RefusalText also
    /// resets this to RefusalTime, so a newer refusal replaces the text and gets the full time
    /// again.
    /// </summary>
    private TimeSpan _refusalLeft;
    /// <summary>
    /// Serial of the last ability refusal shown. The world keeps reporting its latest refusal, so
    /// only a serial different from this one counts as new; the same refusal is not re-shown each
    /// frame.
    /// </summary>
    private int _refusalSerial;
    /// <summary>
    /// Highest unplaced serial already written to chat. Unlike the refusal serials it is compared
    /// with greater-than, so entries at or below it are skipped even when they differ from it.
    /// </summary>
    private int _unplacedSerial;
    /// <summary>
    /// Inventory, loot and NPC refusals each keep their own last-shown serial, compared with != the
    /// same way as the ability refusal serial.
    /// </summary>
    private int _inventoryRefusalSerial;
    private int _lootRefusalSerial;
    private int _npcRefusalSerial;

    /// <summary>How long to keep a key lit once it is pressed, when the world never shows a cast or cooldown for it.</summary>
    public static readonly TimeSpan KeyFlashTime = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Key size and gap in display units, used by SlotRect. Changing either moves every slot's
    /// rectangle, and with it what SlotAt finds under the cursor.
    /// </summary>
    public const float KeySize = 56;
    public const float KeyGap = 5;

    /// <summary>Distance from the bottom of the display to the bottom of the lowest key row: clear of the health bar.</summary>
    public const float AboveHealthBar = 74;
    /// <summary>The top-left key of the top key row.</summary>
    public const int TopRowFirstSlot = 25;

    /// <summary>
    /// Flash time left per key, indexed by key minus one. OnKeyPressed sets an entry to
    /// KeyFlashTime, Update subtracts elapsed from every entry, and IsLit treats anything above
    /// zero as lit.
    /// </summary>
    private readonly TimeSpan[] _keyFlash = new TimeSpan[AbilityBar.Keys];

    /// <summary>The most recent observations kept for the read-back.</summary>
    public const int TimingsKept = 8;

    /// <summary>A timing on its way to recording, or null when none is waiting.</summary>
    private PressTiming? _timing;
    /// <summary>
    /// Finished timings, appended by TimePress and trimmed from the front once they pass
    /// TimingsKept, so a ninth entry pushes out the oldest.
    /// </summary>
    private readonly List<PressTiming> _timings = new();

    /// <summary>Time on the player's own clock, not the world's; only ever compared with itself.</summary>
    private TimeSpan _clock;

    /// <summary>The recorded timings, oldest first.</summary>
    public IReadOnlyList<PressTiming> Timings => _timings;

    /// <summary>How the action bar keys are labelled.</summary>
    public ActionBarKeys Keys { get; set; } = ActionBarKeys.Default;

    /// <summary>A corpse or NPC window closes once the player is farther than this from it.</summary>
    public const float LootCloseDistance = 6;
    /// <summary>
    /// Measured the same way as the loot distance: on the ground plane, X and Z only, between the
    /// player and the NPC.
    /// </summary>
    public const float NpcCloseDistance = 6;

    /// <summary>How long a notice stays on screen.</summary>
    public static readonly TimeSpan NoticeTime = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Time left for NoticeText. It is decremented by Update and can go negative between notices.
    /// </summary>
    private TimeSpan _noticeLeft;
    /// <summary>
    /// A level just reached. It is held until the trainer data says that level brings new
    /// abilities, or until the level-up flash ends.
    /// </summary>
    private int? _newLevel;

    /// <summary>How long a quest message stays on screen.</summary>
    public static readonly TimeSpan QuestMessageTime = TimeSpan.FromSeconds(4);

    /// <summary>How many quests can be tracked at once.</summary>
    public const int MaxTracked = 5;
    /// <summary>
    /// Serial of the last quest refusal shown, compared with != like the other refusal serials.
    /// </summary>
    private int _questRefusalSerial;
    /// <summary>
    /// Time left for QuestMessage. ShowQuestMessage refills it and UpdateQuests counts it down.
    /// </summary>
    private TimeSpan _questMessageLeft;
    /// <summary>
    /// Tracked quest numbers in the order they were added. The list holds no duplicates and at most
    /// MaxTracked entries, whether filled by ToggleTrack, SetTracked or a quest being accepted.
    /// </summary>
    private readonly List<int> _tracked = new();
    /// <summary>
    /// Each quest's objective lines as last seen. NoteProgress compares the current lines against
    /// these to find the ones that changed.
    /// </summary>
    private readonly Dictionary<int, ObjectiveLine[]> _lastProgress = new();

    /// <summary>
    /// Serials of the last talent refusal and the last talent reset already shown. UpdateTalents
    /// compares the world's serials against them with !=.
    /// </summary>
    private int _talentRefusalSerial;
    private int _talentResetSerial;
    public const string RespecWarning = "Every point comes back to spend again. Abilities your talents taught leave your spellbook and action bar.";

    /// <summary>How many chat lines are kept.</summary>
    public const int ChatLinesKept = 50;

    /// <summary>How many of those lines the chat window has room for at once.</summary>
    public const int ChatLinesListed = 8;

    /// <summary>The longest chat line allowed to be typed.</summary>
    public const int ChatInputMax = 120;

    /// <summary>The options window's toggle labels.</summary>
    public const string AutoTargetNextLabel = "Target the next attacker";
    /// <summary>The second toggle's label.</summary>
    public const string AutoLootLabel = "Auto-loot";

    /// <summary>
    /// Duel phase seen on the previous Update. A change from Countdown here to Fighting now is what
    /// starts the "Fight!" flash.
    /// </summary>
    private DuelPhase _lastDuelPhase;

    /// <summary>How long "Fight!" stays on screen once the countdown is over.</summary>
    public static readonly TimeSpan FightFlashTime = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Time left on "Fight!". It keeps falling below zero after the flash, and FightFlash only asks
    /// whether it is above zero.
    /// </summary>
    private TimeSpan _fightLeft;

    /// <summary>
    /// Chat history, oldest first. AddChatLine caps it at ChatLinesKept, and DuelLines shows only
    /// its last ChatLinesListed entries.
    /// </summary>
    private readonly List<string> _chat = new();

    /// <summary>Names of players seen this session, by id.</summary>
    private readonly Dictionary<int, string> _playerNames = new();
    /// <summary>
    /// Fed every world event by UpdateDuels. Its Flags are what DuelFlagsInView exposes and what
    /// DuelLines lists.
    /// </summary>
    private readonly DuelFlags _duelFlags = new();

    /// <summary>
    /// Base text colours. ColorOf(LevelDifficulty) maps difficulties onto them, and NameColor also
    /// uses Red for a duel opponent.
    /// </summary>
    public static readonly HudColor White = new(1f, 1f, 1f);
    public static readonly HudColor Gray = new(0.6f, 0.6f, 0.6f);
    public static readonly HudColor Orange = new(1f, 0.6f, 0.15f);
    public static readonly HudColor Red = new(1f, 0.28f, 0.22f);
    public static readonly HudColor Gold = new(1f, 0.85f, 0.3f);

    /// <summary>Name colour of a friendly character.</summary>
    public static readonly HudColor FriendlyBlue = new(0.3647059f, 0.6627451f, 0.9137255f);
    /// <summary>Name colour of a protected character.</summary>
    public static readonly HudColor ProtectedViolet = new(0.78039217f, 0.57254905f, 0.91764706f);
    /// <summary>Name colour of a hostile character.</summary>
    public static readonly HudColor HostileRed = new(0.8980392f, 0.28235295f, 0.3019608f);

    /// <summary>
    /// When set, VisibleTexts adds the stat block, and the equipment rows when inventory and
    /// content are present.
    /// </summary>
    public bool CharacterWindowOpen { get; private set; }

    /// <summary>Whether the settings dialog is open.</summary>
    public bool OptionsWindowOpen { get; private set; }

    /// <summary>
    /// When set, VisibleTexts adds BagLines, provided the world has an inventory and Content is
    /// set.
    /// </summary>
    public bool BagsWindowOpen { get; private set; }

    public bool KeepClearOfEditor { get; set; }

    /// <summary>The stack following the cursor while a bag slot is gripped, or null.</summary>
    public ItemSlot? DraggingItem { get; private set; }

    /// <summary>A bag slot awaiting destroy confirmation with its count, or null.</summary>
    public (ItemSlot Slot, int Count)? PendingDestroy { get; private set; }

    /// <summary>Whether clicking a corpse takes everything at once.</summary>
    public bool AutoLoot { get; set; }

    /// <summary>Whether the next attacker becomes the target on its own.</summary>
    public bool AutoTargetNext { get; set; } = true;

    /// <summary>The action bar slot being dragged, or null.</summary>
    public int? DraggingSlot { get; private set; }

    /// <summary>
    /// Content used to name items, abilities, quests and talents. While it is null, sections that
    /// need names are left out of VisibleTexts and quest progress is not followed.
    /// </summary>
    public SimContent? Content { get; set; }

    /// <summary>
    /// The one refusal line on screen, from whichever source set it last. Update clears it once
    /// _refusalLeft runs out.
    /// </summary>
    public string? RefusalText { get; private set; }

    /// <summary>
    /// Level shown by FlashText while the level-up flash lasts.
    /// </summary>
    public int? FlashLevel { get; private set; }

    /// <summary>
    /// Set by a trainer notice after a level-up or by a talent reset. Update clears it when
    /// _noticeLeft runs out.
    /// </summary>
    public string? NoticeText { get; private set; }

    /// <summary>
    /// Floating combat text. Update hands it the current Content and this frame's events each
    /// frame.
    /// </summary>
    public CombatText CombatText { get; } = new();

    public bool SpellbookOpen { get; private set; }
    /// <summary>
    /// Ability number picked up in the spellbook. BeginSpellDrag sets it, and EndSpellDrag clears
    /// it whatever the drop result.
    /// </summary>
    public int? DraggingSpell { get; private set; }

    /// <summary>
    /// Unknown stances give an empty string, which CompanionTexts then leaves out of the flat list.
    /// </summary>
    public static string StanceText(CompanionStance stance) => stance switch
    {
        CompanionStance.Guarding => "Guarding",
        CompanionStance.Hunting => "Hunting",
        CompanionStance.Holding => "Holding",
        _ => string.Empty
    };

    /// <summary>The companion frame: name, stance, health and whether it is down, then how long until it can be called again.</summary>
    public static IReadOnlyList<string> CompanionFrameLines(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        var lines = new List<string>();
        // The companion's own lines need both a companion id from the world and an entity with
        // that id in view. The Id > 0 pattern rejects a miss from FirstOrDefault.
        if (world.CompanionId is { } id && world.Entities.FirstOrDefault(e => e.Id == id) is { Id: > 0 } companion)
        {
            lines.Add(NameOf(companion, world.LocalPlayerId));
            lines.Add(StanceText(world.Stance));
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"Health {companion.Health} / {companion.MaxHealth}"));
            if (world.IsDown)
            {
                lines.Add("Down");
            }
        }

        // Ticks until the companion can be called again. Zero or less means it can be called now,
        // so no settling line is added.
        var settling = world.CanWhistleAtTick - world.Tick;
        if (settling > 0)
        {
            // With no companion in view, a title and two empty lines stand in for name, stance and
            // health, so the settling line still comes fourth. CompanionTexts drops the empty
            // lines.
            if (lines.Count == 0)
            {
                lines.Add("Companion");
                lines.Add(string.Empty);
                lines.Add(string.Empty);
            }

            // Rounds ticks up to whole seconds at twenty ticks a second: 45 ticks give (45 + 19) /
            // 20 = 3 s and 40 give 2 s, so a running wait never shows 0 s.
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"Bond settling: {(settling + 20 - 1) / 20} s"));
        }

        return lines;
    }

    /// <summary>
    /// Uses the same companion lookup as CompanionFrameLines. It returns 0 when no companion is in
    /// view, so the bar reads empty instead of failing.
    /// </summary>
    public static float CompanionFrameHealth(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        return world.CompanionId is { } id && world.Entities.FirstOrDefault(e => e.Id == id) is { Id: > 0 } companion
            ? companion.HealthFraction
            : 0f;
    }

    /// <summary>
    /// Prefixes every non-empty frame line. The placeholder lines from CompanionFrameLines never
    /// reach the flat list.
    /// </summary>
    public static IEnumerable<string> CompanionTexts(IWorld world) =>
        CompanionFrameLines(world).Where(l => l.Length > 0).Select(l => "Companion: " + l);

    /// <summary>
    /// QuestMarker.None and any other unlisted marker fall back to white.
    /// </summary>
    public static HudColor MarkerColor(QuestMarker marker) => marker switch
    {
        QuestMarker.Available => new HudColor(0.8509804f, 0.8627451f, 0.84705883f),
        QuestMarker.AvailableLow => new HudColor(0.42f, 0.42f, 0.42f),
        QuestMarker.InProgress => new HudColor(0.58f, 0.58f, 0.58f),
        QuestMarker.ReadyToTurnIn => new HudColor(0.18431373f, 0.6117647f, 0.5882353f),
        _ => White
    };

    /// <summary>
    /// Each toggle flips only its own flag; VisibleTexts reads the flags on its next call.
    /// </summary>
    public void ToggleCharacterWindow()
    {
        CharacterWindowOpen = !CharacterWindowOpen;
    }

    public void ToggleOptionsWindow()
    {
        OptionsWindowOpen = !OptionsWindowOpen;
    }

    public void ToggleBagsWindow()
    {
        BagsWindowOpen = !BagsWindowOpen;
    }

    public void ToggleSpellbook()
    {
        SpellbookOpen = !SpellbookOpen;
    }

    public void BeginSpellDrag(int abilityNumber)
    {
        // The number is stored as given, and EndSpellDrag leaves it to the world to accept or
        // refuse it.
        DraggingSpell = abilityNumber;
    }

    /// <summary>Drops a spell from the spellbook on an action bar slot; false when nothing was dragged or it landed off the bar.</summary>
    public bool EndSpellDrag(IWorld world, int? slot)
    {
        ArgumentNullException.ThrowIfNull(world);
        var ability = DraggingSpell;
        // Clearing the drag before placing means a failed drop ends it too. PlaceAbility is called
        // only when both a spell and a slot are present.
        DraggingSpell = null;
        return ability is { } a && slot is { } s && world.PlaceAbility(a, s);
    }

    /// <summary>Click an NPC: talk to it.</summary>
    public static void ClickNpc(IWorld world, int npcId)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Only asks the world to talk. Whether a window opens shows up later through
        // world.OpenNpc, which VisibleTexts and CloseNpcWhenAway read.
        world.TalkTo(npcId);
    }

    /// <summary>The count a drag takes: ctrl takes one, shift half the stack (rounded down, at least one), and a plain grip
    /// the whole stack; an empty slot takes nothing.</summary>
    public static int DragCount(ItemStack stack, bool shift, bool ctrl)
    {
        // Ctrl wins over shift when both are held. A stack of 7 gives 1 with ctrl, 3 with shift (7
        // / 2 rounded down) and 7 plain. A stack of 1 with shift gives Math.Max(1, 0) = 1.
        return stack.IsEmpty ? 0 : ctrl ? 1 : shift ? Math.Max(1, stack.Count / 2) : stack.Count;
    }

    /// <summary>Grabs a bag slot's stack; false on an empty slot or with no inventory.</summary>
    public bool BeginItemDrag(IWorld world, ItemSlot from)
    {
        ArgumentNullException.ThrowIfNull(world);
        var bags = world.Inventory;
        // Only a non-empty slot can be gripped. DraggingItem keeps just the slot, and the count is
        // worked out on drop from whatever the slot holds then.
        if (bags == null || bags.At(from).IsEmpty)
        {
            return false;
        }

        DraggingItem = from;
        return true;
    }

    /// <summary>Lets go of the grip; nothing moves.</summary>
    public void CancelItemDrag()
    {
        DraggingItem = null;
    }

    /// <summary>Releases over a slot: the move count follows the keys held. False when nothing was gripped, the slot
    /// is the one it came from, or there is no inventory.</summary>
    public bool DropItem(IWorld world, ItemSlot to, bool shift, bool ctrl)
    {
        ArgumentNullException.ThrowIfNull(world);
        var from = DraggingItem;
        // The grip ends before any check, so every release leaves nothing dragged, even one that
        // moves nothing.
        DraggingItem = null;
        var bags = world.Inventory;
        if (from == null || from == to || bags == null)
        {
            return false;
        }

        // The count comes from the source stack at drop time with the keys held then. True only
        // means a move was asked for; the world decides whether it happens.
        world.MoveItem(from.Value, to, DragCount(bags.At(from.Value), shift, ctrl));
        return true;
    }

    /// <summary>Releases over the destroy target: the grip ends and the question stands,
    /// the stack left where it was until the answer comes.</summary>
    public void DropOnDestroy(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        var from = DraggingItem;
        // The grip ends first. An empty slot or a missing inventory ends it with no question,
        // since PendingDestroy is not set.
        DraggingItem = null;
        var bags = world.Inventory;
        if (from != null && bags != null && !bags.At(from.Value).IsEmpty)
        {
            // Records the slot and its current count instead of destroying, so the stack stays put
            // until ConfirmDestroy or CancelDestroy.
            PendingDestroy = (from.Value, bags.At(from.Value).Count);
        }
    }

    /// <summary>Answers yes: the world removes the stack.</summary>
    public void ConfirmDestroy(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        if (PendingDestroy is { } p)
        {
            // Destroys the count recorded at drop time, not whatever the slot holds now.
            // PendingDestroy is cleared whether or not anything was pending.
            world.DestroyItem(p.Slot, p.Count);
        }

        PendingDestroy = null;
    }

    /// <summary>Answers no or closes; nothing is taken.</summary>
    public void CancelDestroy()
    {
        PendingDestroy = null;
    }

    /// <summary>The confirmation question, or null when none is pending.</summary>
    public string? DestroyQuestion(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // No question is shown without a pending destroy, content to name the item, or an
        // inventory to look the slot up in.
        if (PendingDestroy is not { Slot: var slot, Count: var count } || Content is not { } content || world.Inventory is not { } bags)
        {
            return null;
        }

        // The slot's item is named with the recorded count. The question therefore matches what
        // ConfirmDestroy will remove, even if the stack has changed since.
        var stack = bags.At(slot) with { Count = count };
        return "Destroy " + ItemText.StackName(content, stack) + "?";
    }

    /// <summary>Quick move: sells a bag item while a vendor is open, else moves the item where the world's rules
    /// send it.</summary>
    public bool QuickMove(IWorld world, ItemSlot slot)
    {
        ArgumentNullException.ThrowIfNull(world);
        // With a vendor open, a non-empty container slot is sold. Other slots, such as equipped
        // ones, fall through to the moving rule below.
        if (world.Vendor != null && slot.IsContainer && world.Inventory is { } bags && !bags.At(slot).IsEmpty)
        {
            world.Sell(slot);
            return true;
        }

        // Otherwise ItemText.QuickMoveTarget picks a destination and the whole stack is moved. It
        // returns false when content, inventory or a target is missing.
        if (Content is { } content && world.Inventory is { } view && ItemText.QuickMoveTarget(view, content, slot) is { } target)
        {
            world.MoveItem(slot, target, view.At(slot).Count);
            return true;
        }

        return false;
    }

    /// <summary>The money line.</summary>
    public static string MoneyText(InventoryView bags)
    {
        ArgumentNullException.ThrowIfNull(bags);
        return "Money: " + ItemText.Money(bags.Money);
    }

    /// <summary>The bags window's lines: money first, then bag slots (with their slot counts), then bag contents.</summary>
    public static IReadOnlyList<string> BagLines(InventoryView bags, SimContent content)
    {
        ArgumentNullException.ThrowIfNull(bags);
        ArgumentNullException.ThrowIfNull(content);
        var lines = new List<string>
        {
            MoneyText(bags)
        };
        // Bag slot i holds the bag for area Bag1 + i, so the count in brackets comes from that
        // area. This depends on the bag areas being numbered one after another.
        for (var i = 0; i < bags.BagSlots.Count; i++)
        {
            var bag = bags.BagSlots[i];
            // An empty bag slot still gets a row, so the rows keep one per bag slot in order.
            lines.Add(bag.IsEmpty ? $"Bag slot {i + 1}: (empty)" : string.Create(CultureInfo.InvariantCulture, $"Bag slot {i + 1}: {ItemText.StackName(content, bag)} ({bags.SlotCount((InventoryArea)((int)InventoryArea.Bag1 + i))})"));
        }

        // Walks the areas from Backpack through Bag4 in enum order and lists only non-empty slots,
        // so contents follow bag order and then slot order.
        for (var area = InventoryArea.Backpack; area <= InventoryArea.Bag4; area++)
        {
            for (var i = 0; i < bags.SlotCount(area); i++)
            {
                var item = new ItemSlot(area, i);
                if (!bags.At(item).IsEmpty)
                {
                    lines.Add($"{ItemText.PlaceName(item)}: {ItemText.StackName(content, bags.At(item))}");
                }
            }
        }

        return lines;
    }

    /// <summary>The character window's equipment rows, one per slot in the fixed order.</summary>
    public static IReadOnlyList<string> EquipmentLines(InventoryView bags, SimContent content)
    {
        ArgumentNullException.ThrowIfNull(bags);
        ArgumentNullException.ThrowIfNull(content);
        var lines = new List<string>(6);
        // Every equipment slot from Head to Feet gets a row, empty or not, so the rows keep a
        // fixed order.
        for (var e = EquipSlot.Head; e <= EquipSlot.Feet; e++)
        {
            // Gear is read through the same At lookup as the bags, using the place
            // ItemSlot.Equipped gives for each equip slot.
            var stack = bags.At(ItemSlot.Equipped(e));
            lines.Add(ItemText.SlotName(e) + ": " + (stack.IsEmpty ? "(empty)" : ItemText.StackName(content, stack)));
        }

        return lines;
    }

    /// <summary>
    /// Click a corpse: auto-loot or holding shift takes it all; a plain click opens the loot window.
    /// </summary>
    public void ClickCorpse(IWorld world, int corpseId, bool shift)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Either shift or the AutoLoot option takes everything. Only a plain click with AutoLoot
        // off opens the loot window.
        if (shift || AutoLoot)
        {
            world.TakeAllLoot(corpseId);
        }
        else
        {
            world.OpenCorpse(corpseId);
        }
    }

    /// <summary>The loot window: money first, then one line per item left, each under its slot number.</summary>
    public static IReadOnlyList<string> LootLines(LootView loot, SimContent content)
    {
        ArgumentNullException.ThrowIfNull(loot);
        ArgumentNullException.ThrowIfNull(content);
        var lines = new List<string>();
        // A corpse with no money gets no money line, so the item lines come first.
        if (loot.Money > 0)
        {
            lines.Add("Loot: " + ItemText.Money(loot.Money));
        }

        foreach (var item in loot.Items)
        {
            // Items are numbered from their own Index plus one, not their position in the list.
            // The numbers still match the corpse's slots after some items are taken.
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"Loot {item.Index + 1}: {ItemText.StackName(content, new ItemStack(item.Item, item.Count))}"));
        }

        return lines;
    }

    /// <summary>Advances the HUD by one frame: timers, refusals, notices, quests, talents, duels and combat text.</summary>
    public void Update(IWorld world, TimeSpan elapsed)
    {
        ArgumentNullException.ThrowIfNull(world);
        // All timers count down before any new message is read. A message set later in this same
        // frame therefore keeps its full time.
        _clock += elapsed;
        _flashLeft -= elapsed;
        _refusalLeft -= elapsed;
        for (var i = 0; i < _keyFlash.Length; i++)
        {
            _keyFlash[i] -= elapsed;
        }

        // A changed serial means a new refusal. Unchanged serials on later frames are ignored, so
        // one refusal shows once.
        if (world.LastRefusal is { } refusal && refusal.Serial != _refusalSerial)
        {
            _refusalSerial = refusal.Serial;
            var text = AbilityText.Refusal(refusal.Reason, world.Resource?.Name);
            // An ability refusal whose text is empty does not replace the current RefusalText or
            // restart its timer, though its serial is still marked as seen.
            if (text.Length > 0)
            {
                RefusalText = text;
                _refusalLeft = RefusalTime;
            }
        }

        // Unplaced entries are written to chat in the order the world gives them, each only once,
        // with the remembered serial rising as they pass.
        foreach (var unplaced in world.Unplaced)
        {
            if (unplaced.Serial > _unplacedSerial)
            {
                _unplacedSerial = unplaced.Serial;
                AddChatLine(unplaced.ChatLine);
            }
        }

        if (world.LastInventoryRefusal is { } inventoryRefusal && inventoryRefusal.Serial != _inventoryRefusalSerial)
        {
            _inventoryRefusalSerial = inventoryRefusal.Serial;
            RefusalText = ItemText.Refusal(inventoryRefusal.Reason);
            _refusalLeft = RefusalTime;
        }

        if (world.LastLootRefusal is { } lootRefusal && lootRefusal.Serial != _lootRefusalSerial)
        {
            _lootRefusalSerial = lootRefusal.Serial;
            RefusalText = LootText.Refusal(lootRefusal.Reason);
            _refusalLeft = RefusalTime;
        }

        if (world.LastNpcRefusal is { } npcRefusal && npcRefusal.Serial != _npcRefusalSerial)
        {
            _npcRefusalSerial = npcRefusal.Serial;
            // For a wrong-class NPC refusal while a trainer is open, the trainer's own line is
            // shown instead of the generic NPC text.
            RefusalText = npcRefusal.Reason == NpcFailure.WrongClass && world.Trainer is { } trainer
                ? trainer.WrongClassLine
                : NpcText.Refusal(npcRefusal.Reason);
            _refusalLeft = RefusalTime;
        }

        _noticeLeft -= elapsed;
        if (_noticeLeft <= TimeSpan.Zero)
        {
            NoticeText = null;
        }

        // UpdateTalents and UpdateQuests may set RefusalText. They run before the expiry check
        // below, and they also reset _refusalLeft, so their text survives this frame.
        UpdateTalents(world);
        CloseNpcWhenAway(world);
        UpdateQuests(world, elapsed);
        if (_refusalLeft <= TimeSpan.Zero)
        {
            RefusalText = null;
        }

        // Runs after the NPC check and the quest update. UpdateQuests has already closed the quest
        // dialog if the NPC window is gone.
        CloseLootWhenAway(world);
        // Key presses arrive through OnKeyPressed between frames, so a press is first checked here
        // on the next Update.
        TimePress(world);
        CombatText.Content = Content;
        CombatText.Update(world.Events, world.LocalPlayerId, elapsed);
        UpdateDuels(world, elapsed);
        // Every LevelUp event for the local player restarts the flash. With several in one frame,
        // the last one's level is shown.
        foreach (var e in world.Events)
        {
            if (e.Kind == SimEventKind.LevelUp && e.TargetId == world.LocalPlayerId)
            {
                FlashLevel = e.Amount;
                _flashLeft = LevelUpFlashTime;
                _newLevel = e.Amount;
            }
        }

        // A new level waits here frame after frame until the trainer data says it brings new
        // abilities, and then the notice shows once. If the flash ends first, the level is dropped
        // and no notice follows.
        if (_newLevel is { } level && NpcText.NewAt(world.Training, level))
        {
            NoticeText = "New abilities at your trainer.";
            _noticeLeft = NoticeTime;
            _newLevel = null;
        }
        else if (_newLevel.HasValue && _flashLeft <= TimeSpan.Zero)
        {
            _newLevel = null;
        }

        if (_flashLeft <= TimeSpan.Zero)
        {
            FlashLevel = null;
        }
    }

    /// <summary>Closes the loot window once the player dies, the corpse is gone or alive, or the player walks away.</summary>
    private static void CloseLootWhenAway(IWorld world)
    {
        if (world.OpenLoot is not { } loot)
        {
            return;
        }

        EntityView? me = null;
        EntityView? corpse = null;
        // One pass finds both the player and the corpse. If an id appeared twice, the later entity
        // would be the one used.
        foreach (var e in world.Entities)
        {
            me = e.Id == world.LocalPlayerId ? e : me;
            corpse = e.Id == loot.CorpseId ? e : corpse;
        }

        // The window stays open only when the player is alive, the corpse is in view and still
        // dead, and they are within LootCloseDistance on the X-Z plane. Height is ignored, so 3
        // across and 4 along is 5 apart whatever the heights.
        if (me is { IsDead: false } player && corpse is { IsDead: true } body
            && Vector2.Distance(new Vector2(player.Position.X, player.Position.Z), new Vector2(body.Position.X, body.Position.Z)) <= LootCloseDistance)
        {
            return;
        }

        // Every other case closes it, including a missing local player, a corpse that left view or
        // came back alive, and a player who walked off.
        world.CloseLoot();
    }

    /// <summary>Closes the NPC window once the player dies, the NPC is gone, or the player walks away.</summary>
    private static void CloseNpcWhenAway(IWorld world)
    {
        if (world.OpenNpc is not { } window)
        {
            return;
        }

        EntityView? me = null;
        EntityView? npc = null;
        foreach (var e in world.Entities)
        {
            me = e.Id == world.LocalPlayerId ? e : me;
            npc = e.Id == window.NpcId ? e : npc;
        }

        // Same test as for loot, but the NPC only has to be in view, not dead. A distance of
        // exactly 6 still keeps the window open because the check is less-or-equal.
        if (me is { IsDead: false } player && npc is { } other
            && Vector2.Distance(new Vector2(player.Position.X, player.Position.Z), new Vector2(other.Position.X, other.Position.Z)) <= NpcCloseDistance)
        {
            return;
        }

        world.CloseNpc();
    }

    /// <summary>The vendor window: goods for sale, then what can be bought back.</summary>
    public static IReadOnlyList<string> VendorLines(VendorView vendor, SimContent content)
    {
        ArgumentNullException.ThrowIfNull(vendor);
        ArgumentNullException.ThrowIfNull(content);
        var lines = new List<string>();
        foreach (var goods in vendor.Goods)
        {
            // Goods are numbered by their own Entry plus one. An unknown item number leaves the
            // name blank, because a null name is formatted as empty.
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"Buy {goods.Entry + 1}: {content.ItemByNumber(goods.Item)?.Name} {ItemText.Money(goods.Price)}"));
        }

        // Buyback entries are numbered by their position in the list, unlike goods.
        for (var i = 0; i < vendor.Buyback.Count; i++)
        {
            var entry = vendor.Buyback[i];
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"Buy back {i + 1}: {ItemText.StackName(content, new ItemStack(entry.Item, entry.Count))} {ItemText.Money(entry.Price)}"));
        }

        return lines;
    }

    /// <summary>The trainer window: one line per rank, known, learnable or waiting on a level.</summary>
    public static IReadOnlyList<string> TrainerLines(TrainerView trainer, SimContent content)
    {
        ArgumentNullException.ThrowIfNull(trainer);
        ArgumentNullException.ThrowIfNull(content);
        // A trainer that does not teach the player's class shows only its wrong-class line,
        // without any rank rows.
        if (!trainer.TeachesYou)
        {
            return [trainer.WrongClassLine];
        }

        var lines = new List<string>();
        foreach (var row in trainer.Rows)
        {
            var ability = content.AbilityByNumber(row.Ability);
            var name = AbilityText.NameWithRank(ability, row.Rank, ability.RankCount);
            // Any state other than Known or Learnable is shown with the level it needs and its
            // price.
            lines.Add(row.State switch
            {
                TrainingState.Known => name + ": known",
                TrainingState.Learnable => name + ": learn, " + ItemText.Money(row.Price),
                _ => string.Create(CultureInfo.InvariantCulture, $"{name}: level {row.Level}, {ItemText.Money(row.Price)}")
            });
        }

        return lines;
    }

    public static IReadOnlyList<string> SpellbookLines(IReadOnlyList<SpellbookEntry> spellbook)
    {
        ArgumentNullException.ThrowIfNull(spellbook);
        // Lines keep the spellbook's own order, each with its rank out of the ability's rank
        // count.
        return spellbook.Select(e => "Spellbook: " + AbilityText.NameWithRank(e.Ability, e.Rank, e.RankCount)).ToArray();
    }

    /// <summary>Forgets everything shown, as when a new session starts.</summary>
    public void Reset()
    {
        // Clears window, drag, dialog, message and timing state. The tracked quest list, recorded
        // timings, remembered player names, Keys, the two options, Content and OwnName are left as
        // they are.
        FlashLevel = null;
        _flashLeft = TimeSpan.Zero;
        CharacterWindowOpen = false;
        OptionsWindowOpen = false;
        BagsWindowOpen = false;
        DraggingItem = null;
        PendingDestroy = null;
        // Serials go back to zero. The next Update then treats any refusal the world still holds
        // with a non-zero serial as new and shows it.
        _inventoryRefusalSerial = 0;
        _lootRefusalSerial = 0;
        _npcRefusalSerial = 0;
        ResetQuests();
        SpellbookOpen = false;
        DraggingSpell = null;
        ResetTalentUi();
        ResetDuels();
        NoticeText = null;
        _noticeLeft = TimeSpan.Zero;
        _newLevel = null;
        CombatText.Clear();
        RefusalText = null;
        _refusalLeft = TimeSpan.Zero;
        _refusalSerial = 0;
        _unplacedSerial = 0;
        Array.Clear(_keyFlash);
        _timing = null;
        DraggingSlot = null;
    }

    /// <summary>A slot's rectangle on the display: twelve keys to a row, centred, rows rising from above the health bar.</summary>
    public static (Vector2 Min, Vector2 Max) SlotRect(int slot, Vector2 display)
    {
        // Width of one twelve-key row: 12 × 56 + 11 × 5 = 727 units.
        const float rowWidth = 12 * KeySize + 11 * KeyGap;
        // Slots count from 1: slot 1 is row 0, column 0, and slot 13 is row 1, column 0.
        var row = (slot - 1) / 12;
        var column = (slot - 1) % 12;
        // On a 1280 by 720 display, slot 13's corner is (276.5, 529): X = (1280 − 727) / 2 + 0, Y
        // = 720 − 74 − 56 − 1 × 61. Row 0's top sits at 590, so higher rows climb the screen.
        var min = new Vector2((display.X - rowWidth) / 2 + column * (KeySize + KeyGap), display.Y - AboveHealthBar - KeySize - row * (KeySize + KeyGap));
        return (min, min + new Vector2(KeySize, KeySize));
    }

    /// <summary>The slot under a point, or null.</summary>
    public static int? SlotAt(Vector2 point, Vector2 display)
    {
        // Tests each rectangle with its right and bottom edges excluded and returns the first hit.
        // A point in the gap between keys finds nothing and gives null.
        for (var slot = 1; slot <= AbilityBar.Keys; slot++)
        {
            var (min, max) = SlotRect(slot, display);
            if (point.X >= min.X && point.X < max.X && point.Y >= min.Y && point.Y < max.Y)
            {
                return slot;
            }
        }

        return null;
    }

    /// <summary>Starts dragging an action bar slot; false for an empty or unknown slot.</summary>
    public bool BeginDrag(IWorld world, int slot)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Out-of-range slots and slots without an ability are refused. A valid slot number indexes
        // the action bar at slot minus one.
        if (slot is < 1 or > AbilityBar.Keys || world.ActionBar[slot - 1].Ability == null)
        {
            return false;
        }

        DraggingSlot = slot;
        return true;
    }

    public bool EndDrag(IWorld world, int? slot)
    {
        ArgumentNullException.ThrowIfNull(world);
        var from = DraggingSlot;
        // The drag ends before the move is asked for, so a drop off the bar or a refused move also
        // ends it.
        DraggingSlot = null;
        return from is { } f && slot is { } to && world.MoveAbility(f, to);
    }

    /// <summary>
    /// Called once per physical key press; keys outside 1-36 are ignored.
    /// </summary>
    public void OnKeyPressed(int key)
    {
        // Out-of-range keys neither flash nor start a timing.
        if (key is < 1 or > AbilityBar.Keys)
        {
            return;
        }

        // Restarts this key's flash even if it is still lit from an earlier press.
        _keyFlash[key - 1] = KeyFlashTime;
        // A new press replaces any timing still waiting for its answer.
        _timing = new PressTiming(key, _clock, null, null);
    }

    /// <summary>
    /// Whether a key should be drawn lit: it is held, or was pressed within the flash time.
    /// </summary>
    public bool IsLit(ActionSlot slot) => slot.Pressed ||
        (slot.Key is >= 1 and <= AbilityBar.Keys && _keyFlash[slot.Key - 1] > TimeSpan.Zero);

    /// <summary>
    /// Formats as "name value / max" with invariant digits, e.g. "Oil 40 / 100".
    /// </summary>
    public static string ResourceText(ResourceView r) => string.Create(CultureInfo.InvariantCulture, $"{r.Name} {r.Value} / {r.Max}");

    /// <summary>
    /// Resource names not listed here get the last colour.
    /// </summary>
    public static HudColor ResourceColor(string resourceName) => resourceName switch
    {
        "Oil" => new HudColor(0.3f, 0.55f, 0.9f),
        "Flow" => new HudColor(0.2f, 0.7f, 0.6f),
        "Warmth" => new HudColor(0.95f, 0.65f, 0.2f),
        _ => new HudColor(0.85f, 0.35f, 0.15f)
    };

    public static string CastText(EntityView e, SimContent? content)
    {
        // Without content, or with an ability number content does not know, the line reads just
        // "Casting".
        var ability = content?.AbilityByNumber(e.CastAbility);
        if (ability == null)
        {
            return "Casting";
        }

        // Time left is the unfinished share of the cast in seconds. Progress 0.25 on a 40-tick
        // cast gives (1 − 0.25) × 40 / 20 = 1.5, shown as "1.5 s". Math.Max keeps overrun progress
        // from showing a negative time.
        double left = Math.Max(0f, (1 - e.CastProgress) * ability.CastTicks / 20f);
        return string.Create(CultureInfo.InvariantCulture, $"{ability.Name} {left:0.0} s");
    }

    public static EntityView? OwnCast(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        var me = world.LocalPlayerId;
        if (me is { } id)
        {
            // Returns the local player's entity only while it is casting. With no local player id,
            // or the player not in view, the result is null.
            foreach (var e in world.Entities)
            {
                if (e.Id == id && e.IsCasting)
                {
                    return e;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// One key spelled out: its label and ability name, then why it is not usable if it is not.
    /// </summary>
    public static string? KeyText(ActionSlot slot, double now, ActionBarKeys? keys = null)
    {
        // Empty slots and keys outside the bar give no line, so VisibleTexts lists only filled
        // keys.
        if (slot.Ability is not { } ability || slot.Key is < 1 or > AbilityBar.Keys)
        {
            return null;
        }

        // When no labels are passed, ActionBarKeys.Default names the key.
        var line = $"{(keys ?? ActionBarKeys.Default).Label(slot.Key)} {ability.Name}";
        if (!slot.Learned)
        {
            return $"{line} (not learned)";
        }

        // An unlearned ability shows "(not learned)" and no cooldown. Otherwise a running cooldown
        // adds ticks left over twenty as seconds, so 30 ticks show " 1.5 s".
        return slot.Cooldown.IsRunning(now) ? line + string.Create(CultureInfo.InvariantCulture, $" {slot.Cooldown.TicksLeft(now) / 20d:0.0} s") : line;
    }

    /// <summary>The recorded timings, one line each.</summary>
    public IEnumerable<string> TimingTexts() => _timings.Select(t => string.Create(CultureInfo.InvariantCulture,
        $"Key {t.Key}: sweep after {(t.SweepAt is { } sweep ? $"{(sweep - t.PressedAt).TotalMilliseconds:0} ms" : "none")}, answer after {(t.AnswerAt is { } answer ? $"{(answer - t.PressedAt).TotalMilliseconds:0} ms" : "none")}"));

    /// <summary>Watches the pressed key for its sweep and its release, and records the timing once it is released.</summary>
    private void TimePress(IWorld world)
    {
        if (_timing is not { } timing)
        {
            return;
        }

        var bar = world.ActionBar;
        // A key number beyond the bar's length uses the default slot value instead of indexing
        // past the end.
        var slot = timing.Key > bar.Count ? default : bar[timing.Key - 1];
        var now = world.AbilityClock;
        // Either the global cooldown or the slot's own cooldown counts as the sweep. It is stamped
        // on the first frame one is seen running, and later frames do not move it.
        if (!timing.SweepAt.HasValue && (world.GlobalCooldown.IsRunning(now) || slot.Cooldown.IsRunning(now)))
        {
            timing = timing with { SweepAt = _clock };
        }

        // The answer is the first frame the key is seen up, which can be the very next Update
        // after a quick tap.
        if (!timing.AnswerAt.HasValue && !slot.Pressed)
        {
            timing = timing with { AnswerAt = _clock };
        }

        // PressTiming is a readonly struct and `with` makes a new value, so the updated copy is
        // stored back.
        _timing = timing;
        // Once answered, the timing is recorded and nothing is waited on. A press with no sweep
        // seen keeps SweepAt empty and TimingTexts prints "none". Pressed at 1.000 s with the
        // sweep at 1.050 s reads "sweep after 50 ms".
        if (timing.AnswerAt.HasValue)
        {
            _timings.Add(timing);
            if (_timings.Count > TimingsKept)
            {
                _timings.RemoveAt(0);
            }

            _timing = null;
        }
    }

    /// <summary>
    /// XpToNext of zero or less is treated as the top level. N0 adds group separators, e.g. "12,500
    /// / 40,000 XP".
    /// </summary>
    public static string XpText(CharacterSheet sheet) => sheet.XpToNext > 0
        ? string.Create(CultureInfo.InvariantCulture, $"Level {sheet.Level}   {sheet.Xp:N0} / {sheet.XpToNext:N0} XP")
        : string.Create(CultureInfo.InvariantCulture, $"Level {sheet.Level} (max)");

    /// <summary>
    /// 300 of 1200 gives 0.25. The value is clamped to 0..1, and a sheet with nothing left to earn
    /// shows a full bar.
    /// </summary>
    public static float XpFraction(CharacterSheet sheet) =>
        sheet.XpToNext > 0 ? Math.Clamp((float)sheet.Xp / sheet.XpToNext, 0f, 1f) : 1f;

    /// <summary>
    /// The colour a level difficulty is shown in.
    /// </summary>
    public static HudColor ColorOf(LevelDifficulty difficulty) => difficulty switch
    {
        LevelDifficulty.Gray => Gray,
        LevelDifficulty.Orange => Orange,
        LevelDifficulty.Red => Red,
        _ => White
    };

    /// <summary>An entity's shown name: its own, else "You" for the player and "Player" for anyone else.</summary>
    public static string NameOf(EntityView e, int? localPlayerId) =>
        e.Name ?? (e.Id == localPlayerId ? "You" : "Player");

    /// <summary>The colour an entity's name is drawn in: red for a duel opponent, else by relation, companion or difficulty.</summary>
    public static HudColor NameColor(IWorld world, EntityView e)
    {
        ArgumentNullException.ThrowIfNull(world);
        // A duel opponent in the fighting phase is red whatever its faction.
        if (world.Duel is { Fighting: true } duel && duel.OpponentId == e.Id)
        {
            return Red;
        }

        // The relation colour comes next. ColorOf gives null for neutral and unlisted relations,
        // which fall through to the rules below.
        if (ColorOf(RelationOf(world, e)) is { } relationColor)
        {
            return relationColor;
        }

        // A companion with no relation colour is drawn friendly blue.
        if (e.IsCompanion)
        {
            return FriendlyBlue;
        }

        // Non-mobs with no relation colour stay white; only mobs are coloured by difficulty.
        return e.Kind != EntityKind.Mob ? White : ColorOf(world.DifficultyOf(e.Level));
    }

    /// <summary>
    /// Non-players show their level after two spaces, as in "name  5"; players show only their
    /// name.
    /// </summary>
    public static string HeadLabel(EntityView e, int? localPlayerId) => e.Kind != EntityKind.Player
        ? string.Create(CultureInfo.InvariantCulture, $"{NameOf(e, localPlayerId)}  {e.Level}")
        : NameOf(e, localPlayerId);

    /// <summary>
    /// Centres the text and floors each coordinate. A bar from 10 to 110 with text 33 wide gives
    /// (10 + 110 − 33) / 2 = 43.5, floored to 43.
    /// </summary>
    public static Vector2 CenteredText(Vector2 barMin, Vector2 barMax, Vector2 textSize) =>
        new(MathF.Floor((barMin.X + barMax.X - textSize.X) / 2), MathF.Floor((barMin.Y + barMax.Y - textSize.Y) / 2));

    /// <summary>The character window's read-only lines: the stat block plus the player's own attack numbers.</summary>
    public static IReadOnlyList<string> SheetLines(CharacterSheet s) =>
    [
        s.ClassName.Length > 0 ? $"{s.ClassName}, level {s.Level}" : $"Level {s.Level}",
        XpText(s),
        string.Create(CultureInfo.InvariantCulture, $"Brawn {s.Stats.Brawn}   Grace {s.Stats.Grace}   Heart {s.Stats.Heart}   Wits {s.Stats.Wits}"),
        string.Create(CultureInfo.InvariantCulture, $"Health {s.MaxHealth}"),
        string.Create(CultureInfo.InvariantCulture, $"Auto-attack {s.DamageMin}-{s.DamageMax} every {s.SwingTicks / 20f:0.0#} s"),
        string.Create(CultureInfo.InvariantCulture, $"Critical hits {s.CritTenths / 10f:0.0}%"),
        string.Create(CultureInfo.InvariantCulture, $"Guard {s.Guard} ({s.GuardTenths / 10f:0.0}% less damage from your level)")
    ];

    /// <summary>
    /// Null while no flash is running, so VisibleTexts adds nothing.
    /// </summary>
    public string? FlashText => FlashLevel is { } level ? string.Create(CultureInfo.InvariantCulture, $"Level {level}!") : null;

    /// <summary>The player's own name for the player frame.</summary>
    public string? OwnName { get; set; }

    /// <summary>
    /// The target frame: name, level (noting when it gives no XP), and health.
    /// </summary>
    public static IReadOnlyList<string> TargetLines(IWorld world, EntityView target)
    {
        ArgumentNullException.ThrowIfNull(world);
        // "(no XP)" appears only for mobs whose level the world rates gray.
        var noXp = target.Kind == EntityKind.Mob && world.DifficultyOf(target.Level) == LevelDifficulty.Gray;
        return
        [
            $"{NameOf(target, world.LocalPlayerId)}",
            string.Create(CultureInfo.InvariantCulture, $"Level {target.Level}{(noXp ? "  (no XP)" : string.Empty)}"),
            target.IsDead ? "Dead" : string.Create(CultureInfo.InvariantCulture, $"Health {target.Health} / {target.MaxHealth}")
        ];
    }

    /// <summary>The target panel's extra lines: target of target first, then the target's own auras.</summary>
    public static IReadOnlyList<string> TargetDetailLines(IWorld world, SimContent content)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(content);
        var lines = new List<string>();
        if (world.TargetOfTargetId is { } tot)
        {
            // Target of target reads "You" for the local player, the name when that entity is in
            // view, and "someone" otherwise.
            var otName = tot == world.LocalPlayerId ? "You" : world.Entities.FirstOrDefault(e => e.Id == tot) is { Id: > 0 } other ? NameOf(other, world.LocalPlayerId) : "someone";
            lines.Add($"Target: {otName}");
        }

        // With no target, 0 is the id passed to AuraText.
        var targetId = world.TargetId ?? 0;
        foreach (var a in world.TargetAuras)
        {
            // Caster names are looked up through EntityNameOf, which gives null for anyone out of
            // view.
            lines.Add(AuraText.Line(a, content, world.AbilityClock, id => EntityNameOf(world, id), targetId));
        }

        return lines;
    }

    /// <summary>
    /// Every buff and debuff on the player, in the same line format as the target's auras.
    /// </summary>
    public static IReadOnlyList<string> BuffLines(IWorld world, SimContent content)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Same aura format as the target panel, but against the local player's id, or 0 without
        // one.
        return world.OwnAuras.Select(a => AuraText.Line(a, content, world.AbilityClock, id => EntityNameOf(world, id), world.LocalPlayerId ?? 0)).ToArray();
    }

    public static string? EntityNameOf(IWorld world, int id) =>
        world.Entities.FirstOrDefault(e => e.Id == id) is { Id: > 0 } entity ? NameOf(entity, world.LocalPlayerId) : null;

    /// <summary>Every line the HUD shows this frame.</summary>
    public IReadOnlyList<string> VisibleTexts(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Sections are appended in a fixed order, and each is added only when its window, state
        // and data are present. Anything that needs names is skipped while Content is null.
        var lines = new List<string>();
        if (world.Sheet is { } sheet)
        {
            lines.Add(XpText(sheet));
            if (CharacterWindowOpen)
            {
                lines.AddRange(SheetLines(sheet));
            }
        }

        if (world.Inventory is { } bags && Content is { } bagContent)
        {
            if (CharacterWindowOpen)
            {
                lines.AddRange(EquipmentLines(bags, bagContent));
            }

            if (BagsWindowOpen)
            {
                lines.AddRange(BagLines(bags, bagContent));
            }
        }

        // The destroy question is shown whether or not the bags window is open.
        if (DestroyQuestion(world) is { } destroy)
        {
            lines.Add(destroy);
        }

        if (world.OpenLoot is { } loot && Content is { } lootContent)
        {
            lines.AddRange(LootLines(loot, lootContent));
        }

        if (world.OpenNpc is { } npc && Content is { } npcContent)
        {
            // The NPC's name and greeting come first, then vendor goods and trainer rows when the
            // world reports them for this NPC.
            lines.Add(npc.Npc.Name);
            lines.Add(npc.Npc.Greeting);
            if (world.Vendor is { } vendor)
            {
                lines.AddRange(VendorLines(vendor, npcContent));
            }

            if (world.Trainer is { } trainer)
            {
                lines.AddRange(TrainerLines(trainer, npcContent));
            }
        }

        if (SpellbookOpen)
        {
            lines.AddRange(SpellbookLines(world.Spellbook));
        }

        if (TalentsOpen && world.Talents is { } talents && Content is { } talentContent)
        {
            lines.AddRange(TalentLines(talents, talentContent, world.Resource?.Name));
        }

        if (PendingRespec && world.Talents is { } respecTalents)
        {
            lines.Add(RespecQuestion(respecTalents));
        }

        // All quest sections need content. The NPC's quest list is shown only while an NPC window
        // is open.
        if (Content is { } questContent)
        {
            if (world.OpenNpc != null)
            {
                lines.AddRange(NpcQuestLines(world, questContent).Select(l => "NPC quest: " + l));
            }

            lines.AddRange(QuestDialogLines(world));
            if (QuestLogOpen)
            {
                lines.AddRange(QuestLogLines(world, questContent));
            }

            lines.AddRange(TrackerLines(world));
            lines.AddRange(MarkerLines(world));
        }

        if (AbandonQuestion() is { } abandon)
        {
            lines.Add(abandon);
        }

        lines.AddRange(DeathLines(world));
        lines.AddRange(DuelLines(world));
        if (QuestMessage is { } questMessage)
        {
            lines.Add(questMessage);
        }

        if (NoticeText is { } notice)
        {
            lines.Add(notice);
        }

        // The player frame lines carry a prefix; nameplates and companion lines bring their own.
        lines.AddRange(PlayerFrameLines(world, OwnName).Select(l => "Player frame: " + l));
        lines.AddRange(NameplateLines(world));
        lines.AddRange(CompanionTexts(world));
        // Target lines appear only when the targeted entity is in view; its details also need
        // Content.
        if (world.TargetId is { } targetId && world.Entities.FirstOrDefault(e => e.Id == targetId) is { Id: > 0 } target)
        {
            lines.AddRange(TargetLines(world, target));
            if (TargetFlagText(target) is { } flag)
            {
                lines.Add("Target " + flag);
            }

            if (Content is { } targetContent)
            {
                lines.AddRange(TargetDetailLines(world, targetContent));
            }
        }

        if (Content is { } buffContent)
        {
            lines.AddRange(BuffLines(world, buffContent));
        }

        if (FlashText is { } flash)
        {
            lines.Add(flash);
        }

        if (world.Resource is { } resource)
        {
            lines.Add(ResourceText(resource));
        }

        if (OwnCast(world) is { } cast)
        {
            lines.Add("Cast: " + CastText(cast, Content));
        }

        // A target cast line needs the target in view and casting at this moment.
        if (world.TargetId is { } castTarget && world.Entities.FirstOrDefault(e => e.Id == castTarget) is { Id: > 0, IsCasting: true } casting)
        {
            lines.Add("Target cast: " + CastText(casting, Content));
        }

        // Every key line is judged against the world's ability clock, the same clock the cooldowns
        // are read with.
        var now = world.AbilityClock;
        foreach (var slot in world.ActionBar)
        {
            if (KeyText(slot, now, Keys) is { } keyText)
            {
                lines.Add(keyText);
            }
        }

        if (RefusalText is { } refusal)
        {
            lines.Add(refusal);
        }

        if (OptionsWindowOpen)
        {
            lines.Add(AutoTargetNextLabel + ": " + (AutoTargetNext ? "on" : "off"));
            lines.Add(AutoLootLabel + ": " + (AutoLoot ? "on" : "off"));
        }

        // Combat text is listed after everything else, one prefixed line per floating text.
        foreach (var text in CombatText.Texts)
        {
            lines.Add("Combat text: " + text.Text);
        }

        return lines;
    }

    public static string? RaiserName(IWorld world, DeathView death)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Returns the raiser's own Name, which can be null even when it is in view, since NameOf's
        // fallbacks are not used here.
        foreach (var e in world.Entities)
        {
            if (e.Id == death.RaiseFromId)
            {
                return e.Name;
            }
        }

        return null;
    }

    public static IReadOnlyList<string> DeathLines(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        if (world.Death is not { } death)
        {
            return Array.Empty<string>();
        }

        // The release line and the auto-return line are always the first two; a raise offer adds a
        // third.
        var lines = new List<string> { "Dead: " + DeathText.ReleaseButton(death), DeathText.AutoReturn(death) };
        if (death.RaiseOffered)
        {
            lines.Add("Raise offer: " + DeathText.Offer(RaiserName(world, death)));
        }

        return lines;
    }

    public static void Release(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Asks to release only while the death state allows it; otherwise the call does nothing.
        if (world.Death is { CanRelease: true })
        {
            world.ReleaseSpirit();
        }
    }

    public static void AnswerRaise(IWorld world, bool accept)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Sends an answer only while a raise is on offer, so a stale click after the offer ends
        // does nothing.
        if (world.Death is { RaiseOffered: true })
        {
            world.AnswerRaise(accept);
        }
    }

    public IReadOnlyList<string> ChatLines => _chat;

    public bool ChatTyping { get; private set; }

    public string ChatInput { get; set; } = string.Empty;

    /// <summary>
    /// Duel flags in view, kept by _duelFlags from the events UpdateDuels feeds it.
    /// </summary>
    public IReadOnlyList<DuelFlag> DuelFlagsInView => _duelFlags.Flags;

    public int? PlayerMenuFor { get; private set; }

    public Vector2 PlayerMenuAt { get; private set; }

    /// <summary>
    /// True only while _fightLeft is above zero, i.e. for FightFlashTime after the countdown ends.
    /// </summary>
    public bool FightFlash => _fightLeft > TimeSpan.Zero;

    public void OpenChat()
    {
        // Opening chat clears any earlier text, so each line starts empty.
        ChatTyping = true;
        ChatInput = string.Empty;
    }

    public void CancelChat()
    {
        ChatTyping = false;
        ChatInput = string.Empty;
    }

    /// <summary>Sends the typed line through the slash commands and shows any reply.</summary>
    public void SubmitChat(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        var text = ChatInput;
        // The input is taken and the box closed before the command runs, so a reply lands in chat
        // with the box already shut.
        CancelChat();
        var reply = SlashCommands.Run(world, text);
        if (reply != null)
        {
            AddChatLine(reply);
        }
    }

    public void AddChatLine(IWorld world, in ChatMessage message)
    {
        ArgumentNullException.ThrowIfNull(world);
        // A message without a speaker name gets one from PlayerName, which can still be null for a
        // player never seen this session.
        var named = message with { SpeakerName = message.SpeakerName ?? PlayerName(world, message.SpeakerId) };
        AddChatLine(ChatText.Line(ref named, world.LocalPlayerId));
    }

    public void AddChatLine(string line)
    {
        _chat.Add(line);
        // Drops the oldest line once the history passes ChatLinesKept, so it holds at most 50
        // lines.
        if (_chat.Count > ChatLinesKept)
        {
            _chat.RemoveAt(0);
        }
    }

    public void OpenPlayerMenu(int playerId, Vector2 at)
    {
        // Records who the menu is for and where it was opened. UpdateDuels closes it when that
        // player leaves view.
        PlayerMenuFor = playerId;
        PlayerMenuAt = at;
    }

    public void ClosePlayerMenu()
    {
        PlayerMenuFor = null;
    }

    public void ChallengeFromMenu(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // A challenge goes out only if a menu is open. The menu closes either way.
        if (PlayerMenuFor is { } player)
        {
            world.ChallengeToDuel(player);
        }

        ClosePlayerMenu();
    }

    public static void AnswerDuel(IWorld world, bool accept)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Answers only while a challenge to the player is waiting, so a late click after it lapses
        // does nothing.
        if (world.Duel is { ChallengeWaiting: true })
        {
            world.AnswerDuel(accept);
        }
    }

    public static void WithdrawChallenge(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Withdrawing yields the duel, but only while the player's own challenge is still awaiting
        // an answer.
        if (world.Duel is { WaitingForAnswer: true })
        {
            world.YieldDuel();
        }
    }

    /// <summary>A player's name: from the world while in view, else as last seen this session, else null.</summary>
    public string? PlayerName(IWorld world, int id)
    {
        ArgumentNullException.ThrowIfNull(world);
        foreach (var e in world.Entities)
        {
            if (e.Id == id)
            {
                return NameOf(e, world.LocalPlayerId);
            }
        }

        // Falls back to the name remembered by UpdateDuels. That lets chat and duel lines name
        // players who have left view.
        return _playerNames.TryGetValue(id, out var name) ? name : null;
    }

    public string PlayerMenuTitle(IWorld world) =>
        PlayerMenuFor is { } player ? PlayerName(world, player) ?? "Player" : string.Empty;

    public string? DuelQuestionText(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        if (world.Duel is not { } duel)
        {
            return null;
        }

        // A challenge to the player comes before the player's own outgoing wait.
        if (duel.ChallengeWaiting)
        {
            return DuelText.Offer(PlayerName(world, duel.OpponentId), duel);
        }

        return duel.WaitingForAnswer ? DuelText.Waiting(PlayerName(world, duel.OpponentId), duel) : null;
    }

    public string? DuelCountdownText(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // During the countdown the duel's own text is shown. After it, "Fight!" lasts as long as
        // FightFlash holds.
        if (world.Duel is { Phase: DuelPhase.Countdown } duel)
        {
            return DuelText.Countdown(duel);
        }

        return FightFlash ? "Fight!" : null;
    }

    public static string? DuelOutOfBoundsText(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Shown only while the duel reports the player out of bounds.
        return world.Duel is { OutOfBounds: true } duel ? DuelText.OutOfBounds(duel) : null;
    }

    /// <summary>Remembers player names, turns duel events and chat messages into chat lines, and runs the fight flash.</summary>
    private void UpdateDuels(IWorld world, TimeSpan elapsed)
    {
        // Refreshes the name cache from every player in view, so names outlive their entities
        // leaving the world view.
        foreach (var e in world.Entities)
        {
            if (e.Kind == EntityKind.Player)
            {
                _playerNames[e.Id] = NameOf(e, world.LocalPlayerId);
            }
        }

        // 0 stands for no local player. The CheatedDeath check also requires me > 0, so a missing
        // player never matches.
        var me = world.LocalPlayerId ?? 0;
        foreach (var worldEvent in world.Events)
        {
            var evt = worldEvent;
            // The same copy of the event goes to the flags and then to DuelText.Line. Any change
            // OnEvent makes through the reference is what the line is built from.
            _duelFlags.OnEvent(ref evt);
            var line = DuelText.Line(ref evt, me, id => PlayerName(world, id));
            if (line != null)
            {
                AddChatLine(line);
            }

            if (evt.Kind == SimEventKind.CheatedDeath && evt.TargetId == me && me > 0)
            {
                AddChatLine(CombatText.SparedChatLine(evt, Content));
            }
        }

        // The frame's chat messages follow the duel lines, so within one frame they land in chat
        // after them.
        foreach (var message in world.ChatMessages)
        {
            AddChatLine(world, in message);
        }

        var phase = world.Duel?.Phase ?? DuelPhase.None;
        // The flash restarts only on the frame the phase goes from Countdown to Fighting;
        // otherwise it counts down. One second later FightFlash turns false.
        _fightLeft = _lastDuelPhase == DuelPhase.Countdown && phase == DuelPhase.Fighting ? FightFlashTime : _fightLeft - elapsed;
        _lastDuelPhase = phase;
        // A menu for a player no longer in view closes on its own.
        if (PlayerMenuFor is { } menu && !world.Entities.Any(e => e.Id == menu))
        {
            ClosePlayerMenu();
        }
    }

    public IReadOnlyList<string> DuelLines(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        var lines = new List<string>();
        if (DuelQuestionText(world) is { } question)
        {
            lines.Add("Duel: " + question);
        }

        if (DuelCountdownText(world) is { } countdown)
        {
            // "Fight!" is shown bare, while countdown texts get a prefix.
            lines.Add(countdown == "Fight!" ? countdown : "Duel countdown: " + countdown);
        }

        if (DuelOutOfBoundsText(world) is { } outOfBounds)
        {
            lines.Add(outOfBounds);
        }

        // The duel status line needs the opponent's name, either in view or remembered.
        if (world.Duel is { } duel && PlayerName(world, duel.OpponentId) is { } opponent)
        {
            lines.Add($"Duel with {opponent}: {duel.Phase}");
        }

        if (PlayerMenuFor.HasValue)
        {
            lines.Add("Player menu: " + PlayerMenuTitle(world));
            lines.Add("Challenge to a duel");
        }

        if (ChatTyping)
        {
            lines.Add("Chat input: " + ChatInput);
        }

        // Shows the last ChatLinesListed lines: with 50 lines it skips 42 and shows 8, and with 5
        // it skips none.
        foreach (var line in _chat.Skip(Math.Max(0, _chat.Count - ChatLinesListed)))
        {
            lines.Add("Chat: " + line);
        }

        foreach (var flag in _duelFlags.Flags)
        {
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"Duel flag: {flag.Position.X:0.0}, {flag.Position.Z:0.0}"));
        }

        return lines;
    }

    private void ResetDuels()
    {
        // Closes chat typing and the player menu and clears history, flags and the fight flash. It
        // runs only from Reset.
        CancelChat();
        ClosePlayerMenu();
        _chat.Clear();
        _duelFlags.Clear();
        _lastDuelPhase = DuelPhase.None;
        _fightLeft = TimeSpan.Zero;
    }

    /// <summary>
    /// Neutral and unlisted relations give null, so callers fall back to their other colour rules.
    /// </summary>
    public static HudColor? ColorOf(FactionRelation relation) => relation switch
    {
        FactionRelation.Friendly => FriendlyBlue,
        FactionRelation.OpposingProtected => ProtectedViolet,
        FactionRelation.Hostile => HostileRed,
        _ => null
    };

    /// <summary>How the player stands toward an entity; the player is friendly to itself once it has a faction.</summary>
    public static FactionRelation RelationOf(IWorld world, EntityView e)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Anyone but the player is judged by FactionView from the realm type and the player's
        // faction.
        if (e.Id != world.LocalPlayerId)
        {
            return FactionView.RelationOf(world.RealmType, world.Faction, ref e);
        }

        // The player counts as neutral to itself until it has a non-zero faction.
        return world.Faction != 0 ? FactionRelation.Friendly : FactionRelation.Neutral;
    }

    /// <summary>Whether the target ring is drawn hostile.</summary>
    public static bool IsHostileRing(IWorld world, EntityView target)
    {
        ArgumentNullException.ThrowIfNull(world);
        // A fighting duel opponent gets the hostile ring whatever the relation.
        if (world.Duel is { Fighting: true } duel && duel.OpponentId == target.Id)
        {
            return true;
        }

        var relation = RelationOf(world, target);
        // Players are hostile only on a hostile relation. Mobs are hostile unless they are
        // companions or friendly, so neutral mobs count. Every other kind is never hostile.
        return target.Kind switch
        {
            EntityKind.Player => relation == FactionRelation.Hostile,
            EntityKind.Mob => !target.IsCompanion && relation != FactionRelation.Friendly,
            _ => false
        };
    }

    public static IReadOnlyList<string> PlayerFrameLines(IWorld world, string? name)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Without a local player in view the frame has no lines at all.
        if (world.LocalPlayerId is not { } me || world.Entities.FirstOrDefault(e => e.Id == me) is not { Id: > 0 } player)
        {
            return Array.Empty<string>();
        }

        var lines = new List<string>
        {
            string.IsNullOrEmpty(name) ? "You" : name,
            string.Create(CultureInfo.InvariantCulture, $"Level {player.Level}"),
            player.IsDead ? "Dead" : string.Create(CultureInfo.InvariantCulture, $"Health {player.Health} / {player.MaxHealth}")
        };
        // A PvP tooltip line is added only while the player is flagged.
        if (world.IsPvpFlagged)
        {
            lines.Add(FactionText.Tooltip(world.PvpToggle, world.PvpFlagTicksLeft));
        }

        return lines;
    }

    public static IEnumerable<string> NameplateLines(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        foreach (var e in world.Entities)
        {
            // The local player gets no nameplate of its own.
            if (e.Id == world.LocalPlayerId)
            {
                continue;
            }

            // Mobs without a faction get no nameplate unless they are companions.
            if (e.Kind == EntityKind.Player || (e.Kind == EntityKind.Mob && (e.Faction != 0 || e.IsCompanion)))
            {
                // Relations other than the three named ones read "neutral".
                var relation = RelationOf(world, e) switch
                {
                    FactionRelation.Friendly => "friendly",
                    FactionRelation.OpposingProtected => "protected",
                    FactionRelation.Hostile => "hostile",
                    _ => "neutral"
                };
                yield return "Nameplate: " + NameOf(e, world.LocalPlayerId) + ": " + relation;
            }
        }
    }

    /// <summary>
    /// Only a PvP-flagged player gets the flag text; mobs and NPCs never do.
    /// </summary>
    public static string? TargetFlagText(EntityView target) =>
        target.Kind != EntityKind.Player || !target.IsPvpFlagged ? null : "PvP flagged";

    public bool QuestLogOpen { get; private set; }

    public int? SelectedQuest { get; set; }

    /// <summary>
    /// Quest number awaiting abandon confirmation. ConfirmAbandon and CancelAbandon clear it.
    /// </summary>
    public int? PendingAbandon { get; private set; }

    public int? DialogQuest { get; private set; }

    public int? ChosenReward { get; private set; }

    public IReadOnlyList<int> Tracked => _tracked;

    /// <summary>
    /// Set to true whenever this class adds or removes a tracked quest. SetTracked does not set it,
    /// and nothing here sets it back to false.
    /// </summary>
    public bool TrackingChanged { get; set; }

    public string? QuestMessage { get; private set; }

    public void ToggleQuestLog()
    {
        QuestLogOpen = !QuestLogOpen;
    }

    public void AskAbandon(int quest)
    {
        PendingAbandon = quest;
    }

    public void CancelAbandon()
    {
        PendingAbandon = null;
    }

    public void ConfirmAbandon(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // The abandon is sent only if one is pending, and the question closes either way.
        if (PendingAbandon is { } quest)
        {
            world.AbandonQuest(quest);
        }

        PendingAbandon = null;
    }

    public string? AbandonQuestion() =>
        PendingAbandon is { } number && Content?.QuestByNumber(number) is { } quest ? "Abandon " + quest.Name + "?" : null;

    /// <summary>What abandoning the pending quest costs: its progress, and the quest items it takes from the bags.</summary>
    public string AbandonWarning()
    {
        if (PendingAbandon is not { } number || Content is not { } content || content.QuestByNumber(number) is not { } quest)
        {
            return string.Empty;
        }

        // Names every quest item QuestRules finds for this quest, so the warning lists what the
        // abandon would take.
        var items = QuestRules.QuestItemsOf(content, quest).Select(i => content.ItemByNumber(i).Name).ToArray();
        return items.Length != 0
            ? "Its progress is lost, and these leave your bags: " + string.Join(", ", items) + ". You can take it again from the quest giver."
            : "Its progress is lost. You can take it again from the quest giver.";
    }

    public void OpenQuestDialog(int quest)
    {
        DialogQuest = quest;
        // Opening a dialog clears any reward chosen for an earlier one.
        ChosenReward = null;
    }

    public void CloseQuestDialog()
    {
        DialogQuest = null;
        ChosenReward = null;
    }

    public void ChooseReward(int choice)
    {
        ChosenReward = choice;
    }

    public void AcceptDialogQuest(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        if (DialogQuest is { } quest)
        {
            // Only asks the world. UpdateQuests closes the dialog when the QuestAccepted event
            // comes back.
            world.AcceptQuest(quest);
        }
    }

    /// <summary>Hands in the dialog's quest; refuses while a reward must still be chosen.</summary>
    public bool CompleteDialogQuest(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        if (DialogQuest is not { } number || Content?.QuestByNumber(number) is not { } quest)
        {
            return false;
        }

        // A quest with reward choices is refused locally until one is picked. The refusal shows
        // like any other, using the shared refusal timer.
        if (quest.RewardChoices.Count > 0 && !ChosenReward.HasValue)
        {
            RefusalText = QuestText.Refusal(QuestFailure.ChooseReward);
            _refusalLeft = RefusalTime;
            return false;
        }

        // -1 is sent when no choice was made, which only happens for quests without reward
        // choices.
        world.CompleteQuest(number, ChosenReward ?? -1);
        return true;
    }

    public bool IsTracked(int quest) => _tracked.Contains(quest);

    /// <summary>Tracks or untracks a quest; false when the tracker is already full.</summary>
    public bool ToggleTrack(int quest)
    {
        // Removing succeeds even when the tracker is full, so a full tracker can still drop a
        // quest. Adding a sixth returns false and changes nothing.
        if (_tracked.Remove(quest))
        {
            TrackingChanged = true;
            return true;
        }

        if (_tracked.Count >= MaxTracked)
        {
            return false;
        }

        _tracked.Add(quest);
        TrackingChanged = true;
        return true;
    }

    /// <summary>The tracked quests by their content ids, for saving.</summary>
    public IReadOnlyList<string> TrackedIds()
    {
        if (Content is not { } content)
        {
            return Array.Empty<string>();
        }

        // Quests content no longer knows are dropped from the saved ids.
        return [.. _tracked.Select(q => content.QuestByNumber(q)?.Id).OfType<string>()];
    }

    /// <summary>Restores the tracked quests from saved content ids.</summary>
    public void SetTracked(IReadOnlyList<string>? ids)
    {
        // The list is cleared first. Without ids or content, the result is no tracked quests.
        _tracked.Clear();
        if (ids == null || Content is not { } content)
        {
            return;
        }

        foreach (var id in ids)
        {
            var number = content.QuestNumber(id);
            // Unknown ids, duplicates and anything past MaxTracked are skipped, so saved data
            // cannot overfill the tracker.
            if (number > 0 && !_tracked.Contains(number) && _tracked.Count < MaxTracked)
            {
                _tracked.Add(number);
            }
        }
    }

    private void UpdateQuests(IWorld world, TimeSpan elapsed)
    {
        if (world.LastQuestRefusal is { } refusal && refusal.Serial != _questRefusalSerial)
        {
            _questRefusalSerial = refusal.Serial;
            RefusalText = QuestText.Refusal(refusal.Reason);
            _refusalLeft = RefusalTime;
        }

        // The quest message timer counts down here, inside Update's frame, like the other timers.
        _questMessageLeft -= elapsed;
        if (_questMessageLeft <= TimeSpan.Zero)
        {
            QuestMessage = null;
        }

        // A dialog can only stay open while an NPC window is open.
        if (world.OpenNpc == null)
        {
            CloseQuestDialog();
        }

        var content = Content;
        foreach (var e in world.Events)
        {
            // Only events about the local player and quests known to content are handled.
            if (e.TargetId != world.LocalPlayerId || content?.QuestByNumber(e.Quest) is not { } quest)
            {
                continue;
            }

            switch (e.Kind)
            {
                case SimEventKind.QuestAccepted:
                    // An accepted quest is tracked automatically while there is room; a full
                    // tracker just shows the message.
                    if (!_tracked.Contains(e.Quest) && _tracked.Count < MaxTracked)
                    {
                        _tracked.Add(e.Quest);
                        TrackingChanged = true;
                    }

                    ShowQuestMessage("Quest accepted: " + quest.Name);
                    break;
                case SimEventKind.QuestCompleted:
                    ShowQuestMessage(quest.Name + " completed.");
                    Untrack(e.Quest);
                    break;
                case SimEventKind.QuestAbandoned:
                    ShowQuestMessage(quest.Name + " abandoned.");
                    Untrack(e.Quest);
                    break;
            }

            // Accepting or completing the quest the dialog shows closes the dialog. An abandon
            // leaves it open.
            if (e.Kind is SimEventKind.QuestAccepted or SimEventKind.QuestCompleted && e.Quest == DialogQuest)
            {
                CloseQuestDialog();
            }
        }

        if (content != null)
        {
            NoteProgress(world, content);
        }
    }

    private void Untrack(int quest)
    {
        if (_tracked.Remove(quest))
        {
            TrackingChanged = true;
        }

        // Clears the log's selection if it pointed at the quest just dropped.
        if (SelectedQuest == quest)
        {
            SelectedQuest = null;
        }
    }

    /// <summary>Shows each objective line that changed since the last frame, and a done message when the last one finishes.</summary>
    private void NoteProgress(IWorld world, SimContent content)
    {
        var log = world.QuestLog;
        foreach (var entry in log.Entries)
        {
            var quest = content.QuestByNumber(entry.Quest);
            if (quest == null)
            {
                continue;
            }

            var lines = QuestText.Objectives(content, quest, entry, world.Inventory).ToArray();
            // The first time a quest is seen, or when its line count changes, the lines are only
            // stored as a baseline and no message is shown.
            if (_lastProgress.TryGetValue(entry.Quest, out var before) && before.Length == lines.Length)
            {
                for (var i = 0; i < lines.Length; i++)
                {
                    // Lines are compared one by one by position. Each changed line becomes the
                    // quest message, and the last change wins.
                    if (lines[i] != before[i])
                    {
                        ShowQuestMessage(lines[i].Text);
                    }
                }

                // The done message shows only on the frame a quest goes from not-all-done to
                // all-done. A quest without objectives never triggers it.
                if (!before.All(o => o.Done) && lines.Length != 0 && lines.All(o => o.Done))
                {
                    ShowQuestMessage(QuestText.Done(quest));
                }
            }

            _lastProgress[entry.Quest] = lines;
        }

        // Entries for quests no longer in the log are dropped. If such a quest comes back later,
        // it starts from a new baseline.
        foreach (var gone in _lastProgress.Keys.Where(q => log.Find(q) == null).ToArray())
        {
            _lastProgress.Remove(gone);
        }
    }

    private void ShowQuestMessage(string text)
    {
        // Each message replaces the previous one and restarts the timer, so of several in one
        // frame only the last is seen.
        QuestMessage = text;
        _questMessageLeft = QuestMessageTime;
    }

    private void ResetQuests()
    {
        // Clears the quest log and dialog state, stored progress and the quest refusal serial. The
        // tracked list is not cleared.
        QuestLogOpen = false;
        SelectedQuest = null;
        PendingAbandon = null;
        CloseQuestDialog();
        _lastProgress.Clear();
        _questRefusalSerial = 0;
        QuestMessage = null;
        _questMessageLeft = TimeSpan.Zero;
    }

    public static IReadOnlyList<string> QuestLogLines(IWorld world, SimContent content)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(content);
        var log = world.QuestLog;
        var lines = new List<string>
        {
            string.Create(CultureInfo.InvariantCulture, $"Quest log: {log.Entries.Count}/{25}")
        };
        foreach (var entry in log.Entries)
        {
            var quest = content.QuestByNumber(entry.Quest);
            if (quest == null)
            {
                // Log entries for quests content does not know are skipped but still count in the
                // header.
                continue;
            }

            lines.Add("Quest: " + QuestTitle(content, quest, world.Inventory, entry));
            lines.AddRange(QuestText.Objectives(content, quest, entry, world.Inventory).Select(o => "  " + o.Text));
        }

        return lines;
    }

    public static string QuestTitle(SimContent content, QuestDef quest, InventoryView? inventory, QuestEntryView? entry)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(quest);
        // Reads like "[12] name (done)". There is no done mark without a log entry.
        var done = entry != null && QuestText.IsDone(content, entry, inventory) ? " (done)" : string.Empty;
        return string.Create(CultureInfo.InvariantCulture, $"[{quest.Level}] {quest.Name}{done}");
    }

    /// <summary>The quest tracker: each tracked quest with its objectives, or where to hand it in once done.</summary>
    public IReadOnlyList<string> TrackerLines(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        var lines = new List<string>();
        if (Content is not { } content)
        {
            return lines;
        }

        // Lists tracked quests in tracking order. Tracked quests missing from the log are skipped
        // but stay tracked.
        foreach (var number in _tracked)
        {
            var entry = world.QuestLog.Find(number);
            if (entry == null || content.QuestByNumber(number) is not { } quest)
            {
                continue;
            }

            lines.Add("Tracker: " + quest.Name);
            if (QuestText.IsDone(content, entry, world.Inventory))
            {
                // When content does not know the turn-in NPC, its raw id is shown instead.
                lines.Add("  Return to " + (content.FindNpc(quest.TurnInNpcId)?.Name ?? quest.TurnInNpcId));
            }
            else
            {
                lines.AddRange(QuestText.Objectives(content, quest, entry, world.Inventory).Select(o => "  " + o.Text));
            }
        }

        return lines;
    }

    public static IReadOnlyList<string> NpcQuestLines(IWorld world, SimContent content)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(content);
        // "!" marks available quests and "?" every other standing. A quest number content does not
        // know leaves the name empty.
        return [.. world.NpcQuests.Select(q => StandingGlyph(q.Standing) + " " + content.QuestByNumber(q.Quest)?.Name)];
    }

    public static IReadOnlyList<string> MarkerLines(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        var lines = new List<string>();
        foreach (var e in world.Entities)
        {
            // Only NPCs with a marker other than None get a line.
            if (e.Kind != EntityKind.Npc)
            {
                continue;
            }

            var marker = world.MarkerOf(e.Id);
            if (marker == QuestMarker.None)
            {
                continue;
            }

            var note = marker switch
            {
                QuestMarker.AvailableLow => " (far below your level)",
                QuestMarker.InProgress => " (in progress)",
                QuestMarker.ReadyToTurnIn => " (ready)",
                _ => string.Empty
            };
            lines.Add($"Quest mark: {e.Name}: {QuestText.MarkerGlyph(marker)}{note}");
        }

        return lines;
    }

    /// <summary>
    /// Both available standings share "!", so a low-level quest looks the same here as a normal
    /// one.
    /// </summary>
    public static string StandingGlyph(QuestStanding standing) =>
        standing is QuestStanding.Available or QuestStanding.AvailableLow ? "!" : "?";

    public QuestStanding? DialogStanding(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // The Quest > 0 pattern rejects a miss from FirstOrDefault. A dialog quest the open NPC
        // does not offer therefore has no standing.
        if (DialogQuest is { } quest && world.NpcQuests.FirstOrDefault(q => q.Quest == quest) is { Quest: > 0 } offered)
        {
            return offered.Standing;
        }

        return null;
    }

    /// <summary>The quest dialog: title, the text for where the quest stands, objectives and rewards.</summary>
    public IReadOnlyList<string> QuestDialogLines(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // The dialog shows only for a quest that content knows and that the open NPC offers.
        if (DialogQuest is not { } number || Content is not { } content || content.QuestByNumber(number) is not { } quest
            || DialogStanding(world) is not { } standing)
        {
            return Array.Empty<string>();
        }

        var lines = new List<string> { "Quest dialog: " + quest.Name };
        var entry = world.QuestLog.Find(number);
        // In-progress and ready quests get their own texts; available ones get the offer text.
        lines.Add(standing switch
        {
            QuestStanding.InProgress => quest.ProgressText,
            QuestStanding.Ready => quest.DoneText,
            _ => quest.OfferText
        });
        // The log entry can be null for a quest not yet taken; its objectives are then read
        // without progress.
        lines.AddRange(QuestText.Objectives(content, quest, entry, world.Inventory).Select(o => "  " + o.Text));
        lines.AddRange(RewardLines(world, content, quest));
        return lines;
    }

    public IReadOnlyList<string> RewardLines(IWorld world, SimContent content, QuestDef quest)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(quest);
        var lines = new List<string>();
        // Rewards are worked out for the player's level, with 1 used when the player is not in
        // view.
        var level = world.LocalPlayerId is { } self && world.Entities.FirstOrDefault(e => e.Id == self) is { Id: > 0 } player
            ? player.Level
            : 1;
        var rewards = QuestText.Rewards(content, quest, level);
        if (rewards.Length > 0)
        {
            lines.Add("Reward: " + rewards);
        }

        lines.AddRange(quest.RewardItems.Select(i => "Reward: " + ItemName(content, i)));
        for (var i = 0; i < quest.RewardChoices.Count; i++)
        {
            // The chosen mark needs an open dialog as well as a matching choice index.
            var chosen = ChosenReward == i && DialogQuest.HasValue ? " (chosen)" : string.Empty;
            lines.Add("Choose one: " + ItemName(content, quest.RewardChoices[i]) + chosen);
        }

        return lines;
    }

    private static string ItemName(SimContent content, QuestItemDef item) =>
        ItemText.StackName(content, new ItemStack(content.ItemNumber(item.ItemId), item.Count));

    public bool TalentsOpen { get; private set; }

    public void ToggleTalents()
    {
        TalentsOpen = !TalentsOpen;
    }

    public bool PendingRespec { get; private set; }

    public void AskRespec()
    {
        PendingRespec = true;
    }

    public void CancelRespec()
    {
        PendingRespec = false;
    }

    public void ConfirmRespec(IWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Talents are reset only if a reset was asked for, and the question closes either way.
        if (PendingRespec)
        {
            world.ResetTalents();
        }

        PendingRespec = false;
    }

    public static string RespecQuestion(TalentsView talents)
    {
        ArgumentNullException.ThrowIfNull(talents);
        // The question names a price only when the reset is not free and the price is non-zero.
        // Otherwise it says "free".
        return talents.RespecKind != TalentResetKind.Free && talents.RespecPrice != 0
            ? "Reset every talent point for " + ItemText.Money(talents.RespecPrice) + "?"
            : "Reset every talent point for free?";
    }

    /// <summary>The talent window: points left, then each path with its talents by tier.</summary>
    public static IReadOnlyList<string> TalentLines(TalentsView talents, SimContent content, string? resourceName)
    {
        ArgumentNullException.ThrowIfNull(talents);
        ArgumentNullException.ThrowIfNull(content);
        var lines = new List<string> { "Talents: " + TalentText.PointsLeft(talents.PointsLeft) };
        for (var p = 0; p < talents.Tree.Paths.Count; p++)
        {
            var path = talents.Tree.Paths[p];
            var spent = talents.SpentInPath(p);
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"Talent path {path.Name} ({spent} spent): {path.Description}"));
            // GroupBy keeps tiers in the order they first appear in the path's list, so tiers
            // follow the order in which the path's talents are listed.
            foreach (var tier in path.Talents.GroupBy(t => t.Tier))
            {
                // A locked tier gets a line naming what unlocks it, but its talents are still
                // listed below it.
                if (!talents.IsOpen(p, tier.Key))
                {
                    lines.Add("  " + TalentText.Locked(tier.Key, path.Name, spent));
                }

                foreach (var talent in tier)
                {
                    // Ranks are looked up through the tree's number for the talent's id.
                    var rank = talents.RankOf(talents.Tree.NumberOf(talent.Id));
                    lines.Add(string.Create(CultureInfo.InvariantCulture,
                        $"  {talent.Name} {rank}/{talent.MaxRank}: {TalentText.Current(content, talent, rank, resourceName)} {TalentText.Next(content, talent, rank, resourceName)}"));
                }
            }
        }

        return lines;
    }

    private void UpdateTalents(IWorld world)
    {
        if (world.LastTalentRefusal is { } refusal && refusal.Serial != _talentRefusalSerial)
        {
            _talentRefusalSerial = refusal.Serial;
            RefusalText = TalentText.Refusal(refusal.Reason);
            _refusalLeft = RefusalTime;
        }

        if (world.LastTalentReset is { } reset && reset.Serial != _talentResetSerial)
        {
            _talentResetSerial = reset.Serial;
            // Every new reset shows a notice. A reset caused by a changed talent tree also leaves
            // a line in chat.
            NoticeText = TalentText.Reset(reset.Kind);
            _noticeLeft = NoticeTime;
            if (reset.Kind == TalentResetKind.ContentChanged)
            {
                AddChatLine("Your talents were reset for free because the talent tree changed. Every point is yours to spend again.");
            }
        }

        // The respec question closes once no trainer is open.
        if (PendingRespec && world.Trainer == null)
        {
            PendingRespec = false;
        }
    }

    private void ResetTalentUi()
    {
        // Closes the talent window and question, and zeroes both serials so the next Update shows
        // anything the world still holds.
        TalentsOpen = false;
        PendingRespec = false;
        _talentRefusalSerial = 0;
        _talentResetSerial = 0;
    }
}
