/*
 * Holds the outcome of one Shopify GraphQL call (HTTP status, request and response bodies, parsed
 * data, cost figures and the error list) and turns those errors into flags and readable text. The
 * throttle, access-denied and max-cost flags compare error codes without regard to case.
 * RequiredScope asks ShopifyGraphQlClient.ParseRequiredScope for the first non-empty scope in the
 * messages, and does so only when access was denied. ErrorMessage merges the single Error string
 * with the per-error messages, and FormatDetails builds a truncated log block from the endpoint,
 * request, status line, body and that merged message.
 */
using System.Text;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;

public class GraphQlResponse
{
    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }
    public string Url { get; set; }
    public string RequestBody { get; set; }
    public string Body { get; set; }
    public JsonElement Data { get; set; }
    public CostInfo Cost { get; set; }
    public string Error { get; set; }
    public int DurationMs { get; set; }
    public IList<GraphQlError> Errors { get; set; } = new List<GraphQlError>();

    public bool IsThrottled => Errors.Any(error => string.Equals(error.Code, "THROTTLED", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Access denial is also detected from message text alone, so an error that has no code but
    /// says "Access Denied" still sets the flag.
    /// </summary>
    public bool IsAccessDenied => Errors.Any(error => string.Equals(error.Code, "ACCESS_DENIED", StringComparison.OrdinalIgnoreCase)
        || (error.Message?.Contains("access denied", StringComparison.OrdinalIgnoreCase) ?? false));
    public bool IsMaxCostExceeded => Errors.Any(error => string.Equals(error.Code, "MAX_COST_EXCEEDED", StringComparison.OrdinalIgnoreCase));

    public string RequiredScope => IsAccessDenied
        ? Errors.Select(error => ShopifyGraphQlClient.ParseRequiredScope(error.Message)).FirstOrDefault(scope => !string.IsNullOrEmpty(scope))
        : null;

    public string ErrorMessage
    {
        get
        {
            var messages = Errors
                .Select(error => string.IsNullOrEmpty(error.Code) ? error.Message : $"{error.Message} [{error.Code}]")
                .Where(message => !string.IsNullOrEmpty(message))
                .Distinct()
                .ToList();

            // Error goes first only when it does not already contain one of the listed messages,
            // so the same text is not repeated in the joined result.
            if (!string.IsNullOrEmpty(Error) && !messages.Any(message => Error.Contains(message)))
                messages.Insert(0, Error);

            // With no Error and no non-empty messages, the generic sentence is returned, so
            // callers never get an empty string.
            return messages.Any() ? string.Join(" | ", messages) : "Shopify GraphQL request failed.";
        }
    }

    public string FormatDetails()
    {
        var builder = new StringBuilder();
        builder.AppendLine($"Endpoint: {Url}");

        if (!string.IsNullOrEmpty(RequestBody))
            builder.AppendLine(ShopifyGraphQlClient.Truncate(RequestBody, 10000));

        builder.AppendLine();
        // A StatusCode of 0 means no HTTP status was recorded, so the status and duration sentence
        // is replaced by a plain heading.
        builder.AppendLine(StatusCode > 0 ? $"Shopify responded with HTTP {StatusCode} in {DurationMs} ms." : "Shopify response:");

        if (!string.IsNullOrEmpty(Body))
            builder.AppendLine(Body);

        if (!string.IsNullOrEmpty(Error) || Errors.Any())
        {
            builder.AppendLine();
            builder.AppendLine($"Details: {ErrorMessage}");
        }

        // The request was already capped at 10000 characters; this second cap limits the whole
        // block, body included, to the configured log length.
        return ShopifyGraphQlClient.Truncate(builder.ToString().TrimEnd(), ShopifyMigrationDefaults.MaxLoggedBodyLength);
    }
}

public class GraphQlError
{
    public string Message { get; set; }
    public string Code { get; set; }
    public string Path { get; set; }
}

public class CostInfo
{
    public double RequestedQueryCost { get; set; }
    public double ActualQueryCost { get; set; }
    public double MaximumAvailable { get; set; }
    public double CurrentlyAvailable { get; set; }
    public double RestoreRate { get; set; }
    public DateTime MeasuredOnUtc { get; set; }
}
