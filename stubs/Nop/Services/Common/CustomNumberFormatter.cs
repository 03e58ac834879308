// Stand-in for nopCommerce's Nop.Services.Common custom order numbers, written from the plug-in's calls.
using System.Globalization;
using Nop.Core.Domain.Orders;

namespace Nop.Services.Common;

public partial interface ICustomNumberFormatter
{
    string GenerateOrderCustomNumber(Order order);
}

/// <summary>A fresh store's order number mask, "{ID}": the order's id.</summary>
public partial class CustomNumberFormatter : ICustomNumberFormatter
{
    public virtual string GenerateOrderCustomNumber(Order order) => order.Id.ToString(CultureInfo.InvariantCulture);
}
