// Stand-in for nopCommerce's Nop.Services.Discounts, written from the plug-in's calls.
using Nop.Core;
using Nop.Core.Domain.Discounts;
using Nop.Data;

namespace Nop.Services.Discounts;

public partial interface IDiscountService
{
    Task<Discount> GetDiscountByIdAsync(int discountId);
    Task InsertDiscountAsync(Discount discount);
    Task UpdateDiscountAsync(Discount discount);
    Task DeleteDiscountAsync(Discount discount);
    Task<IPagedList<DiscountUsageHistory>> GetAllDiscountUsageHistoryAsync(int? discountId = null, int? customerId = null, int? orderId = null,
        bool includeCancelledOrders = true, int pageIndex = 0, int pageSize = int.MaxValue);
    Task InsertDiscountUsageHistoryAsync(DiscountUsageHistory discountUsageHistory);
    Task DeleteDiscountUsageHistoryAsync(DiscountUsageHistory discountUsageHistory);
}

public partial class DiscountService : IDiscountService
{
    protected readonly IRepository<Discount> _discountRepository;
    protected readonly IRepository<DiscountUsageHistory> _discountUsageHistoryRepository;
    protected readonly IRepository<DiscountProductMapping> _discountProductMappingRepository;
    protected readonly IRepository<DiscountCategoryMapping> _discountCategoryMappingRepository;

    public DiscountService(IRepository<Discount> discountRepository, IRepository<DiscountUsageHistory> discountUsageHistoryRepository,
        IRepository<DiscountProductMapping> discountProductMappingRepository, IRepository<DiscountCategoryMapping> discountCategoryMappingRepository)
    {
        _discountRepository = discountRepository;
        _discountUsageHistoryRepository = discountUsageHistoryRepository;
        _discountProductMappingRepository = discountProductMappingRepository;
        _discountCategoryMappingRepository = discountCategoryMappingRepository;
    }

    public virtual async Task<Discount> GetDiscountByIdAsync(int discountId) => await _discountRepository.GetByIdAsync(discountId);

    public virtual async Task InsertDiscountAsync(Discount discount) => await _discountRepository.InsertAsync(discount);

    public virtual async Task UpdateDiscountAsync(Discount discount) => await _discountRepository.UpdateAsync(discount);

    /// <summary>Deletes the discount with its usage history and its product and category mappings.</summary>
    public virtual async Task DeleteDiscountAsync(Discount discount)
    {
        await _discountUsageHistoryRepository.DeleteAsync(history => history.DiscountId == discount.Id);
        await _discountProductMappingRepository.DeleteAsync(mapping => mapping.DiscountId == discount.Id);
        await _discountCategoryMappingRepository.DeleteAsync(mapping => mapping.DiscountId == discount.Id);
        await _discountRepository.DeleteAsync(discount);
    }

    /// <summary>
    /// The customerId and includeCancelledOrders arguments are ignored here, so history for every
    /// customer comes back, including history tied to cancelled orders. nopCommerce filters on both
    /// arguments.
    /// </summary>
    public virtual async Task<IPagedList<DiscountUsageHistory>> GetAllDiscountUsageHistoryAsync(int? discountId = null, int? customerId = null, int? orderId = null,
        bool includeCancelledOrders = true, int pageIndex = 0, int pageSize = int.MaxValue) =>
        await _discountUsageHistoryRepository.Table
            .Where(history => (discountId == null || history.DiscountId == discountId) && (orderId == null || history.OrderId == orderId))
            .OrderByDescending(history => history.CreatedOnUtc).ThenBy(history => history.Id)
            .ToPagedListAsync(pageIndex, pageSize);

    public virtual async Task InsertDiscountUsageHistoryAsync(DiscountUsageHistory discountUsageHistory) =>
        await _discountUsageHistoryRepository.InsertAsync(discountUsageHistory);

    public virtual async Task DeleteDiscountUsageHistoryAsync(DiscountUsageHistory discountUsageHistory) =>
        await _discountUsageHistoryRepository.DeleteAsync(discountUsageHistory);
}
