/*
 * Checks HudController's vendor, refusal and hostility rules and EditorController's kill, content
 * edit and spawn-flag drag on a LocalWorld, reusing NewWorld and Run from LocalWorldTests. The
 * editor tests work on a TestContent.Copy, because saving writes the files back. They build the
 * LocalWorld from that same copy, so edits and reloads act on the content the session opened.
 */
using Renvevik.Client.Editor;
using Renvevik.Client.Hud;
using Renvevik.Content;
using Renvevik.Content.Editing;
using Renvevik.Sim;
using Renvevik.World.Local;
using Microsoft.Xna.Framework.Input;
using static Renvevik.Tests.World.LocalWorldTests;

namespace Renvevik.Tests.Client;

/// <summary>The HUD's and the editor's rules, through HudController and EditorController on a LocalWorld.</summary>
public class HudAndEditorTests
{
    [Fact]
    public void TheHudShowsTheVendorsGoodsAndARefusalInWords()
    {
        var world = NewWorld();
        // The HUD needs Content to turn the vendor's item numbers into names such as Meadow Bread.
        var hud = new HudController { Content = SimContentLoader.LoadFromFolder(TestContent.Root) };
        Run(world, 5);
        // Talking opens the vendor; the Run after it lets the world answer, so Vendor is filled.
        world.TalkTo(world.Entities.Single(e => e.Name == "Hella the Trader").Id);
        Run(world, 5);
        Assert.Contains(HudController.VendorLines(world.Vendor!, hud.Content), line => line.Contains("Meadow Bread"));

        // The starting purse cannot pay for entry 0, so the buy is refused; hud.Update picks that
        // refusal up from the world and puts it into words.
        world.Buy(0, 1);
        Run(world, 5);
        hud.Update(world, TimeSpan.FromMilliseconds(50));
        Assert.Equal("You don't have enough money.", hud.RefusalText);
    }

    [Fact]
    public void ABoarIsRingedHostileAndTheVendorIsNot()
    {
        var world = NewWorld();
        Run(world, 5);
        // The first mob that is not a companion is taken as the boar; the trader must not get the
        // hostile ring.
        var boar = world.Entities.First(e => e.Kind == EntityKind.Mob && !e.IsCompanion);
        Assert.True(HudController.IsHostileRing(world, boar));
        Assert.False(HudController.IsHostileRing(world, world.Entities.Single(e => e.Name == "Hella the Trader")));
    }

    [Fact]
    public void TheEditorKillsTheSelectedMobAndAppliesASavedEditToTheWorld()
    {
        var root = TestContent.Copy();
        var world = new LocalWorld(SimContentLoader.LoadFromFolder(root), 1, null, "oathbound");
        var editor = new EditorController(world, ContentEditSession.Open(root));
        Run(world, 5);
        var boar = world.Entities.First(e => e.Kind == EntityKind.Mob && !e.IsCompanion);
        // KillSelected acts on the current selection, so the entity is selected first; the death
        // shows only after the world runs.
        editor.Select(EditorSelection.Entity(boar.Id));
        editor.KillSelected();
        Run(world, 5);
        Assert.True(world.Entities.Single(e => e.Id == boar.Id).IsDead);

        var (path, mob) = editor.Content.Session.Mobs.Single(m => m.Mob.Id == "boar");
        // The edit reaches the running world at once, as ReloadCount shows, but reaches disk only
        // through Save; the fresh load from root reads the saved file.
        editor.Content.Edit(path, mob with { Name = "Tusked Boar" }, "rename the boar");
        Assert.Equal(1, world.ReloadCount);
        Assert.True(editor.Content.Save());
        Assert.Equal("Tusked Boar", SimContentLoader.LoadFromFolder(root).Mobs.Single(m => m.Id == "boar").Name);
    }

    [Fact]
    public void DraggingThePlayerSpawnFlagMovesItInTheZone()
    {
        var root = TestContent.Copy();
        var editor = new EditorController(new LocalWorld(SimContentLoader.LoadFromFolder(root), 1, null, "oathbound"),
            ContentEditSession.Open(root));
        var spawn = editor.Content.Zone!.PlayerSpawn;
        // Builds a mouse state at a given x with only the left button changing; y stays at 100.
        MouseState Mouse(int x, ButtonState left) => new(x, 100, 0, left, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
        MouseState down = Mouse(100, ButtonState.Pressed), moved = Mouse(200, ButtonState.Pressed), up = Mouse(200, ButtonState.Released);
        // Each frame passes the current and previous mouse states and a ray cast straight down
        // from 20 units above (x, z), so the ground point under the cursor is (x, z).
        void Frame(MouseState mouse, MouseState previous, float x, float z) => editor.Update(
            new EditorInput(default, _ => false, mouse, previous, true, new System.Numerics.Vector3(x, 20f, z), -System.Numerics.Vector3.UnitY, 0.05f),
            (_, _) => null);

        // Press on the flag, drag 3 units in X and 2 in Z while held, then release; the flag ends
        // at the last ground point, to two decimal places.
        Frame(down, up, spawn.X, spawn.Z);
        Frame(moved, down, spawn.X + 3f, spawn.Z + 2f);
        Frame(up, moved, spawn.X + 3f, spawn.Z + 2f);
        Assert.Equal(spawn.X + 3f, editor.Content.Zone!.PlayerSpawn.X, 2);
        Assert.Equal(spawn.Z + 2f, editor.Content.Zone!.PlayerSpawn.Z, 2);
    }
}
