/*
 * Provides lenient readers over JsonElement that accept the same value in several JSON shapes.
 * Parse clones the root element so the result stays usable without its JsonDocument. String,
 * AsString, AsInt, AsBool and AsDouble turn strings, numbers and booleans into the wanted type and
 * return null when no conversion fits. Objects are reduced to their "guid" or else their "code"
 * member. ToDictionary and Box turn a JSON tree into plain dictionaries, lists and primitives, and
 * LookupString reads from such a dictionary using the same guid/code fallback as String.
 */
using System.Globalization;
using System.Text.Json;

namespace EvvaTro.Soltedex;

/// <summary>Небольшие помощники над <see cref="JsonElement"/> с чтением «с запасом».</summary>
internal static class SyncJson
{
    /// <summary>
    /// These options match property names case-insensitively during deserialisation, whereas
    /// TryGetProperty below matches names exactly.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Clone copies the root so the returned element does not depend on the lifetime of the parsed
    /// document.
    /// </summary>
    public static JsonElement Parse(string json) =>
        JsonDocument.Parse(json).RootElement.Clone();

    public static JsonElement Parse(ReadOnlySpan<byte> utf8) =>
        JsonDocument.Parse(utf8.ToArray()).RootElement.Clone();

    public static bool TryGetProperty(JsonElement root, string name, out JsonElement value)
    {
        // Checking the kind first makes non-object roots return false instead of reaching
        // JsonElement.TryGetProperty, which throws for other kinds.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out value))
        {
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Names are tried in order, and a property that is present but empty or not convertible falls
    /// through to the next name. For example, with {"id":"","guid":"a1"} and the names
    /// ("id","guid"), the result is "a1".
    /// </summary>
    public static string? String(JsonElement root, params string[] names)
    {
        foreach (string name in names)
        {
            if (TryGetProperty(root, name, out JsonElement value))
            {
                string? text = AsString(value);
                if (!string.IsNullOrEmpty(text))
                {
                    return text;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Integers are written in invariant form. Other numbers keep their raw text, so 1.50 stays
    /// "1.50". An object yields its "guid" member, else its "code" member, else null.
    /// </summary>
    public static string? AsString(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.TryGetInt64(out long i) ? i.ToString(CultureInfo.InvariantCulture) : value.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Object => value.TryGetProperty("guid", out JsonElement g) ? g.GetString() :
            value.TryGetProperty("code", out JsonElement c) ? c.GetString() : null,
        _ => null,
    };

    /// <summary>
    /// A number that is not an integer, such as 3.5, gives null because TryGetInt64 fails. A string
    /// such as "42" parses to 42, while "4.2" gives null. Booleans map to 1 for true and 0 for
    /// false.
    /// </summary>
    public static int? AsInt(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Number)
        {
            if (value.TryGetInt64(out long i))
            {
                return (int)i;
            }
        }
        else if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long s))
        {
            return (int)s;
        }
        else if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            return value.GetBoolean() ? 1 : 0;
        }

        return null;
    }

    /// <summary>
    /// A number counts as true when its integer value is non-zero, so 0.5 gives false because AsInt
    /// returns null and that becomes 0. A string must match the listed spellings exactly, so "True"
    /// or "no" gives false rather than null. Other kinds give null.
    /// </summary>
    public static bool? AsBool(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => (AsInt(value) ?? 0) != 0,
        JsonValueKind.String => value.GetString() is "1" or "true" or "yes" or "TRUE" or "YES",
        _ => null,
    };

    public static double? AsDouble(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double d))
        {
            return d;
        }

        // Strings are parsed with the invariant culture, so "1.5" gives 1.5 while "1,5" gives
        // null.
        if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double s))
        {
            return s;
        }

        return null;
    }

    public static Dictionary<string, object?> ToDictionary(JsonElement root)
    {
        // Keys are compared ordinally. A non-object root yields an empty dictionary. If a property
        // name repeats, the indexer makes the later value replace the earlier one.
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (root.ValueKind != JsonValueKind.Object)
        {
            return result;
        }

        foreach (JsonProperty property in root.EnumerateObject())
        {
            result[property.Name] = Box(property.Value);
        }

        return result;
    }

    /// <summary>
    /// Integers become long and other numbers become double. Arrays become List&lt;object?&gt;, and
    /// objects become dictionaries through ToDictionary, recursing into nested values.
    /// </summary>
    public static object? Box(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number when value.TryGetInt64(out long i) => i,
        JsonValueKind.Number when value.TryGetDouble(out double d) => d,
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.Array => value.EnumerateArray().Select(Box).ToList(),
        JsonValueKind.Object => ToDictionary(value),
        _ => value.GetRawText(),
    };

    /// <summary>
    /// Missing keys, null values and blank strings are skipped in favour of the next key. A nested
    /// dictionary, as produced by Box, yields its "guid" or else its "code" string. Any other value
    /// goes through invariant Convert.ToString, so a long 5 gives "5" and a boolean true gives
    /// "True".
    /// </summary>
    public static string? LookupString(IReadOnlyDictionary<string, object?> raw, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (!raw.TryGetValue(key, out object? value) || value is null)
            {
                continue;
            }

            if (value is string text)
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }

                continue;
            }

            if (value is IReadOnlyDictionary<string, object?> dict)
            {
                if (dict.TryGetValue("guid", out object? guid) && guid is string gs && !string.IsNullOrWhiteSpace(gs))
                {
                    return gs;
                }

                if (dict.TryGetValue("code", out object? code) && code is string cs && !string.IsNullOrWhiteSpace(cs))
                {
                    return cs;
                }

                continue;
            }

            string? converted = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(converted))
            {
                return converted;
            }
        }

        return null;
    }
}
