// Stand-in for nopCommerce's Nop.Services.Directory measures, written from the plug-in's calls.
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public partial interface IMeasureService
{
    Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId);
    Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword);
    Task<decimal> ConvertWeightAsync(decimal value, MeasureWeight sourceMeasureWeight, MeasureWeight targetMeasureWeight, bool round = true);
}

/// <summary>Weights; each ratio is relative to the same reference weight.</summary>
public partial class MeasureService : IMeasureService
{
    protected readonly IRepository<MeasureWeight> _measureWeightRepository;

    public MeasureService(IRepository<MeasureWeight> measureWeightRepository)
    {
        _measureWeightRepository = measureWeightRepository;
    }

    public virtual async Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId) => await _measureWeightRepository.GetByIdAsync(measureWeightId);

    public virtual async Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword) =>
        await _measureWeightRepository.Table.FirstOrDefaultAsync(weight => weight.SystemKeyword.ToLower() == systemKeyword.ToLower());

    /// <summary>
    /// Null measures throw NullReferenceException here, and a zero source ratio throws
    /// DivideByZeroException; nopCommerce throws ArgumentNullException for null measures and its
    /// own exception for a zero ratio.
    /// </summary>
    public virtual Task<decimal> ConvertWeightAsync(decimal value, MeasureWeight sourceMeasureWeight, MeasureWeight targetMeasureWeight, bool round = true)
    {
        var result = sourceMeasureWeight.Id == targetMeasureWeight.Id ? value : value / sourceMeasureWeight.Ratio * targetMeasureWeight.Ratio;
        return Task.FromResult(round ? Math.Round(result, 2) : result);
    }
}
