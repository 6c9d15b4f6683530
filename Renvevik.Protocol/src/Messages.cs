using System;

namespace Renvevik.Protocol;

/// <summary>
/// What shape of world a server is running, so a client can read the text it receives and pick the thing it
/// renders as.
/// </summary>
public enum ServerKind : byte
{
    /// <summary>The shared realm: the world, the roads and its instances.</summary>
    Realm = 1,

    /// <summary>One party's copy of a dungeon module.</summary>
    Instance = 2,

    /// <summary>A contest: the ground the fight is fought on, and the board reading it off. No city to return
    /// to, no map to walk back through, and no vendors to buy from while it lasts.</summary>
    Battleground = 3,
}

/// <summary>
/// The protocol name and its wire version.
///
/// A join that carries a different version is turned away with the versions
/// named, because a world state one side reads differently from the other is
/// worse than no join at all. Add a message kind, change a layout, or change
/// what a field means: any of those is a new version.
/// </summary>
/// <remarks>
/// One number for the whole protocol, not one per message kind: every kind rides a client who is on
/// that exact version and are all rebuilt together.
/// </remarks>
public static class ProtocolVersion
{
    /// <summary>
    /// Client and server must match this exactly on join, or the join is refused with
    /// VersionMismatch. Any change to a message kind, layout or field meaning must raise it.
    /// </summary>
    public const ushort Current = 22;
}

/// <summary>
/// These bounds apply at decode, before any allocation or loop driven by a count read from the
/// packet. Raising one changes what a peer may send, so both sides have to agree.
/// </summary>
public static class WireLimits
{
    /// <summary>A client message has to fit a typical ethernet frame with room for
    /// IP and UDP headers, so it is never fragmented and one lost packet loses
    /// little.</summary>
    public const int MaxClientPacketBytes = 512;

    /// <summary>A server snapshot is as many visible entities as fit here. The
    /// remainder ride in the reliable event stream, so a busy fight trades some
    /// redundancy for a packet that always fits.</summary>
    public const int SnapshotBudgetBytes = 1000;

    /// <summary>
    /// The largest frame the realm cluster exchanges on its own sockets. This is a loopback network
    /// between containers, not the player edge, so the <see cref="MaxClientPacketBytes"/> constraint
    /// does not apply.
    /// </summary>
    public const int MaxRealmPacketBytes = 4096;

    /// <summary>How many fixed steps worth of inputs one batch carries. One UDP
    /// datagram can lose 1-3 % of the time, and without redundancy that is a
    /// dropped ability with nobody around to press it again.</summary>
    public const int InputsPerBatch = 4;

    /// <summary>Decode bound for a batch, so a hostile length field cannot make the
    /// server walk a long stream of junk fields after a short header.</summary>
    public const int MaxInputsPerBatch = 8;

    /// <summary>Decode bound for an event batch, sized to the ring a server keeps.</summary>
    public const int MaxEventsPerBatch = 128;

    /// <summary>Decode bound for an action batch, which carries few gestures and is
    /// redundant the same way input batches are.</summary>
    public const int MaxActionsPerBatch = 8;

    /// <summary>
    /// The per-character rate limit on gestures, in gestures per second; over it, gestures are dropped.
    /// </summary>
    public const double ActionsPerSecond = 10.0;

    /// <summary>The burst allowance above the refill rate: two seconds' worth.</summary>
    public const double ActionBurst = 20.0;

    /// <summary>How many ticks a queued gesture waits on a cooldown or a cast before the server
    /// drops it.</summary>
    public const int ActionWaitTicks = 10;

    /// <summary>A per-entity aura list stops at this many, trailing entries dropped, so the
    /// reliable buff stream keeps a bound independent of insane stacking.</summary>
    public const int MaxAurasSent = 16;

    /// <summary>Most names one name-resolution packet carries.</summary>
    public const int MaxNamesPerMessage = 32;

    /// <summary>The wire inventory is this many slots: the equipment slots, then the bag grid.</summary>
    public const int MaxInventorySlots = 126;

    /// <summary>Bound the wire enforces on a slot index.</summary>
    public const int MaxSlotIndex = 24;

    /// <summary>Decode bound for a reported stack: the largest stack any item carries, and so the
    /// bound both the wire and the server's state check enforce.</summary>
    public const int MaxItemCount = 1000;

    /// <summary>Decode bound for a loot listing, so a summed listing still fits the packet.</summary>
    public const int MaxLootItems = 64;

    /// <summary>Decode bound for a vendor listing.</summary>
    public const int MaxVendorEntries = 64;

    /// <summary>Decode bound for the buyback shelf: the twelve the sim remembers, and no more.</summary>
    public const int MaxBuybackEntries = 12;

    /// <summary>Decode bound for a read spellbook, so a hostile count cannot walk a long run.
    /// Raising the catalog past this is a version bump.</summary>
    public const int MaxAbilities = 1024;

    /// <summary>One quest's objectives on the wire, so a long quest reads whole.</summary>
    public const int MaxQuestObjectives = 8;

    /// <summary>Most completed quests one message carries.</summary>
    public const int MaxCompletedPerMessage = 512;

    /// <summary>Decode bound for learned talents.</summary>
    public const int MaxTalents = 64;

    /// <summary>Most characters one say message carries.</summary>
    public const int MaxSayCharacters = 120;

    /// <summary>The widest chat line the wire carries.</summary>
    public const int MaxChatLineCharacters = 240;

    /// <summary>The widest GM command chat line.</summary>
    public const int MaxGmCommandCharacters = 240;
}

/// <summary>
/// Each value is the byte that identifies a message on the wire. Renumbering or reusing a value
/// breaks every peer on this version, so new kinds take new numbers along with a version bump.
/// </summary>
public enum MessageType : byte
{
    Welcome = 1,
    InputBatch = 2,
    Snapshot = 3,
    EventBatch = 4,

    /// <summary>The reliable own-stats update, sent on spawn, on level-up and when an item is used.</summary>
    CharacterSheet = 5,

    /// <summary>The reliable ability gestures, stamped with the step that consumes them.</summary>
    ActionBatch = 6,

    /// <summary>The reliable wire inventory: every slot and its count, sent when a character's
    /// state becomes current at spawn and after each change to one.</summary>
    InventoryState = 7,

    /// <summary>The resolution for the unknown ids a snapshot or event carried, sent on first
    /// sight and re-sent if asked again.</summary>
    EntityNames = 8,

    /// <summary>What choosing a corpse offers: its contents as a window the player steps through.
    /// Sent when a loot action succeeds, once per window, and a new one replaces it.</summary>
    LootWindow = 9,

    /// <summary>What talking to a vendor offers: its wares with the prices it charges for them,
    /// sent when a talk action finds one, once per window.</summary>
    VendorWindow = 10,

    /// <summary>The player's quests: every quest offered, the active quests' progress and the
    /// ones behind them. A new one replaces it.</summary>
    QuestLog = 11,

    /// <summary>What a player says aloud: client to server only, sent when the player presses
    /// send. The broadcast that answers it is <see cref="ChatLine"/>, which the player hears back
    /// like everyone else.</summary>
    Say = 12,

    /// <summary>A speech line, server to client only: one speaker's words within earshot.</summary>
    ChatLine = 13,

    /// <summary>A GM command: client to server only (gated at the server). Mirrors
    /// <see cref="Say"/>; no server message of this type.</summary>
    GmCommand = 14,
}

/// <summary>The gesture an action in an action batch carries.</summary>
public enum ActionKind : byte
{
    /// <summary>
    /// Values are wire bytes starting at 1, and 0 is not assigned to any gesture. New kinds go at
    /// the end. Changing an existing value is a protocol version change.
    /// </summary>
    UseAbility = 1,
    MoveItem = 2,
    DestroyItem = 3,
    OpenLoot = 4,
    TakeLoot = 5,
    TakeAllLoot = 6,
    TalkToNpc = 7,
    Buy = 8,
    Sell = 9,
    Buyback = 10,
    Learn = 11,
    AcceptQuest = 12,
    CompleteQuest = 13,
    AbandonQuest = 14,
    ReleaseSpirit = 15,
    AnswerRaise = 16,
    SpendTalent = 17,
    ResetTalents = 18,
    ChallengeDuel = 19,
    AnswerDuel = 20,
    YieldDuel = 21,
    SetPvp = 22,
}

/// <summary>Per-entity state bits carried in a snapshot.</summary>
[Flags]
public enum EntityFlags : byte
{
    /// <summary>
    /// These bits fill one byte per entity in the snapshot. All eight are now used by PvpFlagged,
    /// so another flag needs a wider type, a layout change and a version bump.
    /// </summary>
    None = 0,
    Dead = 1 << 0,
    Grounded = 1 << 1,
    AutoAttacking = 1 << 2,

    /// <summary>The jump input still held: observers replay it as mid-air steering.</summary>
    JumpHeld = 1 << 3,

    /// <summary>
    /// Each flag is a single bit, so several can be set at once, such as Dead with InCombat. Test
    /// them with a bitwise AND, not equality.
    /// </summary>
    Stunned = 1 << 4,

    /// <summary>In combat.</summary>
    InCombat = 1 << 5,

    /// <summary>Moved by a charge or other forced motion rather than by the player's own input.</summary>
    InForcedMotion = 1 << 6,

    /// <summary>Flagged for player-versus-player combat.</summary>
    PvpFlagged = 1 << 7,
}

/// <summary>
/// Why the other end is going away, so the launcher and their player can show
/// something better than a closed connection.
/// </summary>
public enum NoticeReason : byte
{
    /// <summary>Including a reason byte the client does not know, which shows as unknown too.</summary>
    Unknown = 0,

    /// <summary>The client's and the server's protocol versions differ.</summary>
    VersionMismatch = 1,

    /// <summary>Their content hashes (world identity) differ: the release runs a different world
    /// than this server serves.</summary>
    ContentMismatch = 2,

    /// <summary>Their channel's account service kind does not match the realm serving them: a dev
    /// ticket against an official realm, or the opposite.</summary>
    DevTicketsOff = 3,

    /// <summary>A character name that is not letters, the wrong case, or the wrong length.</summary>
    BadName = 4,

    /// <summary>Somebody on this world already has that name.</summary>
    NameInUse = 5,

    /// <summary>The server has no room for another character.</summary>
    RealmFull = 6,

    /// <summary>The realm has turned too many recent joins away and is holding new ones off
    /// until that passes; the launcher backs off before asking again.</summary>
    TooManyAttempts = 7,

    /// <summary>The first datagram was not a well-formed join message of a known type.</summary>
    BadHandshake = 8,

    /// <summary>The join ticket did not decode or did not verify against the realm's key.</summary>
    TicketRefused = 9,

    /// <summary>The account has no such character on this realm.</summary>
    CharacterUnavailable = 10,

    /// <summary>The realm account service has banned or suspended this account.
    /// Distinct from <see cref="VersionMismatch"/> and <see cref="ContentMismatch"/>, which are compatibility checks.</summary>
    AccountBanned = 11,

    /// <summary>The realm is up but not taking joins right now. Distinct from <see cref="ShuttingDown"/>,
    /// which tears the session down.</summary>
    RealmNotAccepting = 12,

    /// <summary>The join ticket is valid but names a different server than the one being asked:
    /// a redirect aimed at one world replayed at another, which a shared secret alone would have
    /// passed.</summary>
    TicketForAnotherServer = 13,

    /// <summary>The server is finishing up and no longer taking players: a clean restart, so
    /// a launcher may retry rather than treat this as a rejection.</summary>
    ShuttingDown = 20,

    /// <summary>Sending faster than any honest client does.</summary>
    TooManyMessages = 21,

    /// <summary>A packet that decoded as nothing the server could act on.</summary>
    MalformedData = 22,

    /// <summary>This character logged in again from elsewhere: the newer connection owns
    /// the character, and every gesture of this one is refused.</summary>
    LoggedInElsewhere = 23,

    /// <summary>Removed by the server for cause.</summary>
    Kicked = 24,
}
