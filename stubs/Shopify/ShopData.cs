// Stand-in for Shopify's Admin API: the shop's data from shop.json, its indexes, the search syntax and the bulk operations.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ShopifyStandIn;

public sealed partial class ShopData
{
    public JsonObject Root { get; }
    public Dictionary<string, JsonObject> ById { get; } = new();
    public Dictionary<string, List<JsonObject>> ByType { get; } = new();
    public List<BulkOperation> Bulk { get; } = new();
    public TimeSpan BulkDelay { get; init; } = TimeSpan.FromMilliseconds(300);

    /// <summary>Root connections: the node types they list and the read scope these need.</summary>
    public static readonly Dictionary<string, (string Scope, string[] Types)> Lists = new()
    {
        ["products"] = ("read_products", ["Product"]), ["productVariants"] = ("read_products", ["ProductVariant"]),
        ["collections"] = ("read_products", ["Collection"]), ["inventoryItems"] = ("read_inventory", ["InventoryItem"]),
        ["locations"] = ("read_locations", ["Location"]), ["customers"] = ("read_customers", ["Customer"]), ["orders"] = ("read_orders", ["Order"]),
        ["discountNodes"] = ("read_discounts", ["DiscountCodeNode", "DiscountAutomaticNode"]), ["giftCards"] = ("read_gift_cards", ["GiftCard"]),
        ["pages"] = ("read_content", ["Page"]), ["blogs"] = ("read_content", ["Blog"]), ["articles"] = ("read_content", ["Article"]),
        ["menus"] = ("read_online_store_navigation", ["Menu"]), ["urlRedirects"] = ("read_online_store_navigation", ["UrlRedirect"]),
    };

    public static readonly Dictionary<string, string> TypeScopes = Lists.Values.SelectMany(l => l.Types.Select(t => (t, l.Scope))).ToDictionary();

    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}(T\d{2}:\d{2}:\d{2}Z)?$")]
    private static partial Regex DateRx();

    public ShopData(string file)
    {
        Root = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        // Dates are written as of _dataDate; shift them by whole days so that the data keeps its age.
        var days = DateTime.TryParse((string)Root["_dataDate"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d)
            ? (DateTime.UtcNow.Date - d.Date).Days : 0;
        Walk(Root, days);
    }

    void Walk(JsonNode node, int days)
    {
        if (node is JsonObject o)
        {
            if (o["id"] is JsonValue v && v.TryGetValue(out string id) && id.StartsWith("gid://") && ById.TryAdd(id, o))
                OfType(GidType(id)).Add(o);
            foreach (var key in o.Select(p => p.Key).ToList())
                if (Shifted(o[key], days) is { } s) o[key] = s; else if (o[key] is { } c) Walk(c, days);
        }
        else if (node is JsonArray a)
            for (var i = 0; i < a.Count; i++)
                if (Shifted(a[i], days) is { } s) a[i] = s; else if (a[i] is { } c) Walk(c, days);
    }

    static string Shifted(JsonNode n, int days)
    {
        if (days == 0 || n is not JsonValue v || !v.TryGetValue(out string s) || !DateRx().IsMatch(s)) return null;
        var t = DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).AddDays(days);
        return s.Length == 10 ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    public List<JsonObject> OfType(string type) => ByType.TryGetValue(type, out var l) ? l : ByType[type] = new();
    public JsonObject Find(string gid) => gid != null && ById.TryGetValue(gid, out var o) ? o : null;

    public static string GidType(string gid) =>
        gid?.StartsWith("gid://shopify/") == true ? gid[14..].Split('/')[0] : null;

    public static long LegacyId(string gid) =>
        long.TryParse(new string((gid ?? "").Split('?')[0].Split('/').Last().TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0;

    /// <summary>The granted scopes: the setting's comma list, else the shop's.</summary>
    public HashSet<string> Scopes(string setting) => (string.IsNullOrWhiteSpace(setting)
            ? Root["accessScopes"]!.AsArray().Select(x => (string)x)
            : setting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Orders older than 60 days are only seen with read_all_orders, as Shopify does.</summary>
    public static bool Visible(JsonObject o, ISet<string> scopes) =>
        GidType((string)o["id"]) != "Order" || scopes.Contains("read_all_orders")
        || !DateTime.TryParse((string)o["createdAt"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var t)
        || t >= DateTime.UtcNow.AddDays(-60);

    // ---- translatable resources ----

    static readonly Dictionary<string, (string Type, (string Key, string Path)[] Keys)> Translatables = new()
    {
        ["PRODUCT"] = ("Product", [("title", "title"), ("body_html", "descriptionHtml"), ("handle", "handle"), ("product_type", "productType"), ("meta_title", "seo.title"), ("meta_description", "seo.description")]),
        ["COLLECTION"] = ("Collection", [("title", "title"), ("body_html", "descriptionHtml"), ("handle", "handle"), ("meta_title", "seo.title"), ("meta_description", "seo.description")]),
        ["PAGE"] = ("Page", [("title", "title"), ("body_html", "body"), ("handle", "handle")]),
        ["ARTICLE"] = ("Article", [("title", "title"), ("body_html", "body"), ("summary_html", "summary"), ("handle", "handle")]),
        ["BLOG"] = ("Blog", [("title", "title"), ("handle", "handle")]),
        ["SHOP_POLICY"] = ("ShopPolicy", [("body", "body")]),
        ["MENU"] = ("Menu", [("title", "title")]),
        ["LINK"] = ("MenuItem", [("title", "title")]),
        ["PRODUCT_OPTION"] = ("ProductOption", [("name", "name")]),
        ["PRODUCT_OPTION_VALUE"] = ("ProductOptionValue", [("name", "name")]),
    };

    /// <summary>
    /// Only the ten resource types listed above are known here, and any other type gives an empty
    /// list, whereas Shopify's TranslatableResourceType also covers others such as METAFIELD.
    /// </summary>
    public List<JsonNode> Translatable(string resourceType) =>
        Translatables.TryGetValue(resourceType ?? "", out var t)
            ? OfType(t.Type).Select(o => (JsonNode)TranslatableOf(o, t.Keys)).ToList() : new();

    public JsonObject TranslatableById(string gid) =>
        Find(gid) is { } o && Translatables.Values.FirstOrDefault(t => t.Type == GidType(gid)) is { Keys: { } keys } ? TranslatableOf(o, keys) : null;

    JsonObject TranslatableOf(JsonObject o, (string Key, string Path)[] keys)
    {
        var id = (string)o["id"];
        var primary = Root["shopLocales"]!.AsArray().FirstOrDefault(l => (bool?)l["primary"] == true)?["locale"]?.ToString() ?? "en";
        var content = new JsonArray();
        foreach (var (key, path) in keys)
            if (path.Split('.').Aggregate((JsonNode)o, (n, p) => n?[p]) is JsonValue v && v.ToString() is { Length: > 0 } value)
                content.Add(new JsonObject { ["key"] = key, ["value"] = value, ["digest"] = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value))), ["locale"] = primary, ["type"] = key.EndsWith("html") || key == "body" ? "HTML" : key == "handle" ? "URI" : "SINGLE_LINE_TEXT_FIELD" });
        // Every translation here has outdated set to false, unlike Shopify, which marks a
        // translation outdated once its source content changes after the translation was written.
        var translations = new JsonArray();
        foreach (var (locale, values) in Root["translations"]?[id]?.AsObject() ?? new JsonObject())
            foreach (var (key, value) in values!.AsObject())
                translations.Add(new JsonObject { ["key"] = key, ["value"] = value?.DeepClone(), ["locale"] = locale, ["outdated"] = false, ["updatedAt"] = o["updatedAt"]?.DeepClone() });
        return new JsonObject { ["resourceId"] = id, ["translatableContent"] = content, ["translations"] = translations };
    }

    // ---- bulk operations ----

    public BulkOperation Latest() { lock (Bulk) return Bulk.LastOrDefault(); }
    public BulkOperation BulkById(string gid) { lock (Bulk) return Bulk.FirstOrDefault(b => b.Id == gid); }
}

public sealed class BulkOperation
{
    public string Id, Query, ErrorCode;
    public DateTime CreatedAt, DueAt;
    public DateTime? CanceledAt;
    public byte[] File;
    public long Objects, Roots;

    /// <summary>
    /// A bulk operation here counts as finished as soon as it is canceled or DueAt passes, with no
    /// query work behind it; on Shopify, an operation finishes only when its query has actually
    /// run.
    /// </summary>
    public bool Finished(DateTime now) => CanceledAt != null || now >= DueAt;

    public JsonObject ToJson(DateTime now, bool justCreated = false)
    {
        var done = CanceledAt == null && now >= DueAt;
        var status = CanceledAt != null ? "CANCELED" : justCreated ? "CREATED" : !done ? "RUNNING" : ErrorCode != null ? "FAILED" : "COMPLETED";
        static string Iso(DateTime? t) => t?.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        // Here objectCount and rootObjectCount stay 0 until DueAt, whereas Shopify raises them
        // while the operation runs. partialDataUrl is always null here, though Shopify can give
        // one for a failed operation. type is always QUERY, though Shopify also has MUTATION bulk
        // operations.
        return new JsonObject
        {
            ["id"] = Id, ["status"] = status, ["errorCode"] = done ? ErrorCode : null, ["createdAt"] = Iso(CreatedAt),
            ["completedAt"] = Iso(CanceledAt ?? (done ? DueAt : null)),
            ["objectCount"] = (done ? Objects : 0).ToString(CultureInfo.InvariantCulture), ["rootObjectCount"] = (done ? Roots : 0).ToString(CultureInfo.InvariantCulture),
            ["fileSize"] = done && ErrorCode == null && File != null ? File.LongLength.ToString(CultureInfo.InvariantCulture) : null,
            ["url"] = done && ErrorCode == null && Objects > 0 ? "{host}/bulk/" + ShopData.LegacyId(Id) + ".jsonl" : null,
            ["partialDataUrl"] = null, ["type"] = "QUERY", ["query"] = Query,
        };
    }
}

/// <summary>Shopify's search syntax (`field:value`, `field:>=value`, AND, OR, NOT, `-`, parentheses) as a predicate over nodes.</summary>
public static class SearchQuery
{
    static readonly Dictionary<string, string> Aliases = new()
    {
        ["orders_count"] = "numberOfOrders", ["tag"] = "tags", ["financial_status"] = "displayFinancialStatus",
        ["fulfillment_status"] = "displayFulfillmentStatus", ["published_status"] = "isPublished",
    };

    public static Func<JsonObject, bool> Parse(string text, Func<JsonObject, string, JsonNode> get, IList<JsonObject> items)
    {
        var tokens = Tokenize(text ?? "");
        var pos = 0;
        Func<JsonObject, bool> Or()
        {
            var left = And();
            while (pos < tokens.Count && tokens[pos] == "OR") { pos++; var l = left; var r = And(); left = x => l(x) || r(x); }
            return left;
        }
        Func<JsonObject, bool> And()
        {
            var left = Unary();
            while (pos < tokens.Count && tokens[pos] is not (")" or "OR"))
            {
                if (tokens[pos] == "AND" && ++pos >= tokens.Count) break;
                var l = left; var r = Unary(); left = x => l(x) && r(x);
            }
            return left;
        }
        Func<JsonObject, bool> Unary()
        {
            if (pos >= tokens.Count) return _ => true;
            var t = tokens[pos++];
            if (t == "NOT") { var u = Unary(); return x => !u(x); }
            if (t == "(") { var e = Or(); if (pos < tokens.Count && tokens[pos] == ")") pos++; return e; }
            if (t.Length > 1 && t[0] == '-') { var u = Term(t[1..], get, items); return x => !u(x); }
            return Term(t, get, items);
        }
        return tokens.Count == 0 ? _ => true : Or();
    }

    static List<string> Tokenize(string s)
    {
        var list = new List<string>();
        var cur = new StringBuilder();
        char quote = '\0';
        void Flush() { if (cur.Length > 0) list.Add(cur.ToString()); cur.Clear(); }
        foreach (var c in s)
        {
            if (quote != '\0') { cur.Append(c); if (c == quote) quote = '\0'; }
            else if (c is '"' or '\'') { cur.Append(c); quote = c; }
            else if (char.IsWhiteSpace(c)) Flush();
            else if (c is '(' or ')') { Flush(); list.Add(c.ToString()); }
            else cur.Append(c);
        }
        Flush();
        return list;
    }

    static Func<JsonObject, bool> Term(string token, Func<JsonObject, string, JsonNode> get, IList<JsonObject> items)
    {
        var colon = token.IndexOf(':');
        if (colon <= 0)
        {
            var word = Unquote(token);
            return x => new[] { "title", "name", "displayName", "email", "handle", "sku", "code" }
                .Any(f => get(x, f)?.ToString().Contains(word, StringComparison.OrdinalIgnoreCase) == true);
        }
        var field = token[..colon];
        var rest = token[(colon + 1)..];
        var op = rest.StartsWith(">=") || rest.StartsWith("<=") ? rest[..2] : rest.StartsWith('>') || rest.StartsWith('<') ? rest[..1] : "=";
        var value = Unquote(op == "=" ? rest : rest[op.Length..]);
        if (field == "id")
        {
            var wanted = ShopData.LegacyId(value);
            return x => Compare(ShopData.LegacyId((string)x["id"]), wanted, op);
        }
        var prop = Aliases.TryGetValue(field, out var a) ? a : Camel(field);
        // A field that no node has is ignored, as Shopify ignores an unknown search field.
        if (!items.Any(x => get(x, prop) != null)) return _ => true;
        return x => Matches(get(x, prop), op, value);
    }

    static bool Matches(JsonNode v, string op, string value)
    {
        if (v is JsonArray arr) return arr.Any(e => Matches(e, op, value));
        if (v is null) return false;
        var s = v is JsonValue jv && jv.TryGetValue(out string str) ? str : v.ToJsonString();
        if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var a) && decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var b))
            return Compare(a, b, op);
        if (op != "=" && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var da)
            && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var db))
            return Compare(da.Ticks, db.Ticks, op);
        if (op == "=")
            return value.EndsWith('*') ? s.StartsWith(value[..^1], StringComparison.OrdinalIgnoreCase) : string.Equals(s, value, StringComparison.OrdinalIgnoreCase);
        return Compare(string.Compare(s, value, StringComparison.OrdinalIgnoreCase), 0, op);
    }

    static bool Compare(decimal a, decimal b, string op) => op switch
    {
        ">" => a > b, ">=" => a >= b, "<" => a < b, "<=" => a <= b, _ => a == b,
    };

    static string Unquote(string s) => s.Length >= 2 && (s[0] is '"' or '\'') && s[^1] == s[0] ? s[1..^1] : s;

    public static string Camel(string snake)
    {
        var parts = snake.ToLowerInvariant().Split('_', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? snake : parts[0] + string.Concat(parts.Skip(1).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
    }
}
