// Stand-in for nopCommerce's Nop.Core.Domain.Messages, written from the plug-in's calls.
namespace Nop.Core.Domain.Messages;

/// <summary>An e-mail waiting to be sent.</summary>
public partial class QueuedEmail : BaseEntity
{
    public string To { get; set; }
    public string ToName { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
