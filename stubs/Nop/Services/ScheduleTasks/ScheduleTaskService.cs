// Stand-in for nopCommerce's Nop.Services.ScheduleTasks, written from the plug-in's calls.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;

namespace Nop.Services.ScheduleTasks;

/// <summary>The work of a schedule task; the class is named by ScheduleTask.Type.</summary>
public partial interface IScheduleTask
{
    Task ExecuteAsync();
}

public partial interface IScheduleTaskService
{
    Task<ScheduleTask> GetTaskByTypeAsync(string type);
    Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
    Task InsertTaskAsync(ScheduleTask task);
    Task UpdateTaskAsync(ScheduleTask task);
    Task DeleteTaskAsync(ScheduleTask task);
}

public partial class ScheduleTaskService : IScheduleTaskService
{
    protected readonly IRepository<ScheduleTask> _taskRepository;

    public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
    {
        _taskRepository = taskRepository;
    }

    public virtual async Task<ScheduleTask> GetTaskByTypeAsync(string type) =>
        string.IsNullOrWhiteSpace(type) ? null : await _taskRepository.Table.Where(task => task.Type == type).OrderByDescending(task => task.Id).FirstOrDefaultAsync();

    /// <summary>The enabled tasks, or all of them with showHidden.</summary>
    public virtual async Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) =>
        await _taskRepository.GetAllAsync(query => query.Where(task => showHidden || task.Enabled).OrderByDescending(task => task.Seconds));

    public virtual async Task InsertTaskAsync(ScheduleTask task) => await _taskRepository.InsertAsync(task);

    public virtual async Task UpdateTaskAsync(ScheduleTask task) => await _taskRepository.UpdateAsync(task);

    public virtual async Task DeleteTaskAsync(ScheduleTask task) => await _taskRepository.DeleteAsync(task);
}

public partial interface IScheduleTaskRunner
{
    /// <summary>Runs the task once in the caller's scope and records its start, end and success.</summary>
    Task ExecuteAsync(ScheduleTask scheduleTask, bool forceRun = false, bool throwException = false);
}

public partial class ScheduleTaskRunner : IScheduleTaskRunner
{
    protected readonly ILogger<ScheduleTaskRunner> _logger;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly IServiceProvider _serviceProvider;

    public ScheduleTaskRunner(ILogger<ScheduleTaskRunner> logger, IScheduleTaskService scheduleTaskService, IServiceProvider serviceProvider)
    {
        _logger = logger;
        _scheduleTaskService = scheduleTaskService;
        _serviceProvider = serviceProvider;
    }

    /// <summary>Finds the task's class by its assembly-qualified name, else by its full name among the loaded assemblies.</summary>
    protected virtual Type FindType(string typeName) =>
        Type.GetType(typeName) ?? AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType(typeName.Split(',')[0].Trim()))
            .FirstOrDefault(type => type != null);

    public virtual async Task ExecuteAsync(ScheduleTask scheduleTask, bool forceRun = false, bool throwException = false)
    {
        if (!scheduleTask.Enabled && !forceRun)
            return;

        scheduleTask.LastStartUtc = DateTime.UtcNow;
        await _scheduleTaskService.UpdateTaskAsync(scheduleTask);

        try
        {
            var type = FindType(scheduleTask.Type) ?? throw new InvalidOperationException($"Schedule task ({scheduleTask.Type}) cannot be instantiated");
            var task = (IScheduleTask)(_serviceProvider.GetService(type) ?? ActivatorUtilities.CreateInstance(_serviceProvider, type));
            await task.ExecuteAsync();
            scheduleTask.LastEndUtc = scheduleTask.LastSuccessUtc = DateTime.UtcNow;
        }
        catch (Exception exception)
        {
            scheduleTask.LastEndUtc = DateTime.UtcNow;
            if (scheduleTask.StopOnError)
                scheduleTask.Enabled = false;

            _logger.LogError(exception, "Error while running the '{Name}' schedule task. {Message}", scheduleTask.Name, exception.Message);
            if (throwException)
                throw;
        }
        finally
        {
            await _scheduleTaskService.UpdateTaskAsync(scheduleTask);
        }
    }
}

/// <summary>Runs each enabled task every Seconds, each run in a DI scope of its own; the setting Nop:RunScheduleTasks turns it off.</summary>
public partial class ScheduleTaskBackgroundService : BackgroundService
{
    protected readonly ILogger<ScheduleTaskBackgroundService> _logger;
    protected readonly IServiceScopeFactory _serviceScopeFactory;
    protected readonly ConcurrentDictionary<int, Task> _running = new();

    public ScheduleTaskBackgroundService(ILogger<ScheduleTaskBackgroundService> logger, IServiceScopeFactory serviceScopeFactory)
    {
        _logger = logger;
        _serviceScopeFactory = serviceScopeFactory;
    }

    /// <summary>Due once Seconds have passed since the last start (or since the task was enabled).</summary>
    protected static bool IsDue(ScheduleTask task)
    {
        var last = task.LastStartUtc ?? task.LastEnabledUtc;
        return task.Seconds > 0 && (last == null || last.Value.AddSeconds(task.Seconds) <= DateTime.UtcNow);
    }

    protected virtual async Task RunAsync(ScheduleTask task)
    {
        try
        {
            await Task.Yield();
            using var scope = _serviceScopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IScheduleTaskRunner>().ExecuteAsync(task);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Schedule task '{Name}' could not run.", task.Name);
        }
        finally
        {
            _running.TryRemove(task.Id, out _);
        }
    }

    /// <summary>
    /// Due tasks run in-process here, polled once a second, whereas nopCommerce's task scheduler
    /// starts each run by an HTTP request to the store's own schedule task URL.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = _serviceScopeFactory.CreateScope();
                foreach (var task in (await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync()).Where(IsDue))
                {
                    if (!_running.ContainsKey(task.Id))
                        _running[task.Id] = RunAsync(task);
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Schedule tasks could not be read.");
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        try
        {
            await Task.WhenAll(_running.Values).WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
