// Stand-in for nopCommerce's Nop.Core.CommonHelper e-mail check, written from the plug-in's calls.
using System.Text.RegularExpressions;

namespace Nop.Core;

public static partial class CommonHelper
{
    private static readonly Regex _emailRegex = new(@"^(?:[\w\!\#\$\%\&\'\*\+\-\/\=\?\^\`\{\|\}\~]+\.)*[\w\!\#\$\%\&\'\*\+\-\/\=\?\^\`\{\|\}\~]+@(?:(?:(?:[a-zA-Z0-9](?:[a-zA-Z0-9\-](?!\.)){0,61}[a-zA-Z0-9]?\.)+[a-zA-Z0-9](?:[a-zA-Z0-9\-](?!$)){0,61}[a-zA-Z0-9]?)|(?:\[(?:(?:[01]?\d{1,2}|2[0-4]\d|25[0-5])\.){3}(?:[01]?\d{1,2}|2[0-4]\d|25[0-5])\]))$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>True when the text is a valid e-mail address.</summary>
    public static bool IsValidEmail(string email) => !string.IsNullOrEmpty(email) && _emailRegex.IsMatch(email.Trim());
}
