// Stand-in for nopCommerce's Nop.Core.Domain.Stores, written from the plug-in's calls.
namespace Nop.Core.Domain.Stores;

public partial class Store : BaseEntity
{
    public string Name { get; set; }
    public string Url { get; set; }
    public bool SslEnabled { get; set; }
    public int DefaultLanguageId { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class StoreMapping : BaseEntity
{
    public int EntityId { get; set; }
    public string EntityName { get; set; }
    public int StoreId { get; set; }
}

public partial interface IStoreMappingSupported
{
    bool LimitedToStores { get; set; }
}
