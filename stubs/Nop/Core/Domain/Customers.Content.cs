// Stand-in for nopCommerce's Nop.Core.Domain.Customers: the member the plug-in's blog step sets on comment authors.
namespace Nop.Core.Domain.Customers;

public partial class Customer
{
    public string AdminComment { get; set; }
}
