using Nop.Core.Domain.Directory;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;

/// <summary>Converts Shopify weights into the store's base weight.</summary>
public class WeightHelper
{
    protected readonly IMeasureService _measureService;
    protected readonly MeasureSettings _measureSettings;

    public WeightHelper(IMeasureService measureService, MeasureSettings measureSettings)
    {
        _measureService = measureService;
        _measureSettings = measureSettings;
    }

    /// <summary>The weight in the base weight; Recognised is false when the unit or the base weight is unknown and the value is kept as it is.</summary>
    public virtual async Task<(decimal Weight, bool Recognised)> ToBaseWeightAsync(decimal weight, string unit)
    {
        var keyword = unit?.ToUpperInvariant() switch
        {
            "GRAMS" => "grams",
            "KILOGRAMS" => "kg",
            "OUNCES" => "ounce",
            "POUNDS" => "lb",
            _ => null
        };

        var source = keyword == null ? null : await _measureService.GetMeasureWeightBySystemKeywordAsync(keyword);
        var target = await _measureService.GetMeasureWeightByIdAsync(_measureSettings.BaseWeightId);
        if (source == null || target == null)
            return (weight, false);

        return (await _measureService.ConvertWeightAsync(weight, source, target, false), true);
    }
}
