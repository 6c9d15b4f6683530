// A stand-in for the realm server (not the real one, which is not part of this project): it
// listens with LiteNetLib on 127.0.0.1:7777 (--port) and runs the project's own Simulation on
// content/ for everyone connected, as LocalWorld does for one player. The connect payload is read
// with Handshake: a wrong version or content hash is refused with the Protocol's Notice; a dev
// name (with its faction) or a join ticket from the login stand-in (TicketStore, unused and not
// expired) is let in, a ticket's character as the class the ticket names. What clients send goes
// into the simulation through WireMapping.ToSim, each player's inputs in order, one a tick; what
// it computes goes back in the Protocol's messages, built with WireMapping.ToWire and written
// with WireFormat.Write: to each player a snapshot of itself (with its auras and its duel), of
// the others, and of its target's target and auras; the events, where those addressed to one
// side of a duel go to that player only; the sheet, bags, quest log and open windows as they
// change. GM commands are refused. How many players it holds is written into the
// tickets folder, for the login stand-in's realm line.
// Start: dotnet run --project stubs/RealmServer [-- --port 7777 --content DIR --tickets DIR]
using System.Diagnostics;
using System.Net;
using LiteNetLib;
using Renvevik.Content;
using Renvevik.Protocol;
using Renvevik.Sim;
using Renvevik.Stubs;

const ushort Version = 22;
const string RealmName = "Dev Realm";
var port = TicketStore.IntSetting(args, "--port", 7777);
var contentRoot = TicketStore.Setting(args, "--content", ContentPaths.FindContentRoot(AppContext.BaseDirectory));
var tickets = new TicketStore(TicketStore.Setting(args, "--tickets", TicketStore.DefaultFolder));
var content = SimContentLoader.LoadFromFolder(contentRoot);
var hash = ContentHash.Compute(contentRoot);
var realm = new RealmStandIn(new Simulation(1, content, new WorldRules(RealmType.PvE, true)), tickets);
tickets.Players = 0;

var listener = new EventBasedNetListener();
var net = new NetManager(listener) { ChannelsCount = 2, IPv6Enabled = false, AutoRecycle = true, DisconnectTimeout = 10000 };

listener.ConnectionRequestEvent += request =>
{
    var payload = request.Data.GetRemainingBytes();
    void Refuse(NoticeReason reason, string message) => request.Reject(new Notice(Version, reason, message).ToBytes());
    if (!Handshake.TryReadHeader(payload, out var version)) { Refuse(NoticeReason.Unknown, "That is not a Renvevik client."); return; }
    if (version != Version) { Refuse(NoticeReason.VersionMismatch, $"This realm speaks version {Version}; update your client."); return; }
    if (!Handshake.TryReadHello(payload, out var hello, out var error)) { Refuse(NoticeReason.Unknown, "Bad hello: " + error); return; }
    if (hello!.ContentHash != hash) { Refuse(NoticeReason.ContentMismatch, "This realm runs other game data; run the same version as the realm."); return; }

    string name;
    string? faction, classId = null;
    if (hello.JoinTicket is not null)
    {
        if (tickets.Take(hello.JoinTicket, DateTimeOffset.UtcNow) is not { } taken)
        {
            Refuse(NoticeReason.Unknown, "The join ticket is unknown, used or expired; enter the world again.");
            return;
        }
        name = taken.Fields["name"] ?? "Player";
        faction = taken.Fields["faction"];
        classId = taken.Fields.GetValueOrDefault("class");
    }
    else if (!string.IsNullOrWhiteSpace(hello.DevName))
    {
        name = hello.DevName.Trim();
        faction = hello.DevFaction ?? content.FindFaction("oathbound")?.Id;
    }
    else
    {
        Refuse(NoticeReason.Unknown, "Join with a ticket from the login server, or a dev name.");
        return;
    }
    if (faction is not null && content.FindFaction(faction) is null) { Refuse(NoticeReason.Unknown, $"There is no faction '{faction}'."); return; }
    realm.Join(request.Accept(), name, faction, classId);
};
listener.NetworkReceiveEvent += (peer, reader, _, _) => realm.Receive(peer, reader.GetRemainingBytes());
listener.PeerDisconnectedEvent += (peer, _) => realm.Leave(peer);

if (!net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, port)) { Console.Error.WriteLine($"Port {port} is taken."); return 1; }
Console.WriteLine($"Realm stand-in on 127.0.0.1:{port}, content {hash[..12]}.");
var clock = Stopwatch.StartNew();
long ticks = 0;
while (true)
{
    net.PollEvents();
    if (clock.Elapsed >= TimeSpan.FromMilliseconds(50) * (ticks + 1))
    {
        realm.Tick();
        ticks++;
    }
    Thread.Sleep(2);
}

/// <summary>The simulation and the players on it, and what goes back to each of them.</summary>
internal sealed class RealmStandIn(Simulation sim, TicketStore tickets)
{
    private sealed class Player(NetPeer peer, int entityId, string name)
    {
        public NetPeer Peer { get; } = peer;
        public int EntityId { get; } = entityId;
        public string Name { get; } = name;
        public readonly Queue<(uint Sequence, SimInput Input)> Inputs = new();
        public readonly List<SimAction> Actions = [];
        public uint LastReceived, LastApplied;
        public int SheetVersion = -1, InventoryVersion = -2, QuestVersion = -1;
        public InventoryView? Inventory;
        public QuestLogView? QuestLog;
        public int OpenCorpse, OpenVendor;
        public byte[]? LastLoot, LastVendor;
    }

    private readonly Dictionary<int, Player> _players = [];
    private readonly List<EntitySnapshot> _entities = [];
    private readonly List<BuybackEntry> _buyback = [];
    private readonly List<AuraView> _auras = [];

    public void Join(NetPeer peer, string name, string? faction, string? classId)
    {
        // A character of a class enters as that class, as LocalWorld spawns one.
        var entityId = sim.SpawnPlayer(classId is null ? null
            : new PlayerRestore(sim.Content.Zone.Id, sim.Content.Zone.PlayerSpawn, 0f, int.MaxValue, false, classId), faction);
        var player = _players[peer.Id] = new Player(peer, entityId, name);
        // The login stand-in reads how full the realm is from the shared folder.
        tickets.Players = _players.Count;
        var body = sim.GetEntity(entityId);
        Send(player, MessageType.Welcome, new Welcome
        {
            EntityId = entityId, RealmName = "Dev Realm", Tick = sim.Tick, TickRate = Simulation.TickRate,
            CharacterName = name, Faction = (byte)body.Faction, ServerId = "dev", RealmType = sim.Rules.RealmType,
        });
        // Everyone learns everyone's name.
        var names = new WireEntityNames { Names = _players.Values.Select(p => new WireEntityName { Id = p.EntityId, Name = p.Name }).ToArray() };
        foreach (var each in _players.Values) Send(each, MessageType.EntityNames, names);
        Console.WriteLine($"{name} joined as entity {entityId}.");
    }

    public void Leave(NetPeer peer)
    {
        if (!_players.Remove(peer.Id, out var player)) return;
        sim.RemovePlayer(player.EntityId);
        tickets.Players = _players.Count;
        Console.WriteLine($"{player.Name} left.");
    }

    public void Receive(NetPeer peer, byte[] packet)
    {
        if (!_players.TryGetValue(peer.Id, out var player) || !WireFormat.TryPeekType(packet, out var type)) return;
        switch (type)
        {
            case MessageType.InputBatch when WireFormat.TryRead<InputBatch>(packet, type, WireLimits.MaxClientPacketBytes, out var batch, out _):
                foreach (var input in batch.Inputs.Where(i => i is not null && i.Sequence > player.LastReceived).OrderBy(i => i.Sequence))
                {
                    player.Inputs.Enqueue((input.Sequence, WireMapping.ToSim(input, player.EntityId)));
                    player.LastReceived = input.Sequence;
                }
                break;
            case MessageType.ActionBatch when WireFormat.TryRead<ActionBatch>(packet, type, WireLimits.MaxClientPacketBytes, out var actions, out _):
                foreach (var action in actions.Actions.Where(a => a is not null))
                {
                    try { player.Actions.Add(WireMapping.ToSim(action, player.EntityId)); }
                    catch (ArgumentException) { }
                }
                break;
            case MessageType.Say when WireFormat.TryRead<WireSay>(packet, type, WireLimits.MaxClientPacketBytes, out var say, out _):
                var text = FactionSpeech.Clean(say.Text ?? string.Empty);
                var kind = say.Yell ? ChatKind.Yell : ChatKind.Say;
                if (text.Length is 0 or > 120) break;
                var at = sim.GetEntity(player.EntityId).Position;
                foreach (var listener in _players.Values.Where(l =>
                             System.Numerics.Vector3.Distance(sim.GetEntity(l.EntityId).Position, at) <= FactionSpeech.RangeOf(kind)))
                    Send(listener, MessageType.ChatLine, new WireChatLine { SpeakerId = player.EntityId, Kind = kind, Text = text }, chat: true);
                break;
            case MessageType.GmCommand:
                Send(player, MessageType.ChatLine, new WireChatLine { Kind = ChatKind.System, Text = "GM commands are refused on this realm." }, chat: true);
                break;
        }
    }

    public void Tick()
    {
        // One input a tick of each player, the oldest not yet applied: the simulation keeps one
        // input per entity a step, so two in a tick would drop one.
        var inputs = new List<SimInput>();
        foreach (var player in _players.Values)
        {
            if (!player.Inputs.TryDequeue(out var next)) continue;
            inputs.Add(next.Input);
            player.LastApplied = next.Sequence;
        }
        var actions = _players.Values.SelectMany(p => p.Actions).ToArray();
        foreach (var player in _players.Values) player.Actions.Clear();
        sim.Step(inputs, [], actions);

        sim.CopyEntities(_entities);
        foreach (var player in _players.Values)
        {
            var self = sim.GetEntity(player.EntityId);
            var state = WireMapping.ToSelf(in self, 0);
            sim.CopyAuras(player.EntityId, _auras);
            state.Auras = WireMapping.ToWire(_auras, sim.Tick);
            if (sim.TryGetDuel(player.EntityId, out var duel)) state.Duel = WireMapping.ToWire(in duel, player.EntityId, sim.Tick);
            // The target's own target and auras, while the player has a target.
            TargetInfo? target = null;
            if (self.TargetId != 0 && sim.CopyAuras(self.TargetId, _auras))
                target = new TargetInfo { TargetOfTarget = sim.GetEntity(self.TargetId).TargetId, Auras = WireMapping.ToWire(_auras, sim.Tick) };
            Send(player, MessageType.Snapshot, new Snapshot
            {
                Tick = sim.Tick,
                LastAppliedSequence = player.LastApplied,
                Self = state,
                Target = target,
                Others = _entities.Where(e => e.Id != player.EntityId).Select(e => WireMapping.ToWire(in e,
                    e.MobId is { Length: > 0 } mob ? IndexOf(sim.Content.Mobs, m => m.Id == mob) : 0,
                    e.NpcId is { } npc ? sim.Content.NpcNumber(npc) : 0, sim.Tick)).ToArray(),
            }, sequenced: true);
            foreach (var e in sim.Events.Where(e => e.TargetId == player.EntityId))
            {
                if (e.Kind == SimEventKind.LootOpened) player.OpenCorpse = e.SourceId;
                if (e.Kind == SimEventKind.NpcTalked) player.OpenVendor = e.SourceId;
            }
            // The windows go before the events, so a client reading "loot opened" already holds the loot.
            SendState(player, self);
            var events = sim.Events.Where(e => !ForOneSide(in e) || e.TargetId == player.EntityId).Select(e => WireMapping.ToWire(in e)).ToArray();
            if (events.Length > 0) Send(player, MessageType.EventBatch, new EventBatch { Tick = sim.Tick, Events = events });
        }
    }

    // The character sheet, the bags, the quest log and the open loot and vendor windows, each when it changed.
    private void SendState(Player player, EntitySnapshot self)
    {
        int id = player.EntityId;
        if (self.SheetVersion != player.SheetVersion && sim.TryGetCharacterSheet(id, out var sheet))
        {
            player.SheetVersion = self.SheetVersion;
            var abilities = Enumerable.Range(1, sim.Content.Abilities.Count).Select(n => (byte)sim.KnownRank(id, n)).ToArray();
            Send(player, MessageType.CharacterSheet, WireMapping.ToWire(in sheet, abilities, sim.TalentRanksOf(id)?[1..]));
        }
        if (self.InventoryVersion != player.InventoryVersion && sim.TryGetInventory(id, out var bags))
        {
            player.InventoryVersion = self.InventoryVersion;
            Send(player, MessageType.InventoryState, WireMapping.ToWire(bags, player.Inventory));
            player.Inventory = bags;
        }
        if (self.QuestVersion != player.QuestVersion && sim.TryGetQuestLog(id, out var log))
        {
            player.QuestVersion = self.QuestVersion;
            foreach (var message in WireMapping.ToWire(log, player.QuestLog)) Send(player, MessageType.QuestLog, message);
            player.QuestLog = log;
        }
        if (player.OpenCorpse != 0 && sim.TryGetLoot(player.OpenCorpse, id, out var loot))
            SendIfChanged(player, MessageType.LootWindow, WireMapping.ToWire(loot), ref player.LastLoot);
        if (player.OpenVendor != 0)
        {
            sim.CopyBuyback(id, _buyback);
            SendIfChanged(player, MessageType.VendorWindow, WireMapping.ToWire(player.OpenVendor, _buyback), ref player.LastVendor);
        }
    }

    // A challenge and a decline are emitted once for each side of a duel, and a refusal for the
    // one refused; each is addressed to its TargetId and read by that player as its own.
    private static bool ForOneSide(in SimEvent e) =>
        e.Kind is SimEventKind.DuelChallenged or SimEventKind.DuelDeclined or SimEventKind.DuelRefused;

    private static int IndexOf<T>(IReadOnlyList<T> list, Func<T, bool> match)
    {
        for (int i = 0; i < list.Count; i++) if (match(list[i])) return i + 1;
        return 0;
    }

    private static void SendIfChanged<T>(Player player, MessageType type, T message, ref byte[]? last)
    {
        var packet = WireFormat.Write(type, message);
        if (last is not null && packet.AsSpan().SequenceEqual(last)) return;
        last = packet;
        player.Peer.Send(packet, 0, DeliveryMethod.ReliableOrdered);
    }

    private static void Send<T>(Player player, MessageType type, T message, bool sequenced = false, bool chat = false) =>
        player.Peer.Send(WireFormat.Write(type, message), chat ? (byte)1 : (byte)0,
            sequenced ? DeliveryMethod.Sequenced : DeliveryMethod.ReliableOrdered);
}
