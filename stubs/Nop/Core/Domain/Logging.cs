// Stand-in for nopCommerce's Nop.Core.Domain.Logging, written from the plug-in's calls.
namespace Nop.Core.Domain.Logging;

public partial class Log : BaseEntity
{
    public int LogLevelId { get; set; }
    public string ShortMessage { get; set; }
    public string FullMessage { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public enum LogLevel
{
    Debug = 10,
    Information = 20,
    Warning = 30,
    Error = 40
}
