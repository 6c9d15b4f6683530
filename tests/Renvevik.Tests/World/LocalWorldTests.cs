/*
 * Plays the in-world jobs on a LocalWorld built from content/: moving, killing and looting, buying
 * and selling, training, questing, talents, abilities, a companion and death. Calls on the world
 * only ask for an action; each is followed by Run, so the world steps and its views, such as
 * Vendor, Inventory or LastNpcRefusal, show the answer. The helpers are shared with
 * HudAndEditorTests. Send with teleport, money, level and kill commands sets up states that would
 * otherwise take play to reach.
 */
using System.Numerics;
using Renvevik.Content;
using Renvevik.Sim;
using Renvevik.World.Local;
using Renvevik.WorldApi;

namespace Renvevik.Tests.World;

/// <summary>The in-world jobs on a LocalWorld over content/, built as Program builds it for offline play.</summary>
public class LocalWorldTests
{
    /// <summary>
    /// Loaded once for the class; every world here shares this content, and the helpers look up ids
    /// and numbers in it.
    /// </summary>
    private static readonly SimContent Content = SimContentLoader.LoadFromFolder(TestContent.Root);

    /// <summary>
    /// The vowblade class, oathbound faction and PvE realm the tests below rely on, for abilities
    /// such as cleave and call_hound on the bar.
    /// </summary>
    internal static LocalWorld NewWorld() => new(Content, 1, "vowblade", "oathbound", RealmType.PvE);

    /// <summary>Runs the world for about this many ticks, a frame of five ticks at a time.</summary>
    internal static void Run(LocalWorld world, int ticks)
    {
        // Each 250 ms Update counts as five ticks, so the loop rounds up: Run(world, 12) makes
        // three updates, i = 0, 5 and 10, which is fifteen ticks.
        for (var i = 0; i < ticks; i += 5) world.Update(TimeSpan.FromMilliseconds(250));
    }

    internal static EntityView Self(IWorld world) => world.Entities.Single(e => e.Id == world.LocalPlayerId);

    /// <summary>
    /// NPCs are found by the display name in their content entry, so two entities sharing that name
    /// would make Single throw.
    /// </summary>
    private static int NpcOf(IWorld world, string npcId) => world.Entities.Single(e => e.Name == Content.FindNpc(npcId)!.Name).Id;

    private static int ItemNumber(string id) => Content.ItemNumber(id);

    /// <summary>Puts the player beside a living boar and fights it with auto attack until it dies.</summary>
    internal static int KillABoar(LocalWorld world)
    {
        var me = world.LocalPlayerId!.Value;
        var boar = world.Entities.First(e => e.Kind == EntityKind.Mob && !e.IsCompanion && !e.IsDead);
        // The player is placed 1.5 units on the boar's -X side and then faces π/2, toward +X, so
        // the boar is in front within reach.
        world.Send(new TeleportCommand(me, new GroundPoint(boar.Position.X - 1.5f, boar.Position.Z)));
        Run(world, 5);
        world.SetMoveIntent(Vector2.Zero, MathF.PI / 2);
        world.SelectTarget(boar.Id);
        world.StartAutoAttack();
        // Up to 200 frames of five ticks; if the boar still lives after that, the assertion below
        // fails instead of looping forever.
        for (var i = 0; i < 200 && !world.Entities.Single(e => e.Id == boar.Id).IsDead; i++) Run(world, 5);
        Assert.True(world.Entities.Single(e => e.Id == boar.Id).IsDead);
        return boar.Id;
    }

    [Fact]
    public void InputMovesThePlayer()
    {
        var world = NewWorld();
        Run(world, 5);
        var start = Self(world).Position;
        world.SetMoveIntent(new Vector2(0, 1), 0f);
        Run(world, 20);
        Assert.True(Vector3.Distance(start, Self(world).Position) > 3f);
    }

    [Fact]
    public void KillingABoarLetsThePlayerLootItIntoTheBags()
    {
        var world = NewWorld();
        Run(world, 5);
        var corpse = KillABoar(world);
        Run(world, 5);
        Assert.Contains(corpse, world.LootableCorpses);
        world.OpenCorpse(corpse);
        Run(world, 5);
        Assert.NotNull(world.OpenLoot);
        world.TakeAllLoot(corpse);
        Run(world, 5);
        // Money is checked as a range because the boar's money drop is not fixed; the XP shows the
        // kill was credited.
        Assert.InRange(world.Inventory!.Money, 2, 6);
        Assert.True(world.Sheet!.Value.Xp > 0);
    }

    [Fact]
    public void TheVendorRefusesAnEmptyPurseThenSellsAndBuysBack()
    {
        var world = NewWorld();
        Run(world, 5);
        var me = world.LocalPlayerId!.Value;
        world.TalkTo(NpcOf(world, "trader"));
        Run(world, 5);
        // The vendor view is read after the TalkTo frame; Entry is the goods row that Buy takes.
        var vendor = world.Vendor!;
        var bread = vendor.Goods.Single(g => g.Item == ItemNumber("meadow_bread"));
        // A new player's purse cannot pay for bread, so this first buy is refused with
        // NotEnoughMoney.
        world.Buy(bread.Entry, 1);
        Run(world, 5);
        Assert.Equal(NpcFailure.NotEnoughMoney, world.LastNpcRefusal?.Reason);

        world.Send(new GiveMoneyCommand(me, 100));
        Run(world, 5);
        world.Buy(bread.Entry, 2);
        Run(world, 5);
        Assert.Equal(2, world.Inventory!.CountOf(bread.Item));
        // Two loaves cost 2 × Price; at a price of 10, for example, the purse falls from 100 to
        // 80.
        Assert.Equal(100 - 2 * bread.Price, world.Inventory.Money);

        // Finds the first backpack slot holding bread; one Sell empties the count, so both loaves
        // sit in a single stack.
        var slot = ItemSlot.Backpack(Enumerable.Range(0, world.Inventory.Backpack.Count)
            .First(i => world.Inventory.Backpack[i].Item == bread.Item));
        world.Sell(slot);
        Run(world, 5);
        Assert.Equal(0, world.Inventory!.CountOf(bread.Item));
        Assert.Single(world.Vendor!.Buyback);
        // Buyback row 0 is the stack just sold, and buying it back returns both loaves.
        world.BuyBack(0);
        Run(world, 5);
        Assert.Equal(2, world.Inventory!.CountOf(bread.Item));

        // Enough money that only bag space can stop the purchases; the loop buys vests until
        // BagsFull, and 200 caps it.
        world.Send(new GiveMoneyCommand(me, 100_000));
        var vest = world.Vendor!.Goods.Single(g => g.Item == ItemNumber("padded_vest"));
        for (var i = 0; i < 200 && world.LastNpcRefusal?.Reason != NpcFailure.BagsFull; i++)
        {
            world.Buy(vest.Entry, 1);
            Run(world, 5);
        }
        Assert.Equal(NpcFailure.BagsFull, world.LastNpcRefusal?.Reason);

        // From (150, 150) the trader is out of reach, and the buy is refused as TooFar.
        world.Send(new TeleportCommand(me, new GroundPoint(150, 150)));
        Run(world, 5);
        world.Buy(bread.Entry, 1);
        Run(world, 5);
        Assert.Equal(NpcFailure.TooFar, world.LastNpcRefusal?.Reason);
    }

    [Fact]
    public void TheTrainerTeachesAnAbilityForItsPrice()
    {
        var world = NewWorld();
        Run(world, 5);
        var me = world.LocalPlayerId!.Value;
        // Level 2 and 1000 money make iron_oath learnable at the mentor.
        world.Send(new SetLevelCommand(me, 2));
        world.Send(new GiveMoneyCommand(me, 1000));
        world.TalkTo(NpcOf(world, "mentor"));
        Run(world, 5);
        var oath = Content.AbilityNumber("iron_oath");
        var row = world.Trainer!.Rows.Single(r => r.Ability == oath);
        Assert.Equal(TrainingState.Learnable, row.State);
        world.Learn(oath, 1);
        Run(world, 5);
        Assert.Equal(TrainingState.Known, world.Trainer!.Rows.Single(r => r.Ability == oath).State);
        // The price is read from the row before learning and subtracted from the 1000 given.
        Assert.Equal(1000 - row.Price, world.Inventory!.Money);
    }

    [Fact]
    public void AKillQuestIsAcceptedProgressedAndCompleted()
    {
        var world = NewWorld();
        Run(world, 5);
        var warden = NpcOf(world, "warden");
        var cull = Content.QuestNumber("boar_cull");
        world.TalkTo(warden);
        Run(world, 5);
        Assert.Contains(world.NpcQuests, q => q.Quest == cull);
        world.AcceptQuest(cull);
        Run(world, 5);
        Assert.NotNull(world.QuestLog.Find(cull));

        // Three kills bring the first objective's count to 3; KillABoar picks the next living boar
        // each time.
        for (var i = 0; i < 3; i++) KillABoar(world);
        Assert.Equal(3, world.QuestLog.Find(cull)!.Counts[0]);

        // Back at the player spawn the warden can be reached again for the hand-in.
        world.Send(new TeleportCommand(world.LocalPlayerId!.Value, Content.Zone.PlayerSpawn));
        Run(world, 5);
        world.TalkTo(warden);
        Run(world, 5);
        world.CompleteQuest(cull, CompleteQuestAction.NoChoice);
        Run(world, 5);
        // A completed quest leaves the active log and is listed in Completed.
        Assert.Null(world.QuestLog.Find(cull));
        Assert.Contains(cull, world.QuestLog.Completed);
    }

    [Fact]
    public void ATalentPointIsSpentOnceTheLevelGrantsIt()
    {
        var world = NewWorld();
        Run(world, 5);
        var talent = world.Talents!.Tree.NumberOf("heavy_cleave");
        world.SpendTalent(talent);
        Run(world, 5);
        // At the starting level the spend is refused with NoPoints; after level 3 it succeeds and
        // Spent becomes 1.
        Assert.Equal(TalentFailure.NoPoints, world.LastTalentRefusal?.Reason);

        world.Send(new SetLevelCommand(world.LocalPlayerId!.Value, 3));
        Run(world, 5);
        world.SpendTalent(talent);
        Run(world, 5);
        Assert.Equal(1, world.Talents!.Spent);
    }

    [Fact]
    public void AbilitiesOnTheBarStrikeTheTargetAndSpendTheResource()
    {
        var world = NewWorld();
        Run(world, 5);
        var boar = world.Entities.First(e => e.Kind == EntityKind.Mob && !e.IsCompanion);
        world.Send(new TeleportCommand(world.LocalPlayerId!.Value, new GroundPoint(boar.Position.X - 1.5f, boar.Position.Z)));
        Run(world, 5);
        world.SetMoveIntent(Vector2.Zero, MathF.PI / 2);
        world.SelectTarget(boar.Id);
        // Abilities are used by action bar key, found from the slot whose Number is the ability's
        // content number.
        int KeyOf(string id) => world.ActionBar.Single(slot => slot.Number == Content.AbilityNumber(id)).Key;

        world.UseAbility(KeyOf("cleave"));
        Run(world, 5);
        Assert.True(world.Entities.Single(e => e.Id == boar.Id).Health < boar.MaxHealth);

        // The resource is read after cleave has resolved, so a lower value after searing_vow shows
        // that second ability's own spending.
        var resource = world.Resource!.Value.Value;
        Run(world, 30);
        world.UseAbility(KeyOf("searing_vow"));
        Run(world, 40);
        Assert.True(world.Resource!.Value.Value < resource);
    }

    [Fact]
    public void TheClassCallsItsCompanionFromTheActionBarAndSendsItAway()
    {
        var world = NewWorld();
        Run(world, 5);
        var key = world.ActionBar.Single(slot => slot.Number == Content.AbilityNumber("call_hound")).Key;
        world.UseAbility(key);
        Run(world, 10);
        Assert.NotNull(world.CompanionId);
        // A newly called companion starts in the Guarding stance.
        Assert.Equal(CompanionStance.Guarding, world.Stance);

        Run(world, 30);
        world.UseAbility(world.ActionBar.Single(slot => slot.Number == Content.AbilityNumber("dismiss_hound")).Key);
        Run(world, 10);
        Assert.Null(world.CompanionId);
    }

    [Fact]
    public void ADeadPlayerReleasesToTheSpiritPoint()
    {
        var world = NewWorld();
        Run(world, 5);
        world.Send(new KillCommand(world.LocalPlayerId!.Value));
        Run(world, 5);
        Assert.NotNull(world.Death);
        // Waits up to 100 frames for CanRelease, leaving the loop as soon as it turns true.
        for (var i = 0; i < 100 && world.Death is { CanRelease: false }; i++) Run(world, 5);
        // Release can be pressed while the automatic return is still to come.
        Assert.True(world.Death!.Value.AutoReturnTicksLeft > 0);
        world.ReleaseSpirit();
        Run(world, 10);
        Assert.Null(world.Death);
        // After release the player stands within 5 units of the zone's first spirit point,
        // compared on the ground plane only.
        var spirit = Content.Zone.SpiritPoints[0].Position;
        Assert.True(Vector2.Distance(new Vector2(spirit.X, spirit.Z), new Vector2(Self(world).Position.X, Self(world).Position.Z)) < 5f);
    }
}
