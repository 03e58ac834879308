using System.Net;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;

/// <summary>
/// HTML cleaning helpers used when converting Shopify rich text to nopCommerce descriptions.
/// </summary>
public static partial class HtmlHelper
{
    [GeneratedRegex(@"<(script|style)[^>]*>[\s\S]*?</\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled)]
    private static partial Regex ScriptStyleRegex();

    [GeneratedRegex(@"<\s*br\s*/?\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex BreakRegex();

    [GeneratedRegex(@"<[^>]+>", RegexOptions.Compiled)]
    private static partial Regex TagRegex();

    [GeneratedRegex(@"[ \t]+", RegexOptions.Compiled)]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"</\s*p[^>]*>", RegexOptions.Compiled)]
    private static partial Regex ParagraphCloseRegex();

    [GeneratedRegex(@"^(chkbx-|rd-|val-)+", RegexOptions.Compiled)]
    private static partial Regex MarkerRegex();

    /// <summary>
    /// Returns the body HTML, optionally passed through HtmlSanitizer.
    /// </summary>
    public static string Sanitize(string html, bool sanitize)
    {
        if (string.IsNullOrEmpty(html) || !sanitize)
        {
            return html ?? string.Empty;
        }

        return HtmlSanitizer.Sanitize(html).Trim();
    }

    /// <summary>
    /// Converts HTML to readable plain text.
    /// </summary>
    public static string TextFromHtml(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return string.Empty;
        }

        var text = ScriptStyleRegex().Replace(html, string.Empty);
        text = BreakRegex().Replace(text, "\n");
        text = ParagraphCloseRegex().Replace(text, "\n");
        text = TagRegex().Replace(text, string.Empty);
        text = WebUtility.HtmlDecode(text);
        text = WhitespaceRegex().Replace(text, " ");

        return text.Trim();
    }

    /// <summary>
    /// Shortens text to a maximum length without cutting words apart when possible.
    /// </summary>
    public static string Truncate(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
        {
            return text ?? string.Empty;
        }

        var shortened = text[..(maxLength - 1)];
        var lastSpace = shortened.LastIndexOf(' ');

        if (lastSpace > maxLength / 2)
        {
            shortened = shortened[..lastSpace];
        }

        return shortened.TrimEnd(' ', ',', '.', ';', ':') + "…";
    }

    /// <summary>
    /// Collapses line breaks and repeated whitespace.
    /// </summary>
    public static string SingleLine(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        return WhitespaceRegex().Replace(text.Replace('\r', ' ').Replace('\n', ' '), " ").Trim();
    }

    /// <summary>
    /// Removes the chkbx-, rd- and val- markers that a code starts with.
    /// </summary>
    public static string Code(string code)
    {
        if (string.IsNullOrEmpty(code))
        {
            return code;
        }

        return MarkerRegex().Replace(code, string.Empty).Trim();
    }

    public static string Encode(string text) => WebUtility.HtmlEncode(text ?? string.Empty);
}
