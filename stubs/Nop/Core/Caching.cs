// Stand-in for nopCommerce's Nop.Core.Caching, written from the plug-in's calls.
using System.Collections.Concurrent;
using Microsoft.Extensions.Caching.Memory;

namespace Nop.Core.Caching;

public partial class CacheKey
{
    public CacheKey(string key, params string[] prefixes)
    {
        Key = key;
        // Null or empty prefixes are kept here as they come, and a null array gives an empty list,
        // whereas nopCommerce's CacheKey drops empty prefix strings.
        Prefixes = prefixes?.ToList() ?? new List<string>();
    }

    public string Key { get; protected set; }

    public List<string> Prefixes { get; protected set; }

    /// <summary>Cache time in minutes</summary>
    public int CacheTime { get; set; } = 60;

    public virtual CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
    {
        var cacheKey = new CacheKey(Key, Prefixes.ToArray()) { CacheTime = CacheTime };
        if (!keyObjects.Any())
            return cacheKey;

        cacheKey.Key = string.Format(cacheKey.Key, keyObjects.Select(createCacheKeyParameters).ToArray());
        for (var i = 0; i < cacheKey.Prefixes.Count; i++)
            cacheKey.Prefixes[i] = string.Format(cacheKey.Prefixes[i], keyObjects.Select(createCacheKeyParameters).ToArray());

        return cacheKey;
    }
}

public partial interface IStaticCacheManager
{
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
    Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
    Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
    Task SetAsync<T>(CacheKey key, T data);
    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    Task ClearAsync();
}

/// <summary>Locks shared by the application's instances, kept alive by a heartbeat while their task runs.</summary>
public partial interface ILocker
{
    /// <summary>Runs the action under the lock, renewing the lock every heartbeat interval; does nothing while another holds the lock.</summary>
    Task RunWithHeartbeatAsync(string key, TimeSpan expirationTime, TimeSpan heartbeatInterval, Func<CancellationToken, Task> action, CancellationTokenSource cancellationTokenSource = default);

    Task<bool> IsTaskRunningAsync(string key);
}

/// <summary>Memory cache with removal by prefix; its entries also serve as locks.</summary>
public partial class MemoryCacheManager : IStaticCacheManager, ILocker
{
    protected readonly IMemoryCache _memoryCache;
    protected readonly ConcurrentDictionary<string, byte> _keys = new();

    public MemoryCacheManager(IMemoryCache memoryCache)
    {
        _memoryCache = memoryCache;
    }

    /// <summary>
    /// This stub joins a list of ids in the given order with underscores. nopCommerce instead sorts
    /// the ids and hashes them, and it also turns a list of entities into their ids, which this
    /// switch does not.
    /// </summary>
    protected static object CreateCacheKeyParameters(object parameter) => parameter switch
    {
        null => "null",
        BaseEntity entity => entity.Id,
        IEnumerable<int> ids => string.Join("_", ids),
        DateTime dateTime => dateTime.ToString("s"),
        _ => parameter
    };

    public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
        cacheKey.Create(CreateCacheKeyParameters, cacheKeyParameters);

    public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
    {
        if (key.CacheTime <= 0)
            return await acquire();

        if (_memoryCache.TryGetValue(key.Key, out T value))
            return value;

        value = await acquire();
        if (value != null)
            await SetAsync(key, value);

        return value;
    }

    public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => GetAsync(key, () => Task.FromResult(acquire()));

    public Task SetAsync<T>(CacheKey key, T data)
    {
        if (key.CacheTime > 0 && data != null)
        {
            _keys[key.Key] = 0;
            _memoryCache.Set(key.Key, data, TimeSpan.FromMinutes(key.CacheTime));
        }

        return Task.CompletedTask;
    }

    public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        var key = PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key;
        _memoryCache.Remove(key);
        _keys.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
    {
        prefix = prefixParameters?.Any() == true ? string.Format(prefix, prefixParameters) : prefix;
        foreach (var key in _keys.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            _memoryCache.Remove(key);
            _keys.TryRemove(key, out _);
        }

        return Task.CompletedTask;
    }

    public Task ClearAsync() => RemoveByPrefixAsync(string.Empty);

    public async Task RunWithHeartbeatAsync(string key, TimeSpan expirationTime, TimeSpan heartbeatInterval, Func<CancellationToken, Task> action, CancellationTokenSource cancellationTokenSource = default)
    {
        var owner = Guid.NewGuid();
        lock (_keys)
        {
            if (_memoryCache.TryGetValue(key, out _))
                return;

            _memoryCache.Set(key, owner, expirationTime);
        }

        using var heartbeatStop = new CancellationTokenSource();
        var heartbeat = Task.Run(async () =>
        {
            while (!heartbeatStop.IsCancellationRequested)
            {
                await Task.Delay(heartbeatInterval, heartbeatStop.Token).ContinueWith(_ => { });
                if (!heartbeatStop.IsCancellationRequested)
                    _memoryCache.Set(key, owner, expirationTime);
            }
        });

        try
        {
            await action(cancellationTokenSource?.Token ?? CancellationToken.None);
        }
        finally
        {
            heartbeatStop.Cancel();
            await heartbeat;
            lock (_keys)
            {
                if (_memoryCache.TryGetValue(key, out Guid current) && current == owner)
                    _memoryCache.Remove(key);
            }
        }
    }

    public Task<bool> IsTaskRunningAsync(string key) => Task.FromResult(_memoryCache.TryGetValue(key, out _));
}
