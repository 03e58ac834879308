// Stand-in for nopCommerce's Nop.Services.Logging, written from the plug-in's calls.
using Nop.Core.Domain.Logging;
using Nop.Data;

namespace Nop.Services.Logging;

public partial interface ILogger
{
    Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "");
    Task WarningAsync(string message, Exception exception = null);
    Task ErrorAsync(string message, Exception exception = null);
}

/// <summary>nopCommerce's system log, kept in the Log table.</summary>
public partial class DefaultLogger : ILogger
{
    protected readonly IRepository<Log> _logRepository;

    public DefaultLogger(IRepository<Log> logRepository)
    {
        _logRepository = logRepository;
    }

    /// <summary>
    /// Unlike nopCommerce's logger, this records no customer, IP address, page URL or referrer URL,
    /// and it does not check the ignore list.
    /// </summary>
    public virtual async Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "") =>
        await _logRepository.InsertAsync(new Log { LogLevelId = (int)logLevel, ShortMessage = shortMessage, FullMessage = fullMessage, CreatedOnUtc = DateTime.UtcNow });

    public virtual Task WarningAsync(string message, Exception exception = null) => InsertLogAsync(LogLevel.Warning, message, exception?.ToString() ?? string.Empty);

    public virtual Task ErrorAsync(string message, Exception exception = null) => InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? string.Empty);
}
