using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvevik.Content.Validation;

namespace Renvevik.Content.Typed;

/// <summary>
///   The content category each shipped JSON tree lives under, and
///   the strict reading of those files into their models.
/// </summary>
internal static class ContentJson
{
    public const string PlayerCategory = "player";

    public const string ZoneCategory = "zones";

    public const string MobCategory = "mobs";

    public const string PropCategory = "props";

    public const string ClassCategory = "classes";

    public const string ProgressionCategory = "progression";

    public const string AbilityCategory = "abilities";

    public const string ItemCategory = "items";

    public const string LootCategory = "loot";

    public const string NpcCategory = "npcs";

    public const string VendorCategory = "vendors";

    public const string QuestCategory = "quests";

    public const string TalentCategory = "talents";

    public const string FactionCategory = "factions";

    public const string CompanionCategory = "companions";

    public const string RulesCategory = "rules";

    /// <summary>
    /// Strict reading: an unknown property, a number given as a string, or null in a non-nullable
    /// member all fail the file instead of being ignored or coerced.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectNullableAnnotations = true,
        NumberHandling = JsonNumberHandling.Strict,
    };

    /// <summary>
    ///   Deserializes the file into the checked model, failing as a
    ///   problem rather than throwing out of a whole-tree pass.
    /// </summary>
    public static bool TryRead<T>(
        ContentFile file,
        [NotNullWhen(true)] out T? value,
        [NotNullWhen(false)] out string? error)
        where T : class
    {
        try
        {
            // Only JsonException is caught, so a malformed or mismatched file becomes an error
            // message while other exceptions still escape the pass.
            value = System.Text.Json.JsonSerializer.Deserialize<T>(file.Root, Options);
            // A JSON literal null deserializes without throwing, so it is reported here as its own
            // problem.
            if (value == null)
            {
                error = "File is empty (null).";
                return false;
            }

            error = null;
            return true;
        }
        catch (JsonException exception)
        {
            // Out parameters must be assigned on every path, including the failure one.
            value = null;
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    ///   The files of the content set in one category, whatever their
    ///   fields.
    /// </summary>
    public static IEnumerable<ContentFile> InCategory(
        this ContentSet content, string category) =>
        content.Files.Where(f => f.Category == category);

    /// <summary>
    ///   Every file of the category that reads into the model, with
    ///   the model. Files that do not are left to the passes that
    ///   report them.
    /// </summary>
    public static IEnumerable<(ContentFile File, T Value)> ReadValid<T>(
        this ContentSet content, string category)
        where T : class
    {
        // Lazy: files are read again each time the sequence is enumerated.
        foreach (var file in InCategory(content, category))
        {
            // The error is dropped on purpose; failing files are simply skipped and reported by
            // other passes.
            if (TryRead<T>(file, out var value, out _))
            {
                yield return (file, value);
            }
        }
    }
}
