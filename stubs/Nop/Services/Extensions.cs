// Stand-in for nopCommerce's Nop.Services extensions, written from the plug-in's calls.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services;

public static partial class Extensions
{
    /// <summary>The enum's members as a select list: values are their int values, texts their localized names.</summary>
    public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true, int[] valuesToExclude = null, bool useLocalization = true)
        where TEnum : struct
    {
        if (!typeof(TEnum).IsEnum)
            throw new ArgumentException("An Enumeration type is required.", nameof(enumObj));

        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        var values = new List<SelectListItem>();
        foreach (var enumValue in Enum.GetValues(typeof(TEnum)).Cast<TEnum>().Where(value => valuesToExclude?.Contains(Convert.ToInt32(value)) != true))
        {
            values.Add(new SelectListItem(useLocalization ? await localizationService.GetLocalizedEnumAsync(enumValue) : enumValue.ToString(),
                Convert.ToInt32(enumValue).ToString()));
        }

        return new SelectList(values, nameof(SelectListItem.Value), nameof(SelectListItem.Text), markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
    }
}
