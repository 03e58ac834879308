/*
 * Extension methods that walk a JsonElement along dotted property paths such as
 * "pageInfo.endCursor" and convert the value found into strings, numbers, booleans, dates, money
 * or lists. Every typed reader is built on TryGet, where a missing segment, a non-object parent or
 * a JSON null ends the walk with false, so readers return null or a default instead of throwing.
 * The numeric readers go through Dec, which accepts both numbers and numeric strings. Nodes
 * flattens the three list shapes a GraphQL connection may have, and Parse clones the root so it
 * stays usable after its document is disposed.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;

/// <summary>
/// JsonElement navigation helpers for paginated Shopify GraphQL responses.
/// </summary>
public static class ShopifyJson
{
    public static bool TryGet(this JsonElement element, string path, out JsonElement value)
    {
        // Starting from the element itself lets an empty path return that element unchanged.
        value = element;
        if (value.ValueKind == JsonValueKind.Undefined || value.ValueKind == JsonValueKind.Null)
            return false;

        if (string.IsNullOrEmpty(path))
            return true;

        foreach (var part in path.Split('.'))
        {
            // A null leaf counts as missing, so for {"a":{"b":null}} the path "a.b" returns false
            // with a default value.
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(part, out var next) || next.ValueKind == JsonValueKind.Null || next.ValueKind == JsonValueKind.Undefined)
            {
                value = default;
                return false;
            }

            value = next;
        }

        return true;
    }

    public static JsonElement? Get(this JsonElement element, string path)
        => TryGet(element, path, out var value) ? value : null;

    public static string Str(this JsonElement element, string path)
    {
        if (!element.TryGet(path, out var value))
            return null;

        // Strings are unwrapped, and every other kind comes back as raw JSON text: the number
        // 12.50 gives "12.50" and an object gives its JSON.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => value.GetRawText()
        };
    }

    public static decimal? Dec(this JsonElement element, string path)
    {
        if (!element.TryGet(path, out var value))
            return null;

        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
            return number;

        // Amounts sent as strings such as "19.99" are parsed with the invariant culture, so a
        // comma-decimal locale cannot misread them, and "1E3" yields 1000.
        if (value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var parsed))
            return parsed;

        return null;
    }

    /// <summary>
    /// Reads the decimal amount of a Shopify money field (a MoneyBag's shop money, or a MoneyV2); a missing amount yields zero.
    /// </summary>
    public static decimal Money(this JsonElement element, string path) => element.Dec(path + ".shopMoney.amount") ?? element.Dec(path + ".amount") ?? 0m;

    /// <summary>
    /// Unlike Money, this reads only the MoneyBag presentment amount and returns null when it is
    /// absent.
    /// </summary>
    public static decimal? PresentmentMoney(this JsonElement element, string path) => element.Dec(path + ".presentmentMoney.amount");

    public static int? Int(this JsonElement element, string path)
    {
        var number = Dec(element, path);
        if (!number.HasValue)
            return null;

        // Out-of-range values are clamped, so 3000000000 becomes int.MaxValue. Math.Round rounds
        // halves to even, so 2.5 gives 2 and 3.5 gives 4.
        return number.Value > int.MaxValue
            ? int.MaxValue
            : number.Value < int.MinValue ? int.MinValue : (int)Math.Round(number.Value);
    }

    public static long? Long(this JsonElement element, string path)
    {
        var number = Dec(element, path);
        // Rounds halves to even in the same way as Int.
        return number.HasValue ? (long)Math.Round(number.Value) : null;
    }

    public static bool? BoolN(this JsonElement element, string path)
    {
        if (!element.TryGet(path, out var value))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
            _ => null
        };
    }

    public static bool Bool(this JsonElement element, string path, bool defaultValue = false) => element.BoolN(path) ?? defaultValue;

    /// <summary>
    /// Reads Shopify ISO-8601 timestamps and stores them as UTC.
    /// </summary>
    public static DateTime? Date(this JsonElement element, string path) => ParseDate(Str(element, path));

    public static DateTime? ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // An offset-less timestamp is taken as UTC, and one with an offset is converted, so
        // "T10:00:00+02:00" becomes 08:00 UTC.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
            : null;
    }

    public static IEnumerable<JsonElement> Arr(this JsonElement element, string path)
        => element.TryGet(path, out var value) && value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().ToList() : Array.Empty<JsonElement>();

    /// <summary>
    /// Accepts a bare array, an object with "nodes", or an object with "edges" whose items wrap a
    /// "node". Edges without a node, or with a null node, are skipped.
    /// </summary>
    public static IList<JsonElement> Nodes(this JsonElement element, string path)
    {
        if (!element.TryGet(path, out var value))
            return new List<JsonElement>();

        if (value.ValueKind == JsonValueKind.Array)
            return value.EnumerateArray().ToList();

        if (value.TryGet("nodes", out var nodes) && nodes.ValueKind == JsonValueKind.Array)
            return nodes.EnumerateArray().ToList();

        if (value.TryGet("edges", out var edges) && edges.ValueKind == JsonValueKind.Array)
            return edges.EnumerateArray()
                .Where(edge => edge.TryGet("node", out _))
                .Select(edge => edge.GetProperty("node"))
                .ToList();

        return new List<JsonElement>();
    }

    /// <summary>
    /// Non-string items are kept as raw JSON, and blank strings are dropped.
    /// </summary>
    public static IList<string> Strings(this JsonElement element, string path)
        => element.Arr(path).Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() : item.GetRawText()).Where(item => !string.IsNullOrWhiteSpace(item)).ToList();

    public static JsonElement Parse(string json)
    {
        // Blank input gives a default element with ValueKind Undefined, which TryGet and ToJson
        // treat as absent.
        if (string.IsNullOrWhiteSpace(json))
            return default;

        using var document = JsonDocument.Parse(json);
        // Clone is required because the document is disposed when the method returns, and the root
        // element would be unusable after that.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Only an Undefined element maps to null; a JSON null still returns the text "null".
    /// </summary>
    public static string ToJson(this JsonElement element) => element.ValueKind == JsonValueKind.Undefined ? null : element.GetRawText();
}
