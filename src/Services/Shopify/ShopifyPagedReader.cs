/*
 * Pages through a Shopify GraphQL connection by cursor. Each request sends the caller's variables
 * plus first set to pageSize and after set to the previous page's end cursor. ReadPagesAsync
 * streams one ShopifyPage per request and stops when the connection path is missing, hasNextPage
 * is false or no end cursor comes back. ReadAllAsync drains it from the first page, with no start
 * cursor and no tolerance for partial errors, into a single list.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;

public class ShopifyPagedReader
{
    protected readonly ShopifyGraphQlClient _client;

    public ShopifyPagedReader(ShopifyGraphQlClient client) => _client = client;

    public virtual async Task<IList<JsonElement>> ReadAllAsync(ShopifyMigrationSettings settings, string query, string connectionPath, IDictionary<string, object> variables, int pageSize, CancellationToken cancellationToken)
    {
        var nodes = new List<JsonElement>();

        await foreach (var page in ReadPagesAsync(settings, query, connectionPath, variables, pageSize, null, false, cancellationToken))
            nodes.AddRange(page.Nodes);

        return nodes;
    }

    public virtual async IAsyncEnumerable<ShopifyPage> ReadPagesAsync(
        ShopifyMigrationSettings settings,
        string query,
        string connectionPath,
        IDictionary<string, object> variables,
        int pageSize,
        string startCursor,
        bool allowPartialErrors,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var after = string.IsNullOrEmpty(startCursor) ? null : startCursor;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The caller's dictionary is copied, not changed, and any "first" or "after" keys it
            // holds are overwritten. after is null on the first request.
            var requestVariables = new Dictionary<string, object>(variables ?? new Dictionary<string, object>())
            {
                ["first"] = pageSize,
                ["after"] = after
            };

            var root = await _client.QueryDataAsync(settings, query, requestVariables, allowPartialErrors, cancellationToken);
            // A missing connection ends the sequence quietly instead of failing.
            if (!root.TryGet(connectionPath, out var connection))
                yield break;

            var page = new ShopifyPage
            {
                Nodes = connection.Nodes(string.Empty),
                HasNextPage = connection.Bool("pageInfo.hasNextPage", false),
                EndCursor = connection.Str("pageInfo.endCursor")
            };

            // Each page is yielded before the next request, so a caller can record EndCursor and
            // later pass it as startCursor to continue from there.
            yield return page;

            // Both checks are needed, because hasNextPage with an empty cursor would send after as
            // null and fetch the first page again.
            if (!page.HasNextPage || string.IsNullOrEmpty(page.EndCursor))
                yield break;

            after = page.EndCursor;
        }
    }
}

public class ShopifyPage
{
    public IList<JsonElement> Nodes { get; set; } = new List<JsonElement>();
    public bool HasNextPage { get; set; }
    public string EndCursor { get; set; }
}
