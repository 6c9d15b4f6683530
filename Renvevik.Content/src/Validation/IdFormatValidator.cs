/*
 * Checks the "id" field of each content file in the listed categories. The id must pass
 * ContentIds.IsSnakeCase, and in every category but "player" the file's relative path must be
 * exactly "{category}/{id}.json". Files whose root is not an object, or whose id is missing or not
 * a string, are skipped here. Each file gets at most one finding, because a malformed id skips the
 * name check.
 */
using System.Text.Json;
using Renvevik.Content.Typed;

namespace Renvevik.Content.Validation;

/// <summary>Every content file's "id": lowercase snake-case, and a file named for its id
/// wherever the folder works that way (story 8.1).</summary>
public sealed class IdFormatValidator : IContentValidator
{
    /// <summary>
    /// These are the categories whose files get the id check. "player" is the one category missing
    /// from NamedAfterId, so the player file's name is not tied to its id.
    /// </summary>
    private static readonly string[] Categories =
        { "player", "zones", "mobs", "props", "classes", "progression", "abilities", "items",
        "loot", "npcs", "vendors", "quests", "talents", "factions", "companions", "rules" };

    private static readonly string[] NamedAfterId =
        { "zones", "mobs", "props", "classes", "progression", "abilities", "items", "loot",
        "npcs", "vendors", "quests", "talents", "factions", "companions", "rules" };

    public string Name => "id-format";

    public void Validate(ContentSet content, ContentValidationReport report)
    {
        foreach (string category in Categories)
        {
            foreach (ContentFile file in ContentJson.InCategory(content, category))
            {
                if (file.Root.ValueKind != JsonValueKind.Object ||
                    !file.Root.TryGetProperty("id", out JsonElement idElement) ||
                    idElement.ValueKind != JsonValueKind.String)
                    continue;
                string id = idElement.GetString()!;
                if (!ContentIds.IsSnakeCase(id))
                {
                    report.Add(this, file.RelativePath,
                        $"id '{id}' must be lowercase letters and digits joined by single '_', like 'reedgnaw' or 'training_field'.");
                    continue;
                }
                // This is an ordinal comparison using '/' separators. For example, id "reedgnaw"
                // in "mobs" passes only at "mobs/reedgnaw.json".
                if (NamedAfterId.Contains(category) &&
                    file.RelativePath != $"{category}/{id}.json")
                {
                    report.Add(this, file.RelativePath, $"a file with id '{id}' must be named {category}/{id}.json.");
                }
            }
        }
    }
}
