using Microsoft.AspNetCore.Hosting;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Logger;

/// <summary>
/// The plug-in's debug log: a plain-text file under App_Data, one timestamped line per message.
/// </summary>
public class FNSLogger
{
    private const string FileName = "ShopifyMigrationToolkit.log";
    private static readonly SemaphoreSlim _lock = new(1, 1);

    protected readonly string _filePath;

    public FNSLogger(IWebHostEnvironment webHostEnvironment)
    {
        _filePath = Path.Combine(webHostEnvironment.ContentRootPath, "App_Data", FileName);
    }

    public virtual string GetFileName() => FileName;

    /// <summary>Appends the message to the log file, with the UTC time.</summary>
    public virtual async Task LogMessageAsync(string message)
    {
        await _lock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            await File.AppendAllTextAsync(_filePath, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Deletes the log file; returns the error text, or null on success.</summary>
    public virtual async Task<string> ClearLogFileAsync()
    {
        await _lock.WaitAsync();
        try
        {
            if (File.Exists(_filePath))
                File.Delete(_filePath);
            return null;
        }
        catch (Exception exception)
        {
            return exception.Message;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>The log file's content; null with an empty error when there is no file.</summary>
    public virtual async Task<(byte[] logFile, string error)> ReadAllBytesAsync()
    {
        await _lock.WaitAsync();
        try
        {
            return File.Exists(_filePath) ? (await File.ReadAllBytesAsync(_filePath), string.Empty) : (null, string.Empty);
        }
        catch (Exception exception)
        {
            return (null, exception.Message);
        }
        finally
        {
            _lock.Release();
        }
    }
}
