using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvevik.Content.Typed;

/// <summary>
/// Writes content DTOs as JSON text that has to match the fixtures byte-for-byte, so
/// this is a writer of its own rather than System.Text.Json.JsonSerializer: property
/// order is declaration order, names are camel case, indentation is two spaces,
/// properties marked [JsonIgnore(Condition = WhenWritingDefault)] that hold their
/// default are omitted, and a nested object made only of scalars (and nested objects
/// like it) is written inline on one line.
/// </summary>
public static class ContentJsonWriter
{
    private const string Indent = "  ";

    // The default encoder escapes characters such as '+', '<' or non-ASCII letters;
    // the relaxed encoder writes them as they are.
    private static readonly JsonSerializerOptions StringOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Write(object dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        var sb = new StringBuilder();
        WriteObject(sb, dto, 0, inline: false);
        // The output always ends with one newline, matching the fixture files.
        sb.Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// A float whose printed form has neither a point nor an exponent gets ".0"
    /// appended, because JSON's 1 parses as int where the fixtures record 1.0.
    /// </summary>
    public static string FormatFloat(float value)
    {
        // NaN and infinities have no JSON form, so they fail here instead of writing invalid text.
        if (!float.IsFinite(value))
            throw new ArgumentException($"JSON can't hold {value}.", nameof(value));
        // "R" gives the shortest text that round-trips, e.g. 1f prints "1" and becomes "1.0",
        // while 1e20f prints "1E+20" and is kept as is.
        var text = value.ToString("R", CultureInfo.InvariantCulture);
        return !text.Contains('.', StringComparison.Ordinal)
               && !text.Contains('E', StringComparison.Ordinal)
            ? text + ".0"
            : text;
    }

    private static void WriteValue(StringBuilder sb, object? value, int level)
    {
        switch (value)
        {
            case null:
                sb.Append("null");
                return;
            case string s:
                sb.Append(JsonSerializer.Serialize(s, StringOptions));
                return;
            case bool b:
                sb.Append(b ? "true" : "false");
                return;
            case int i:
                sb.Append(i.ToString(CultureInfo.InvariantCulture));
                return;
            case float f:
                sb.Append(FormatFloat(f));
                return;
            // Strings are matched earlier, so this case only sees real collections; a dictionary
            // would also land here and be written as a list of its entries.
            case IEnumerable list:
                WriteList(sb, list, level);
                return;
            default:
                // Top-level objects are never inline; only nested ones are tested here.
                WriteObject(sb, value, level, CanInline(value));
                return;
        }
    }

    private static void WriteObject(StringBuilder sb, object dto, int level, bool inline)
    {
        // MetadataToken order gives declaration order, so reordering properties in a DTO changes
        // the output and breaks fixture matches.
        var properties = PropertiesInOrder(dto.GetType())
            .Where(p => !OmittedHere(p, dto)).ToArray();
        if (properties.Length == 0)
        {
            // An object with nothing left to write is {}, inline or not.
            sb.Append("{}");
            return;
        }

        sb.Append(inline ? "{ " : "{\n");
        for (int i = 0; i < properties.Length; i++)
        {
            // Inline objects skip indentation, so level only matters for multi-line layout.
            if (!inline) AppendIndent(sb, level + 1);
            sb.Append('"').Append(JsonNamingPolicy.CamelCase.ConvertName(properties[i].Name)).Append("\": ");
            // Children get level + 1 even inline, so a list nested under an inline object still
            // indents from the object's own depth.
            WriteValue(sb, properties[i].GetValue(dto), level + 1);
            if (i < properties.Length - 1) sb.Append(inline ? ", " : ",\n");
        }
        if (inline)
        {
            sb.Append(" }");
        }
        else
        {
            sb.Append('\n');
            AppendIndent(sb, level);
            sb.Append('}');
        }
    }

    private static void WriteList(StringBuilder sb, IEnumerable list, int level)
    {
        // Items are materialized once so the last-item check can know the count.
        var items = list.Cast<object?>().ToArray();
        if (items.Length == 0)
        {
            // An empty list stays on one line.
            sb.Append("[]");
            return;
        }

        sb.Append("[\n");
        for (int i = 0; i < items.Length; i++)
        {
            AppendIndent(sb, level + 1);
            WriteValue(sb, items[i], level + 1);
            sb.Append(i < items.Length - 1 ? ",\n" : "\n");
        }
        AppendIndent(sb, level);
        sb.Append(']');
    }

    /// <summary>
    /// An object is written inline when its type allows it and none of its properties
    /// marked [InlineUnlessWritten] is actually written.
    /// </summary>
    private static bool CanInline(object dto)
        => CanInline(dto.GetType())
           && !PropertiesInOrder(dto.GetType())
               .Any(p => p.IsDefined(typeof(InlineUnlessWrittenAttribute))
                         && !OmittedHere(p, dto));

    /// <summary>
    /// Lists are never inline, so a property holding a list blocks inlining unless it carries
    /// [InlineUnlessWritten]; recursion on nested types has no cycle guard, so a type reaching
    /// itself through scalar-free properties would recurse without end.
    /// </summary>
    private static bool CanInline(Type type)
        => PropertiesInOrder(type).All(p =>
               IsScalar(p.PropertyType)
               || p.IsDefined(typeof(InlineUnlessWrittenAttribute))
               || (!IsList(p.PropertyType) && CanInline(p.PropertyType)));

    private static bool IsScalar(Type t) => t == typeof(string)
        || t == typeof(int) || t == typeof(float) || t == typeof(bool);

    private static bool IsList(Type t) => t != typeof(string)
        && typeof(IEnumerable).IsAssignableFrom(t);

    private static PropertyInfo[] PropertiesInOrder(Type type)
        => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .OrderBy(p => p.MetadataToken).ToArray();

    /// <summary>
    /// A property marked [JsonIgnore(Condition = WhenWritingDefault)] is omitted when it
    /// holds its type's default value; any other JsonIgnore condition is written as is.
    /// </summary>
    private static bool OmittedHere(PropertyInfo property, object dto)
    {
        var ignore = property.GetCustomAttribute<JsonIgnoreAttribute>();
        // Only WhenWritingDefault omits; Always, Never and WhenWritingNull all fall through and
        // the property is written.
        if (ignore is not { Condition: JsonIgnoreCondition.WhenWritingDefault })
            return false;
        var value = property.GetValue(dto);
        // Value types compare against a fresh instance, so an int 0, float 0.0 or false is
        // omitted; reference types compare against null, so an empty string or empty list is still
        // written.
        var defaultValue = property.PropertyType.IsValueType
            ? Activator.CreateInstance(property.PropertyType)
            : null;
        return Equals(value, defaultValue);
    }

    private static void AppendIndent(StringBuilder sb, int level)
    {
        for (int i = 0; i < level; i++) sb.Append(Indent);
    }
}

/// <summary>
/// Marks a property that does not keep its object's type from being written inline,
/// but keeps the object from being written inline whenever the property itself is written.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class InlineUnlessWrittenAttribute : Attribute;
