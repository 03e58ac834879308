// Stand-in for nopCommerce's Nop.Services.Directory, written from the plug-in's calls.
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory
{
    public partial interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task InsertCurrencyAsync(Currency currency);
        Task<decimal> ConvertToPrimaryStoreCurrencyAsync(decimal amount, Currency sourceCurrencyCode);
    }

    /// <summary>Currencies; rates are relative to the primary exchange rate currency.</summary>
    public partial class CurrencyService : ICurrencyService
    {
        protected readonly CurrencySettings _currencySettings;
        protected readonly IRepository<Currency> _currencyRepository;

        public CurrencyService(CurrencySettings currencySettings, IRepository<Currency> currencyRepository)
        {
            _currencySettings = currencySettings;
            _currencyRepository = currencyRepository;
        }

        public virtual async Task<Currency> GetCurrencyByIdAsync(int currencyId) => await _currencyRepository.GetByIdAsync(currencyId);

        public virtual async Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
            string.IsNullOrEmpty(currencyCode) ? null : await _currencyRepository.Table.FirstOrDefaultAsync(currency => currency.CurrencyCode.ToLower() == currencyCode.ToLower());

        public virtual async Task InsertCurrencyAsync(Currency currency) => await _currencyRepository.InsertAsync(currency);

        public virtual async Task<decimal> ConvertToPrimaryStoreCurrencyAsync(decimal amount, Currency sourceCurrencyCode)
        {
            var primary = await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            // A zero source rate returns the amount unchanged here, where nopCommerce throws.
            if (primary == null || sourceCurrencyCode.Id == primary.Id || sourceCurrencyCode.Rate == 0)
                return amount;

            return amount / sourceCurrencyCode.Rate * primary.Rate;
        }
    }

    public partial interface ICountryService
    {
        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
    }

    public partial class CountryService : ICountryService
    {
        protected readonly IRepository<Country> _countryRepository;

        public CountryService(IRepository<Country> countryRepository)
        {
            _countryRepository = countryRepository;
        }

        public virtual async Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode) =>
            string.IsNullOrEmpty(twoLetterIsoCode) ? null
                : await _countryRepository.Table.FirstOrDefaultAsync(country => country.TwoLetterIsoCode == twoLetterIsoCode.ToUpper());
    }

    public partial interface IStateProvinceService
    {
        Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false);
    }

    public partial class StateProvinceService : IStateProvinceService
    {
        protected readonly IRepository<StateProvince> _stateProvinceRepository;

        public StateProvinceService(IRepository<StateProvince> stateProvinceRepository)
        {
            _stateProvinceRepository = stateProvinceRepository;
        }

        /// <summary>
        /// languageId is ignored here, where nopCommerce orders by localized name when it is set.
        /// </summary>
        public virtual async Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false) =>
            await _stateProvinceRepository.GetAllAsync(query => query
                .Where(state => state.CountryId == countryId && (showHidden || state.Published))
                .OrderBy(state => state.DisplayOrder).ThenBy(state => state.Name));
    }
}
