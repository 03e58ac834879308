// Stand-in for nopCommerce's Nop.Core.CommonHelper: the e-mail check the plug-in's blog step uses for comment authors.
using System.Net.Mail;

namespace Nop.Core;

public static partial class CommonHelper
{
    /// <summary>True for a syntactically valid e-mail address.</summary>
    public static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;

        email = email.Trim();
        return MailAddress.TryCreate(email, out var address) && address.Address == email && email.Contains('.', StringComparison.Ordinal);
    }
}
