/*
 * Loads content/ with SimContentLoader and checks that broken, dangling or duplicated files are
 * refused with a ContentValidationException whose report names the file. It also checks that edits
 * saved through ContentEditSession are read by the next load. Every test that changes files does
 * so on a TestContent.Copy, which leaves the shared content/ untouched for the other tests.
 */
using Renvevik.Content;
using Renvevik.Content.Editing;
using Renvevik.Content.Typed;

namespace Renvevik.Tests.Content;

public class ContentTests
{
    [Fact]
    public void TheGamesContentLoadsIntoASimContent()
    {
        var content = SimContentLoader.LoadFromFolder(TestContent.Root);
        Assert.Equal("meadow", content.Zone.Id);
        Assert.Contains(content.Mobs, m => m.Id == "boar" && m.LootTableId == "boar");
        // These counts follow the game's content/ and must change with it.
        Assert.Equal(3, content.Zone.Npcs.Count);
        Assert.Equal(2, content.Quests.Count);
    }

    [Fact]
    public void BadJsonIsRefusedWithItsFileNamed()
    {
        var root = TestContent.Copy();
        // A file cut off mid-object is a parse error, reported under its path relative to the
        // root.
        File.WriteAllText(Path.Combine(root, "mobs", "boar.json"), "{ \"id\": \"boar\", ");
        var error = Assert.Throws<ContentValidationException>(() => SimContentLoader.LoadFromFolder(root));
        Assert.Contains(error.Report.Issues, i => i.RelativePath == "mobs/boar.json");
    }

    [Fact]
    public void AReferenceToAMissingIdIsRefusedWithTheFault()
    {
        var root = TestContent.Copy();
        var path = Path.Combine(root, "mobs", "boar.json");
        // Only the loot table reference changes, so the file still parses; the fault is found when
        // the reference is looked up, and the message quotes the missing id.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"lootTable\": \"boar\"", "\"lootTable\": \"no_such_table\""));
        var error = Assert.Throws<ContentValidationException>(() => SimContentLoader.LoadFromFolder(root));
        Assert.Contains(error.Report.Issues, i => i.RelativePath == "mobs/boar.json" && i.Message.Contains("no_such_table"));
    }

    [Fact]
    public void ACopiedFileWhoseIdWasNotChangedIsRefusedWithTheDuplicateNamed()
    {
        var root = TestContent.Copy();
        // Each copy keeps its source's id under a new file name; the report names the copy's file
        // as the duplicate.
        foreach (var (category, file) in new[] { ("abilities", "cleave"), ("zones", "meadow"), ("props", "oak") })
            File.Copy(Path.Combine(root, category, file + ".json"), Path.Combine(root, category, file + "_copy.json"));
        var error = Assert.Throws<ContentValidationException>(() => SimContentLoader.LoadFromFolder(root));
        Assert.Contains(error.Report.Issues, i => i.RelativePath == "abilities/cleave_copy.json" && i.Message.Contains("Duplicate id"));
        Assert.Contains(error.Report.Issues, i => i.RelativePath == "zones/meadow_copy.json" && i.Message.Contains("Duplicate id"));
    }

    [Fact]
    public void AnEditSavedByTheEditorIsReadByTheNextLoad()
    {
        var root = TestContent.Copy();
        var session = ContentEditSession.Open(root);
        var (path, boar) = session.Mobs.Single(m => m.Mob.Id == "boar");
        // Apply and Save each return whether they took effect; the with-expression changes only
        // the name and the health.
        Assert.True(session.Apply(path, boar with { Name = "Tusked Boar", MaxHealth = 55 }, "rename the boar"));
        Assert.True(session.Save().Saved);

        var reloaded = SimContentLoader.LoadFromFolder(root);
        var mob = reloaded.Mobs.Single(m => m.Id == "boar");
        Assert.Equal(("Tusked Boar", 55), (mob.Name, mob.Combat.MaxHealth));
    }

    [Fact]
    public void TheGamesContentOpensInTheEditorWithNothingUnsaved() =>
        Assert.Empty(ContentEditSession.Open(TestContent.Root).UnsavedFiles);
}
