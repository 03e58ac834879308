// Stand-in for nopCommerce's Nop.Services.Localization.ILanguageService, written from the plug-in's calls.
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

public partial interface ILanguageService
{
    /// <summary>Languages by display order; the stand-in's languages are not limited to stores, so every store has them all.</summary>
    Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);

    Task<Language> GetLanguageByIdAsync(int languageId);
}

public partial class LanguageService : ILanguageService
{
    protected readonly IRepository<Language> _languageRepository;

    public LanguageService(IRepository<Language> languageRepository)
    {
        _languageRepository = languageRepository;
    }

    public virtual async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
        await _languageRepository.GetAllAsync(query => query.Where(language => showHidden || language.Published)
            .OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id));

    public virtual async Task<Language> GetLanguageByIdAsync(int languageId) => await _languageRepository.GetByIdAsync(languageId);
}
