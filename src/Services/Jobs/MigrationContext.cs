using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;

/// <summary>The state of one execution of a migration run, shared by its steps.</summary>
public class MigrationContext
{
    protected readonly Dictionary<string, object> _memo = new();

    public MigrationRun Run { get; set; }

    public ShopifyMigrationSettings Settings { get; set; }

    public CancellationToken CancellationToken { get; set; }

    public MigrationStep Step { get; set; }

    public IDictionary<MigrationStepType, MigrationStep> Steps { get; } = new Dictionary<MigrationStepType, MigrationStep>();

    public int StoreId => Run?.StoreId ?? 0;

    public bool IsDryRun => Run?.Mode == MigrationRunMode.DryRun;

    public ShopInfo Shop { get; set; }

    /// <summary>Source record counts read by the shop step</summary>
    public IList<ConnectionCountModel> Counts { get; set; } = new List<ConnectionCountModel>();

    public Currency ShopCurrency { get; set; }

    public Currency PrimaryCurrency { get; set; }

    public Store TargetStore { get; set; }

    public IList<Language> Languages { get; set; } = new List<Language>();

    public Language DefaultLanguage { get; set; }

    /// <summary>Values the steps hand on to each other and to the run summary</summary>
    public IDictionary<string, object> Bag { get; } = new Dictionary<string, object>();

    public DateTime LastHeartbeatUtc { get; set; }

    public DateTime LastRequestCheckUtc { get; set; }

    /// <summary>Keys of the warnings already logged</summary>
    public ISet<string> WarnedOnce { get; } = new HashSet<string>();

    /// <summary>The source count of a step, and whether it is only a lower bound (then the export runs in bulk).</summary>
    public (int? Count, bool IsBulk) GetCount(MigrationStepType stepType)
    {
        var count = Counts?.FirstOrDefault(item => item.StepTypeId == (int)stepType);
        return (count?.Count, count?.AtLeast ?? false);
    }

    /// <summary>Computes a value once per run execution.</summary>
    public async Task<T> GetOrAddAsync<T>(string key, Func<Task<T>> factory)
    {
        if (_memo.TryGetValue(key, out var value))
            return (T)value;

        var created = await factory();
        _memo[key] = created;
        return created;
    }
}
