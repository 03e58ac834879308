// Placeholder for nopCommerce's ILocalizationService while its stand-in is written elsewhere; the lead drops this file.
namespace Nop.Services.Localization;

public partial interface ILocalizationService
{
    Task<string> GetResourceAsync(string resourceKey);
}
