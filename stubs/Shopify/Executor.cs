// Stand-in for Shopify's Admin API: runs a GraphQL document (parsed by GraphQL-Parser) against the shop's data.
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using GraphQLParser;
using GraphQLParser.AST;
using GraphQLParser.Exceptions;

namespace ShopifyStandIn;

public sealed class Executor(ShopData shop, ISet<string> scopes, bool bulk = false)
{
    public const int MaxCost = 1000;
    /// <summary>Writes HTML and non-ASCII text as they are, as Shopify does.</summary>
    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly JsonObject Omit = new();
    static readonly HashSet<string> PagingArgs = ["first", "last", "after", "before", "reverse", "sortKey", "query", "savedSearchId", "limit", "id", "ids", "resourceIds", "resourceType"];
    static readonly string[] RootFields =
    [
        "shop", "currentAppInstallation", "appInstallation", "publicApiVersions", "shopLocales", "node", "nodes", "bulkOperation",
        "currentBulkOperation", "translatableResources", "translatableResourcesByIds", "translatableResource",
    ];

    /// <summary>Fields computed from other records: (type.field) → (listed type, field that points back, single).</summary>
    static readonly Dictionary<string, (string Type, string Via, bool Single)> Reverse = new()
    {
        ["Product.collections"] = ("Collection", "products", false), ["InventoryItem.variants"] = ("ProductVariant", "inventoryItem", false),
        ["InventoryItem.variant"] = ("ProductVariant", "inventoryItem", true), ["Blog.articles"] = ("Article", "blog", false),
        ["Customer.orders"] = ("Order", "customer", false),
    };

    readonly Dictionary<string, GraphQLFragmentDefinition> _frags = new();
    readonly Dictionary<string, JsonNode> _vars = new();
    string _text = "";
    GraphQLField _field;                              // the field being resolved, for error locations
    List<Action<string>> _pending;                    // bulk: nested connections of the node being written
    string _owner;                                    // bulk: id of the list element being selected, the parent of its connections' nodes
    public readonly List<string> Lines = new();       // bulk: the JSONL result
    public long Roots;
    public readonly JsonArray Errors = new();
    public int RequestedCost, ActualCost;
    int _muted;                                        // a list costs as much as one of its items

    // ---------- entry points ----------

    /// <summary>Runs a request; returns the response body without extensions.</summary>
    public JsonObject Run(string query, JsonObject variables, string operationName)
    {
        if (!Prepare(query, variables, operationName, out var op))
            return new JsonObject { ["errors"] = Errors };
        var mutation = op.Operation == OperationType.Mutation;
        RequestedCost = mutation ? 10 : Cost(op.SelectionSet.Selections);
        if (RequestedCost > MaxCost)
        {
            Errors.Add(new JsonObject
            {
                ["message"] = $"Query cost is {RequestedCost}, which exceeds the single query max cost limit ({MaxCost}).",
                ["extensions"] = new JsonObject { ["code"] = "MAX_COST_EXCEEDED", ["cost"] = RequestedCost, ["maxCost"] = MaxCost },
            });
            return new JsonObject { ["errors"] = Errors };
        }
        var data = SelectFields(null, mutation ? "Mutation" : "QueryRoot", op.SelectionSet.Selections, new List<object>());
        if (mutation) ActualCost = RequestedCost;
        var result = new JsonObject();
        if (Errors.Count > 0) result["errors"] = Errors;
        result["data"] = data;
        return result;
    }

    /// <summary>Runs a bulk query: every node of the top connection, and of each nested connection with __parentId, goes to Lines.
    /// Returns a user error for a query that cannot be run.</summary>
    public string RunBulk(string query)
    {
        if (!Prepare(query, null, null, out var op))
            return "Invalid bulk query: " + (string)Errors[0]!["message"];
        if (op.Operation != OperationType.Query) return "Invalid bulk query: only queries can be run as bulk operations.";
        // Only the presence of one connection is checked. Shopify also refuses bulk queries with
        // more than five connections, or with connections nested more than two levels deep; both
        // run here.
        if (!Collect(op.SelectionSet.Selections, "QueryRoot", null).Any(f => f.Fields[0].SelectionSet is { } s && IsConnection(s.Selections)))
            return "Invalid bulk query: Bulk queries must contain at least one connection.";
        SelectFields(null, "QueryRoot", op.SelectionSet.Selections, new List<object>());
        return null;
    }

    bool Prepare(string query, JsonObject variables, string operationName, out GraphQLOperationDefinition op)
    {
        op = null;
        _text = query ?? "";
        GraphQLDocument doc;
        try { doc = Parser.Parse(_text, new ParserOptions { Ignore = IgnoreOptions.Comments }); }
        catch (GraphQLParserException e)
        {
            Errors.Add(new JsonObject { ["message"] = "syntax error: " + e.Description, ["locations"] = new JsonArray(new JsonObject { ["line"] = e.Location.Line, ["column"] = e.Location.Column }) });
            return false;
        }
        foreach (var f in doc.Definitions.OfType<GraphQLFragmentDefinition>()) _frags[f.FragmentName.Name.StringValue] = f;
        var ops = doc.Definitions.OfType<GraphQLOperationDefinition>().ToList();
        op = string.IsNullOrEmpty(operationName) ? (ops.Count == 1 ? ops[0] : null) : ops.FirstOrDefault(o => o.Name?.StringValue == operationName);
        if (op == null)
            return Error(ops.Count > 1 && string.IsNullOrEmpty(operationName) ? "An operation name is required" : $"No operation named \"{operationName}\"", null, null);
        if (op.Operation == OperationType.Subscription) return Error("Subscriptions are not supported", null, null);
        foreach (var v in op.Variables?.Items ?? [])
        {
            var name = v.Variable.Name.StringValue;
            var value = variables != null && variables.TryGetPropertyValue(name, out var given) ? given?.DeepClone()
                : v.DefaultValue != null ? Value(v.DefaultValue) : null;
            if (value == null && v.Type is GraphQLNonNullType)
                Errors.Add(new JsonObject
                {
                    ["message"] = $"Variable ${name} of type {_text[v.Type.Location.Start..v.Type.Location.End]} was provided invalid value",
                    ["locations"] = Locations(v),
                    ["extensions"] = new JsonObject { ["code"] = "INVALID_VARIABLE", ["value"] = null },
                });
            _vars[name] = value;
        }
        // The root types are known: a field they do not have is refused before anything runs, as Shopify does.
        var rootType = op.Operation == OperationType.Mutation ? "Mutation" : "QueryRoot";
        foreach (var (key, fields) in Collect(op.SelectionSet.Selections, rootType, null))
        {
            var n = fields[0].Name.StringValue;
            if (!IsRootField(n, rootType == "Mutation"))
                Errors.Add(new JsonObject
                {
                    ["message"] = $"Field '{n}' doesn't exist on type '{rootType}'", ["locations"] = Locations(fields[0]),
                    ["path"] = new JsonArray(op.Operation == OperationType.Mutation ? "mutation" : "query", key),
                    ["extensions"] = new JsonObject { ["code"] = "undefinedField", ["typeName"] = rootType, ["fieldName"] = n },
                });
        }
        return Errors.Count == 0;
    }

    /// <summary>
    /// Only the two bulk-operation mutations exist here. Prepare refuses any other mutation, such
    /// as productCreate or bulkOperationRunMutation, as a field missing from Mutation, though
    /// Shopify's Admin API defines both.
    /// </summary>
    static bool IsRootField(string n, bool mutation) => mutation
        ? n is "bulkOperationRunQuery" or "bulkOperationCancel" or "__typename"
        : n == "__typename" || RootFields.Contains(n) || ShopData.Lists.ContainsKey(n) || ShopData.Lists.ContainsKey(n + "s")
          || (n.EndsWith("Count") && ShopData.Lists.ContainsKey(n[..^5]));

    // ---------- selection ----------

    List<(string Key, List<GraphQLField> Fields)> Collect(List<ASTNode> selections, string type, JsonObject src)
    {
        var result = new List<(string, List<GraphQLField>)>();
        void Walk(IEnumerable<ASTNode> sels)
        {
            foreach (var s in sels)
                switch (s)
                {
                    case GraphQLField f:
                        var key = (f.Alias?.Name ?? f.Name).StringValue;
                        var i = result.FindIndex(r => r.Item1 == key);
                        if (i < 0) result.Add((key, new List<GraphQLField> { f })); else result[i].Item2.Add(f);
                        break;
                    case GraphQLInlineFragment inl when Matches(inl.TypeCondition, type, src):
                        Walk(inl.SelectionSet.Selections);
                        break;
                    case GraphQLFragmentSpread sp when _frags.TryGetValue(sp.FragmentName.Name.StringValue, out var fd) && Matches(fd.TypeCondition, type, src):
                        Walk(fd.SelectionSet.Selections);
                        break;
                }
        }
        Walk(selections);
        return result;
    }

    static bool Matches(GraphQLTypeCondition cond, string type, JsonObject src) =>
        cond == null || cond.Type.Name.StringValue == type || (cond.Type.Name.StringValue == "Node" && src?["id"] != null);

    JsonObject SelectFields(JsonObject src, string type, List<ASTNode> selections, List<object> path)
    {
        var result = new JsonObject();
        foreach (var (key, fields) in Collect(selections, type, src))
        {
            path.Add(key);
            var value = ResolveField(src, type, fields, path);
            path.RemoveAt(path.Count - 1);
            if (!ReferenceEquals(value, Omit)) result[key] = value;
        }
        return result;
    }

    JsonNode Select(JsonObject src, string hint, List<ASTNode> selections, List<object> path)
    {
        if (_muted == 0) ActualCost++;
        return SelectFields(src, TypeOf(src, hint), selections, path);
    }

    static string TypeOf(JsonObject o, string hint) =>
        (string)o["__typename"] ?? ShopData.GidType((string)o["id"]) ?? hint;

    static List<ASTNode> Sub(List<GraphQLField> fields)
    {
        var list = fields.Where(f => f.SelectionSet != null).SelectMany(f => f.SelectionSet.Selections).ToList();
        return list.Count == 0 ? null : list;
    }

    JsonNode ResolveField(JsonObject src, string type, List<GraphQLField> fields, List<object> path)
    {
        var f = _field = fields[0];
        var name = f.Name.StringValue;
        if (name == "__typename") return type;
        var args = Args(f);
        var sub = Sub(fields);
        var hint = ShopData.Lists.TryGetValue(name, out var t) ? t.Types[0] : char.ToUpperInvariant(name[0]) + name[1..];   // type of id-less objects
        object raw;
        if (type is "QueryRoot" or "Mutation") raw = Root(name, args, path);
        else if (type == "Shop" && name == "shopPolicies" && !Has("read_legal_policies"))
            return Denied(name, "read_legal_policies", path);
        else raw = Get(src, type, name);
        return Complete(raw, args, sub, path, hint);
    }

    JsonNode Complete(object raw, Dictionary<string, JsonNode> args, List<ASTNode> sub, List<object> path, string hint)
    {
        if (raw is JsonObject r && ReferenceEquals(r, Omit)) return Omit;
        if (sub == null) return raw is JsonNode n ? Scalar(n) : null;
        if (raw is JsonValue v && v.TryGetValue(out string gid)) raw = shop.Find(gid);   // a reference by id
        var inPage = raw is JsonArray { Parent: JsonObject p } && p.ContainsKey("pageInfo");   // each node of a page counts
        if (raw is JsonArray arr) raw = arr.ToList();
        if (raw is List<JsonNode> items)
        {
            items = FilterArgs(items.Select(x => x is JsonValue xv && xv.TryGetValue(out string g) ? shop.Find(g) : x).ToList(), args);
            if (IsConnection(sub)) return Connection(items.OfType<JsonObject>().ToList(), args, sub, path, hint);
            var list = new JsonArray();
            for (var i = 0; i < items.Count; i++)
            {
                path.Add(i);
                if (i == 1 && !inPage) _muted++;
                var owner = _owner;
                _owner = items[i] is JsonObject e ? Str(e["id"]) ?? owner : owner;
                list.Add(items[i] is JsonObject o ? Select(o, hint, sub, path) : null);
                _owner = owner;
                path.RemoveAt(path.Count - 1);
            }
            if (items.Count > 1 && !inPage) _muted--;
            return list;
        }
        return raw is JsonObject obj ? Select(obj, hint, sub, path) : null;
    }

    JsonNode Scalar(JsonNode n) =>
        n is JsonValue v && v.TryGetValue(out string s) && s.Contains("{host}") ? s.Replace("{host}", Host) : n.DeepClone();

    public string Host { get; init; } = "";

    /// <summary>Generic filter for list arguments such as quantities(names:), translations(locale:), metafields(namespace:).</summary>
    static List<JsonNode> FilterArgs(List<JsonNode> items, Dictionary<string, JsonNode> args)
    {
        foreach (var (arg, value) in args)
        {
            if (PagingArgs.Contains(arg) || value == null) continue;
            var many = value is JsonArray;
            var prop = many && arg.EndsWith('s') ? arg[..^1] : arg;
            if (!items.Any(x => x is JsonObject o && o.ContainsKey(prop))) continue;
            var wanted = many ? value.AsArray().Select(Str).ToHashSet(StringComparer.OrdinalIgnoreCase) : [Str(value)];
            items = items.Where(x => x is JsonObject o && wanted.Contains(Str(o[prop]) ?? "")).ToList();
        }
        return items;
    }

    static long? Num(JsonNode n) => n is JsonValue && long.TryParse(n.ToJsonString(), out var x) ? x : null;

    static string Str(JsonNode n) => n is JsonValue v && v.TryGetValue(out string s) ? s : n?.ToJsonString();

    static bool IsConnection(List<ASTNode> sub) =>
        sub.Any(s => s is GraphQLField f && f.Name.StringValue is "nodes" or "edges" or "pageInfo"
                  || s is GraphQLInlineFragment i && IsConnection(i.SelectionSet.Selections));

    /// <summary>The node selections of a connection: nodes{…} and edges{node{…}} merged.</summary>
    List<ASTNode> NodeSelections(List<ASTNode> sub)
    {
        var result = new List<ASTNode>();
        foreach (var (_, fs) in Collect(sub, "Connection", null))
            if (fs[0].Name.StringValue == "nodes") result.AddRange(Sub(fs) ?? []);
            else if (fs[0].Name.StringValue == "edges" && Sub(fs) is { } edges)
                foreach (var (_, nfs) in Collect(edges, "Edge", null))
                    if (nfs[0].Name.StringValue == "node") result.AddRange(Sub(nfs) ?? []);
        return result;
    }

    // ---------- connections ----------

    JsonNode Connection(List<JsonObject> items, Dictionary<string, JsonNode> args, List<ASTNode> sub, List<object> path, string hint)
    {
        if (Str(args.GetValueOrDefault("query")) is { Length: > 0 } q)
        {
            var pred = SearchQuery.Parse(q, (o, p) => Get(o, TypeOf(o, hint), p) switch { JsonNode n => n, List<JsonNode> l => new JsonArray(l.Select(x => x?.DeepClone()).ToArray()), _ => null }, items);
            items = items.Where(pred).ToList();
        }
        if (Str(args.GetValueOrDefault("sortKey")) is { } sortKey && sortKey != "RELEVANCE")
        {
            var prop = SearchQuery.Camel(sortKey);
            // Sort values are compared as ordinal strings, so numeric keys sort as text: values 9
            // and 10 come out as 10, then 9. Shopify orders such keys by value. Ties fall back to
            // the numeric id.
            items = sortKey == "ID"
                ? items.OrderBy(x => ShopData.LegacyId((string)x["id"])).ToList()
                : items.OrderBy(x => Str(x[prop]) ?? "", StringComparer.Ordinal).ThenBy(x => ShopData.LegacyId((string)x["id"])).ToList();
        }
        if (args.GetValueOrDefault("reverse") is JsonValue rv && rv.TryGetValue(out bool rev) && rev) items.Reverse();
        // Only forward paging exists. The last and before arguments are accepted but never read,
        // so a page asked for with last alone fails below with the first-or-last error. Shopify
        // pages backward from the end or from the before cursor.
        var first = Num(args.GetValueOrDefault("first"));
        var start = 0;
        if (Str(args.GetValueOrDefault("after")) is { } after)
        {
            start = items.FindIndex(x => Cursor(x) == after) + 1;
            if (start == 0) { Error("Invalid cursor for current pagination sort.", path, null); return null; }
        }
        var nodes = items.Skip(start).Take((int)Math.Min(first ?? int.MaxValue, int.MaxValue)).ToList();
        if (bulk)
        {
            if (_pending == null) Emit(nodes, sub, null, hint);
            else
            {
                var owner = _owner;
                _pending.Add(parent => Emit(nodes, sub, owner ?? parent, hint));
            }
            return Omit;
        }
        if (first == null) { Error("you must provide one of first or last", path, null); return null; }
        if (first is > 250 or < 0) { Error("The first argument must be between 0 and 250.", path, null); return null; }
        if (_muted == 0) ActualCost++;
        // The page as a plain object (nodes by reference where they have ids), answered like any other object.
        JsonNode Ref(JsonObject n) => n["id"] is JsonValue id && shop.Find((string)id) == n ? id.DeepClone() : n.DeepClone();
        var page = new JsonObject
        {
            ["nodes"] = new JsonArray(nodes.Select(Ref).ToArray()),
            ["edges"] = new JsonArray(nodes.Select(n => (JsonNode)new JsonObject { ["cursor"] = Cursor(n), ["node"] = Ref(n) }).ToArray()),
            ["pageInfo"] = new JsonObject
            {
                ["hasNextPage"] = start + nodes.Count < items.Count, ["hasPreviousPage"] = start > 0,
                ["startCursor"] = nodes.Count > 0 ? Cursor(nodes[0]) : null, ["endCursor"] = nodes.Count > 0 ? Cursor(nodes[^1]) : null,
            },
        };
        return SelectFields(page, hint + "Connection", sub, path);
    }

    /// <summary>An opaque cursor: the node's id, or a digest of an id-less node.</summary>
    static string Cursor(JsonObject o) => Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"last_id\":\""
        + (Str(o["id"]) ?? Str(o["resourceId"]) ?? Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(o.ToJsonString())))) + "\"}"));

    /// <summary>Bulk: writes one line per node, then the lines of its nested connections with __parentId.</summary>
    void Emit(List<JsonObject> items, List<ASTNode> sub, string parent, string hint)
    {
        var selections = NodeSelections(sub);
        foreach (var item in items)
        {
            var saved = _pending;
            _pending = new List<Action<string>>();
            var line = SelectFields(item, TypeOf(item, hint), selections, new List<object>());
            if (parent != null) line["__parentId"] = parent; else Roots++;
            Lines.Add(line.ToJsonString(Json));
            var nested = _pending;
            _pending = saved;
            foreach (var write in nested) write((string)item["id"] ?? parent);
        }
    }

    // ---------- field values ----------

    /// <summary>A field of a node: from the data, else computed from related records.</summary>
    public object Get(JsonObject o, string type, string name)
    {
        if (o.TryGetPropertyValue(name, out var v)) return v;
        if (Reverse.TryGetValue(type + "." + name, out var rel))
        {
            var id = (string)o["id"];
            var list = shop.OfType(rel.Type).Where(x => x[rel.Via] is JsonArray a ? a.Any(e => (string)e == id) : (string)x[rel.Via] == id)
                .Where(x => ShopData.Visible(x, scopes)).Cast<JsonNode>().ToList();
            return rel.Single ? list.FirstOrDefault() : list;
        }
        if (name.EndsWith("Count") && name.Length > 5 && Get(o, type, name[..^5]) is { } many)
            return Count(many is List<JsonNode> l ? l.Count : many is JsonArray a ? a.Count : 0, null);
        // The node that holds this one, e.g. a variant's product or a level's inventory item.
        if (o.Parent?.Parent is JsonObject owner && TypeOf(owner, null)?.EndsWith(char.ToUpperInvariant(name[0]) + name[1..]) == true) return owner;
        return null;
    }

    static JsonObject Count(int count, int? limit) => limit is { } l && count > l
        ? new JsonObject { ["count"] = l, ["precision"] = "AT_LEAST" }
        : new JsonObject { ["count"] = count, ["precision"] = "EXACT" };

    bool Has(string scope) => scopes.Contains(scope) || scopes.Contains(scope.Replace("read_", "write_"));

    JsonNode Denied(string field, string scope, List<object> path)
    {
        Error($"Access denied for {field} field. Required access: `{scope}` access scope.", path, "ACCESS_DENIED");
        return null;
    }

    bool Error(string message, List<object> path, string code)
    {
        var e = new JsonObject { ["message"] = message };
        if (_field != null) e["locations"] = Locations(_field);
        if (path != null) e["path"] = new JsonArray(path.Select(p => p is int i ? JsonValue.Create(i) : (JsonNode)JsonValue.Create((string)p)).ToArray());
        if (code != null) e["extensions"] = new JsonObject { ["code"] = code };
        Errors.Add(e);
        return false;
    }

    List<JsonNode> Nodes(string listName) =>
        ShopData.Lists[listName].Types.SelectMany(shop.OfType).Where(x => ShopData.Visible(x, scopes)).Cast<JsonNode>().ToList();

    /// <summary>A node by id, if the token may read its type.</summary>
    object Lookup(string gid, string field, List<object> path)
    {
        var o = shop.Find(gid);
        var type = ShopData.GidType(gid);
        if (type != null && ShopData.TypeScopes.TryGetValue(type, out var scope) && !Has(scope)) return Denied(field, scope, path);
        if (type == "BulkOperation") return shop.BulkById(gid)?.ToJson(DateTime.UtcNow);
        return o != null && ShopData.Visible(o, scopes) ? o : null;
    }

    object Root(string name, Dictionary<string, JsonNode> args, List<object> path)
    {
        string Arg(string a) => Str(args.GetValueOrDefault(a));
        switch (name)
        {
            case "shop": return shop.Root["shop"];
            case "publicApiVersions": return shop.Root["publicApiVersions"];
            case "currentAppInstallation":
            case "appInstallation":
                // The id argument of appInstallation is not read: both fields describe the calling
                // app, with the token's scopes as accessScopes. Shopify's appInstallation(id:)
                // looks up the installation with that id.
                return new JsonObject
                {
                    ["id"] = "gid://shopify/AppInstallation/1", ["app"] = shop.Root["app"]?.DeepClone(),
                    ["accessScopes"] = new JsonArray(scopes.Order().Select(s => (JsonNode)new JsonObject { ["handle"] = s }).ToArray()),
                };
            case "shopLocales": return Has("read_locales") ? shop.Root["shopLocales"] : Denied(name, "read_locales", path);
            case "node": return Lookup(Arg("id"), name, path);
            case "nodes":
                var ids = args.GetValueOrDefault("ids") as JsonArray ?? new JsonArray();
                return ids.Select((id, i) => { path.Add(i); var o = Lookup(Str(id), name, path); path.RemoveAt(path.Count - 1); return o as JsonNode; }).ToList();
            case "bulkOperation": return shop.BulkById(Arg("id"))?.ToJson(DateTime.UtcNow);
            case "currentBulkOperation": return shop.Latest()?.ToJson(DateTime.UtcNow);
            case "translatableResources":
            case "translatableResourcesByIds":
            case "translatableResource":
                if (!Has("read_translations")) return Denied(name, "read_translations", path);
                if (name == "translatableResource") return shop.TranslatableById(Arg("resourceId"));
                return name == "translatableResources"
                    ? shop.Translatable(Arg("resourceType"))
                    : (args.GetValueOrDefault("resourceIds") as JsonArray ?? new JsonArray()).Select(i => (JsonNode)shop.TranslatableById(Str(i))).Where(x => x != null).ToList();
            case "bulkOperationRunQuery": return StartBulk(Arg("query"));
            case "bulkOperationCancel": return CancelBulk(Arg("id"));
        }
        var countOf = name.EndsWith("Count") ? name[..^5] : null;
        var listName = countOf != null && ShopData.Lists.ContainsKey(countOf) ? countOf : ShopData.Lists.ContainsKey(name) ? name : null;
        if (listName == null)     // product(id:), order(id:), ...
            return ShopData.Lists[name + "s"].Types.Contains(ShopData.GidType(Arg("id"))) ? Lookup(Arg("id"), name, path) : null;
        var scope = ShopData.Lists[listName].Scope;
        if (!Has(scope)) return Denied(name, scope, path);
        var items = Nodes(listName);
        if (listName == "locations")
            items = items.Where(x => (Str(args.GetValueOrDefault("includeInactive")) == "true" || (bool?)x["isActive"] != false)
                                  && (Str(args.GetValueOrDefault("includeLegacy")) == "true" || (bool?)x["isFulfillmentService"] != true)).ToList();
        if (countOf == null) return items;
        var objects = items.OfType<JsonObject>().ToList();
        if (Arg("query") is { Length: > 0 } q)
            objects = objects.Where(SearchQuery.Parse(q, (o, p) => Get(o, TypeOf(o, null), p) as JsonNode, objects)).ToList();
        return Count(objects.Count, (int?)Num(args.GetValueOrDefault("limit")) ?? 10000);
    }

    // ---------- bulk operations ----------

    JsonObject StartBulk(string query)
    {
        var now = DateTime.UtcNow;
        JsonObject Answer(BulkOperation op, string error, string code) => new()
        {
            ["bulkOperation"] = op?.ToJson(now, justCreated: true),
            ["userErrors"] = error == null ? new JsonArray() : new JsonArray(new JsonObject { ["field"] = code == null ? new JsonArray("query") : null, ["message"] = error, ["code"] = code }),
        };
        lock (shop.Bulk)
        {
            if (shop.Bulk.LastOrDefault() is { } running && !running.Finished(now))
                return Answer(null, $"A bulk query operation for this app and shop is already in progress: {running.Id}.", "OPERATION_IN_PROGRESS");
            var runner = new Executor(shop, scopes, bulk: true) { Host = Host };
            if (runner.RunBulk(query) is { } invalid) return Answer(null, invalid, null);
            var file = Encoding.UTF8.GetBytes(string.Concat(runner.Lines.Select(l => l + "\n")));
            // The whole result file is built at once when the operation starts, from the data as
            // it is then. DueAt only delays when the operation shows as finished, whereas Shopify
            // runs the query in the background.
            var op = new BulkOperation
            {
                Id = "gid://shopify/BulkOperation/" + (shop.Bulk.Count + 1), Query = query, CreatedAt = now, DueAt = now + shop.BulkDelay,
                ErrorCode = runner.Errors.Any(e => (string)e!["extensions"]?["code"] == "ACCESS_DENIED") ? "ACCESS_DENIED" : null,
                File = file, Objects = runner.Lines.Count, Roots = runner.Roots,
            };
            shop.Bulk.Add(op);
            return Answer(op, null, null);
        }
    }

    JsonObject CancelBulk(string id)
    {
        var now = DateTime.UtcNow;
        var op = shop.BulkById(id);
        string error = op == null ? "Bulk operation does not exist" : op.Finished(now) ? $"A bulk operation cannot be canceled when it is {op.ToJson(now)["status"]!.ToString().ToLowerInvariant()}" : null;
        if (error == null) op.CanceledAt = now;
        return new JsonObject
        {
            ["bulkOperation"] = op?.ToJson(now),
            ["userErrors"] = error == null ? new JsonArray() : new JsonArray(new JsonObject { ["field"] = new JsonArray("id"), ["message"] = error }),
        };
    }

    // ---------- arguments, cost ----------

    Dictionary<string, JsonNode> Args(GraphQLField f) =>
        (f.Arguments?.Items ?? []).ToDictionary(a => a.Name.StringValue, a => Value(a.Value));

    JsonNode Value(GraphQLValue v) => v switch
    {
        GraphQLVariable var => _vars.GetValueOrDefault(var.Name.StringValue)?.DeepClone(),
        GraphQLIntValue i => JsonValue.Create(long.Parse(i.Value.ToString(), CultureInfo.InvariantCulture)),
        GraphQLFloatValue fl => JsonValue.Create(double.Parse(fl.Value.ToString(), CultureInfo.InvariantCulture)),
        GraphQLStringValue s => JsonValue.Create(s.Value.ToString()),
        GraphQLBooleanValue b => JsonValue.Create(b.BoolValue),
        GraphQLEnumValue e => JsonValue.Create(e.Name.StringValue),
        GraphQLListValue l => new JsonArray((l.Values ?? []).Select(Value).ToArray()),
        GraphQLObjectValue o => new JsonObject((o.Fields ?? []).Select(x => KeyValuePair.Create(x.Name.StringValue, Value(x.Value)))),
        _ => null,
    };

    /// <summary>Requested cost, roughly as Shopify computes it: objects 1, scalars 0, a connection 2 + first × node cost,
    /// the dearest branch of fragments on different types.</summary>
    int Cost(List<ASTNode> selections)
    {
        var sum = 0;
        var byType = new Dictionary<string, int>();
        foreach (var s in selections)
            switch (s)
            {
                case GraphQLField { SelectionSet: not null } f when f.Name.StringValue != "pageInfo":
                    var sub = f.SelectionSet.Selections;
                    var args = Args(f);
                    if (IsConnection(sub))
                        sum += 2 + (int)Math.Min(int.MaxValue / 4, Math.Max(1L, Num(args.GetValueOrDefault("first")) ?? 1) * (1 + Cost(NodeSelections(sub))));
                    else
                        sum += (args.GetValueOrDefault("ids") is JsonArray ids ? Math.Max(1, ids.Count) : 1) * (1 + Cost(sub));
                    break;
                case GraphQLInlineFragment i:
                    var key = i.TypeCondition?.Type.Name.StringValue ?? "";
                    byType[key] = byType.GetValueOrDefault(key) + Cost(i.SelectionSet.Selections);
                    break;
                case GraphQLFragmentSpread sp when _frags.TryGetValue(sp.FragmentName.Name.StringValue, out var fd):
                    var fk = fd.TypeCondition.Type.Name.StringValue;
                    byType[fk] = byType.GetValueOrDefault(fk) + Cost(fd.SelectionSet.Selections);
                    break;
            }
        var untyped = byType.Remove("", out var u) ? u : 0;
        return sum + untyped + (byType.Count == 0 ? 0 : byType.Values.Max());
    }

    JsonArray Locations(ASTNode node)
    {
        if (node.Location.Start <= 0 && node.Location.End <= 0) return null;
        var before = _text[..Math.Min(node.Location.Start, _text.Length)];
        return new JsonArray(new JsonObject { ["line"] = before.Count(c => c == '\n') + 1, ["column"] = before.Length - before.LastIndexOf('\n') });
    }
}
