using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core.Caching;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;

/// <summary>
/// Runs one migration run at a time in the background, under the run lock and in a DI scope of its own.
/// Stopping the host cancels the run, which the engine then records as interrupted.
/// </summary>
public class MigrationJobRunner : IHostedService
{
    protected readonly ILocker _locker;
    protected readonly IServiceScopeFactory _serviceScopeFactory;
    protected readonly CancellationTokenSource _stopping;
    protected readonly object _sync = new();
    protected Task _current = Task.CompletedTask;
    protected int _currentRunId;

    public MigrationJobRunner(ILocker locker, IServiceScopeFactory serviceScopeFactory, IHostApplicationLifetime applicationLifetime)
    {
        _locker = locker;
        _serviceScopeFactory = serviceScopeFactory;
        _stopping = CancellationTokenSource.CreateLinkedTokenSource(applicationLifetime.ApplicationStopping);
    }

    /// <summary>The run being executed; 0 when nothing runs or a run is still starting.</summary>
    public int CurrentRunId => _currentRunId;

    public virtual async Task<bool> IsRunningAsync() =>
        !_current.IsCompleted || await _locker.IsTaskRunningAsync(ShopifyMigrationDefaults.RunLockKey);

    /// <summary>Starts the run in the background, waiting a moment for a finishing run to release the lock; false when another run keeps it.</summary>
    public virtual async Task<bool> TryStartAsync(int runId)
    {
        var deadline = DateTime.UtcNow + ShopifyMigrationDefaults.StartWait;
        while (await IsRunningAsync())
        {
            if (DateTime.UtcNow > deadline || _stopping.IsCancellationRequested)
                return false;

            await Task.Delay(200);
        }

        lock (_sync)
        {
            if (!_current.IsCompleted)
                return false;

            _current = Task.Run(() => RunAsync(runId));
        }

        return true;
    }

    protected virtual async Task RunAsync(int runId)
    {
        await using var scope = _serviceScopeFactory.CreateAsyncScope();
        try
        {
            await _locker.RunWithHeartbeatAsync(ShopifyMigrationDefaults.RunLockKey, ShopifyMigrationDefaults.RunLockExpiration, ShopifyMigrationDefaults.HeartbeatInterval,
                async cancellationToken =>
                {
                    _currentRunId = runId;
                    await scope.ServiceProvider.GetRequiredService<MigrationEngine>().RunAsync(runId, cancellationToken);
                }, _stopping);
        }
        catch (Exception exception)
        {
            await scope.ServiceProvider.GetRequiredService<ILogger>().ErrorAsync($"{ShopifyMigrationDefaults.SystemName} run {runId}: {exception.Message}", exception);
        }
        finally
        {
            _currentRunId = 0;
        }
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Cancels the current run and waits until the engine has recorded it as interrupted.</summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _stopping.Cancel();
        await Task.WhenAny(_current, Task.Delay(Timeout.Infinite, cancellationToken));
    }
}
