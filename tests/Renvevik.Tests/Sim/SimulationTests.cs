/*
 * Builds a small SimContent by hand: one player, one boar spawned near the player spawn, and a
 * loot table for it. It then steps a Simulation with quantized inputs to check movement, combat
 * through to death and loot, and that the same seed with the same inputs gives the same state
 * hash.
 */
using System.Numerics;
using Renvevik.Sim;

namespace Renvevik.Tests.Sim;

/// <summary>The Simulation's own rules that the in-world jobs rest on, on a small content built here.</summary>
public class SimulationTests
{
    private static SimContent Content(int mobHealth = 30)
    {
        var player = new PlayerDef("player", 7f, "meadow", new CombatStats(100, 5f, 20, 40, 40, 0),
            JumpStats.FromHeight(1.6f, 20f, 0.5f));
        var mob = new MobDef("boar", "Boar", 3f, 0f, 40f, new CombatStats(mobHealth, 2f, 40, 1, 1, 600))
        {
            LootTableId = "boar-drops",
        };
        // The boar spawns 2 units along X from the player spawn at (50, 50), close enough to fight
        // without moving.
        var zone = new ZoneDef("meadow", "Meadow", 200f, 200f, new GroundPoint(50f, 50f),
            [new MobSpawnDef("boar", new GroundPoint(52f, 50f))]);
        // The loot table's money bounds are both 5, which is why the kill test expects exactly 5.
        return new SimContent(player, zone, [mob])
        {
            Items = [new ItemDef("tusk", "Tusk", ItemQuality.Common, ItemKind.Junk) { BuyPrice = 20 }],
            LootTables = [new LootTableDef("boar-drops", 5, 5, [new LootEntryDef("tusk", 10000, 1, 1)], [])],
        };
    }

    /// <summary>
    /// One angle gives both the quantized move direction and the quantized facing.
    /// </summary>
    private static SimInput Input(int id, uint sequence, InputFlags flags, float facing = 0f, int target = 0)
        => new(id, sequence, InputQuantizer.QuantizeMoveDir(facing), InputQuantizer.QuantizeFacing(facing), flags, target);

    [Fact]
    public void InputMovesThePlayer()
    {
        var sim = new Simulation(1, Content());
        var id = sim.SpawnPlayer();
        var start = sim.GetEntity(id).Position;
        // Twenty steps of moving input must carry the player more than 5 units from its start.
        for (uint i = 1; i <= 20; i++) sim.Step([Input(id, i, InputFlags.Moving)]);
        Assert.True(Vector3.Distance(start, sim.GetEntity(id).Position) > 5f);
    }

    [Fact]
    public void AutoAttackKillsTheMobAndTheKillDropsLoot()
    {
        var sim = new Simulation(7, Content());
        var id = sim.SpawnPlayer();
        // SpawnEntityId(0) gives the entity id of the zone's first mob spawn, the boar.
        var mob = sim.SpawnEntityId(0);
        // With the boar 2 units along +X and none along Z, Atan2(2, 0) gives π/2, facing the
        // player toward it.
        var facing = Facing(sim.GetEntity(id).Position, sim.GetEntity(mob).Position);
        var died = false;
        for (uint i = 1; i <= 200 && !died; i++)
        {
            sim.Step([Input(id, i, InputFlags.AutoAttack, facing, mob)]);
            died = sim.Events.Any(e => e.Kind == SimEventKind.Died && e.TargetId == mob);
        }
        Assert.True(died);
        Assert.True(sim.GetEntity(mob).IsDead);
        sim.Step([Input(id, 300, InputFlags.None)]);
        Assert.True(sim.TryGetLoot(mob, id, out var loot));
        Assert.Equal(5, loot.Money);
    }

    [Fact]
    public void SameSeedSameInputsGiveTheSameState()
    {
        ulong Run()
        {
            var sim = new Simulation(42, Content());
            var id = sim.SpawnPlayer();
            // Both runs use seed 42 and the same 40 inputs, so a hash difference would mean state
            // that does not follow from seed and input alone.
            for (uint i = 1; i <= 40; i++) sim.Step([Input(id, i, InputFlags.AutoAttack, 1.5f, sim.SpawnEntityId(0))]);
            return sim.ComputeStateHash();
        }
        Assert.Equal(Run(), Run());
    }

    /// <summary>
    /// X comes first and Z second, so 0 faces +Z and π/2 faces +X.
    /// </summary>
    private static float Facing(Vector3 from, Vector3 to) => MathF.Atan2(to.X - from.X, to.Z - from.Z);
}
