/*
 * Strips risky HTML with two regex passes.
 */
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;

/// <summary>Removes scripts, iframes, forms, inline styles and event handler attributes from imported HTML.</summary>
public static partial class HtmlSanitizer
{
    /// <summary>
    /// Drops script, iframe and style elements with their content, matched lazily, and lone tags of
    /// those and of form. Form content stays.
    /// </summary>
    [GeneratedRegex(@"<(script|iframe|style)\b[^>]*>.*?</\1\s*>|</?(script|iframe|style|form)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ElementRegex();

    [GeneratedRegex(@"\s(on\w+|style)\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase)]
    private static partial Regex AttributeRegex();

    /// <summary>
    /// Null or empty input gives an empty string. Elements are removed first, then on* and style
    /// attributes.
    /// </summary>
    public static string Sanitize(string html) =>
        string.IsNullOrEmpty(html) ? string.Empty : AttributeRegex().Replace(ElementRegex().Replace(html, string.Empty), string.Empty);
}
