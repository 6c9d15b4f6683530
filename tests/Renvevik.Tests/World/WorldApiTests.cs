/*
 * Tests the HUD-facing helpers: parsing and running slash commands against a local world built
 * with LocalWorldTests' helpers (imported by using static), cycling targets, picking a new target
 * after a kill, placing duel flags from simulation events, and trackers that keep only events
 * addressed to the local player. Most cases use hand-built EntityView and SimEvent values. The
 * duel case steps a real Simulation and feeds its events to DuelFlags.
 */
using System.Numerics;
using Renvevik.Content;
using Renvevik.Sim;
using Renvevik.WorldApi;
using static Renvevik.Tests.World.LocalWorldTests;

namespace Renvevik.Tests.World;

/// <summary>The rules of 005 that the HUD reads, through the real types.</summary>
public class WorldApiTests
{
    [Fact]
    public void SlashCommandsParseAndRunAgainstTheWorld()
    {
        // Plain text parses as Say. Command names match regardless of case, so /Y is Yell. /kick
        // maps to Gm, and blank input is None.
        Assert.Equal(SlashCommand.Say, SlashCommands.Parse("hello there"));
        Assert.Equal(SlashCommand.Yell, SlashCommands.Parse("/Y over here"));
        Assert.Equal(SlashCommand.Gm, SlashCommands.Parse("/kick Ash"));
        Assert.Equal(SlashCommand.None, SlashCommands.Parse("   "));

        var world = NewWorld();
        Run(world, 5);
        // Run returns null when the line is accepted and an error string when it is not. After
        // five more steps, the chat list holds only the two accepted lines, in the order they were
        // sent.
        Assert.Equal(SlashCommands.NoTarget, SlashCommands.Run(world, "/duel"));
        Assert.Equal(SlashCommands.Unknown, SlashCommands.Run(world, "/dance"));
        Assert.Null(SlashCommands.Run(world, "/y Boars!"));
        Assert.Null(SlashCommands.Run(world, "hello"));
        // 121 characters is over the chat limit and is refused before it reaches the world.
        Assert.Equal(ChatText.TooLong, SlashCommands.Run(world, new string('a', 121)));
        Run(world, 5);
        Assert.Equal([(ChatKind.Yell, "Boars!"), (ChatKind.Say, "hello")], world.ChatMessages.Select(m => (m.Kind, m.Text)));
    }

    [Fact]
    public void TargetCyclerGoesNearestFirstAndWrapsSkippingTheDead()
    {
        // Entities lie on the x axis, so distance from entity 1 at 0 is just x: dead mob 4 at 1,
        // player 6 at 2, mob 3 at 3, mob 2 at 8, mob 5 at 50.
        static EntityView At(int id, EntityKind kind, float x, bool dead = false)
            => new(id, kind, new Vector3(x, 0, 0), 0, 10, 10, dead);
        EntityView[] entities =
        [
            At(1, EntityKind.Player, 0), At(2, EntityKind.Mob, 8), At(3, EntityKind.Mob, 3), At(4, EntityKind.Mob, 1, dead: true),
            At(5, EntityKind.Mob, 50), At(6, EntityKind.Player, 2),
        ];
        // With no target the nearest live mob, 3, is chosen; after 3 comes 2, and after 2 it wraps
        // back to 3. Mob 5 at distance 50 is never offered. Player 6 is reached only through
        // NextFriendly, and an unknown self id gives null.
        Assert.Equal(3, TargetCycler.Next(entities, 1, null));
        Assert.Equal(2, TargetCycler.Next(entities, 1, 3));
        Assert.Equal(3, TargetCycler.Next(entities, 1, 2));
        Assert.Equal(6, TargetCycler.NextFriendly(entities, 1, null));
        Assert.Null(TargetCycler.Next(entities, 99, null));
    }

    [Fact]
    public void WhenTheTargetDiesOnlyAMobThatHitThePlayerIsOffered()
    {
        EntityView[] entities =
        [
            new(1, EntityKind.Player, Vector3.Zero, 0, 10, 10, false), new(2, EntityKind.Player, new Vector3(2, 0, 0), 0, 10, 10, false),
            new(3, EntityKind.Mob, new Vector3(9, 0, 0), 0, 10, 10, false), new(4, EntityKind.Mob, new Vector3(1, 0, 0), 0, 0, 10, true),
        ];
        // Player 2 and mob 3 both appear in Hit events involving entity 1 before target 4 dies.
        // Only mob 3 is expected back, even though player 2 is nearer.
        SimEvent[] hitsThenTheTargetDies =
        [
            new(1, SimEventKind.Hit, 2, 1, 5), new(1, SimEventKind.Hit, 3, 1, 5), new(1, SimEventKind.Died, 1, 4),
        ];
        Assert.Equal(3, new AttackerTracker().Update(hitsThenTheTargetDies, 1, 4, entities));
    }

    [Fact]
    public void AnAcceptedDuelRaisesOneFlagHalfwayBetweenThePlayers()
    {
        var sim = new Simulation(1, SimContentLoader.LoadFromFolder(TestContent.Root));
        int ash = sim.SpawnPlayer(), birch = sim.SpawnPlayer();
        var flags = new DuelFlags();
        void Step(SimCommand[] commands, SimAction[] actions)
        {
            sim.Step([], commands, actions);
            foreach (var e in sim.Events) flags.OnEvent(in e);
        }
        // The players are placed at (100, 100) and (104, 106), so the flag's expected midpoint is
        // (102, 103). Challenge and answer are separate steps, and only the answered challenge
        // yields a flag.
        Step([new TeleportCommand(ash, new GroundPoint(100f, 100f)), new TeleportCommand(birch, new GroundPoint(104f, 106f))], []);
        Step([], [new ChallengeDuelAction(ash, 1, birch)]);
        Step([], [new AnswerDuelAction(birch, 1, true)]);
        Assert.Equal(new DuelFlag(ash, birch, new GroundPoint(102f, 103f)), Assert.Single(flags.Flags));
    }

    [Fact]
    public void TrackersRecordWhatIsAddressedToThePlayerOnly()
    {
        var loot = new LootTracker();
        // Only events whose fourth argument is 7 belong to player 7, so corpse 41, addressed to 8,
        // is ignored. A BagsFull refusal returns the corpse id and keeps the corpse. A NoLoot
        // refusal removes it. The final Serial is 2 although that event came at tick 3, so Serial
        // is not the tick.
        loot.OnEvent(new SimEvent(1, SimEventKind.LootAvailable, 40, 7), 7);
        loot.OnEvent(new SimEvent(1, SimEventKind.LootAvailable, 41, 8), 7);
        Assert.Equal([40], loot.Corpses);
        Assert.Equal(40, loot.OnEvent(new SimEvent(2, SimEventKind.LootFailed, 40, 7, (int)LootFailure.BagsFull), 7));
        Assert.Equal(LootFailure.BagsFull, loot.LastRefusal?.Reason);
        loot.OnEvent(new SimEvent(3, SimEventKind.LootFailed, 40, 7, (int)LootFailure.NoLoot), 7);
        Assert.Empty(loot.Corpses);
        Assert.Equal(2, loot.LastRefusal?.Serial);

        var quests = new QuestTracker();
        // A failure addressed to 8 leaves LastRefusal null. The one addressed to 7 is recorded
        // with reason LogFull, quest 2 and 1.
        quests.OnEvent(new SimEvent(1, SimEventKind.QuestFailed, 3, 8, (int)QuestFailure.LogFull, Quest: 2), 7);
        Assert.Null(quests.LastRefusal);
        quests.OnEvent(new SimEvent(1, SimEventKind.QuestFailed, 3, 7, (int)QuestFailure.LogFull, Quest: 2), 7);
        Assert.Equal(new QuestRefusal(QuestFailure.LogFull, 2, 1), quests.LastRefusal);

        var talents = new TalentTracker();
        // With 0 as the local player, an event addressed to 7 is ignored. Once 7 is local, the
        // failure and the paid reset are each kept in their own slot.
        talents.OnEvent(new SimEvent(1, SimEventKind.TalentFailed, 0, 7, (int)TalentFailure.NoPoints), 0);
        Assert.Null(talents.LastRefusal);
        talents.OnEvent(new SimEvent(1, SimEventKind.TalentFailed, 0, 7, (int)TalentFailure.NoPoints), 7);
        talents.OnEvent(new SimEvent(2, SimEventKind.TalentsReset, 0, 7, (int)TalentResetKind.Paid), 7);
        Assert.Equal((TalentFailure.NoPoints, TalentResetKind.Paid), (talents.LastRefusal?.Reason, talents.LastReset?.Kind));
    }
}
