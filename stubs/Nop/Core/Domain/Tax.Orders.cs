// Stand-in for nopCommerce's Nop.Core.Domain.Tax display type, written from the plug-in's calls.
namespace Nop.Core.Domain.Tax;

public enum TaxDisplayType
{
    IncludingTax = 0,
    ExcludingTax = 10
}
