using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    #region Nested Types

    private sealed partial class LineDescriber
    {
        internal string Describe(JsonElement line)
        {
            var prepared = items.FirstOrDefault(item => item.LineGid == ShopifyJson.Str(line, c.a("", 60400)));
            var title = HtmlHelper.Code(prepared != null ? ShopifyJson.Str(prepared.Line, c.a("", 60728)) : null)
                ?? HtmlHelper.SingleLine(prepared != null ? ShopifyJson.Str(prepared.Line, c.a("", 62731)) : null)
                ?? ShopifyJson.Str(line, c.a("", 59705));
            return $"{title}{c.a("", 59877)}{ShopifyJson.Int(line, c.a("", 63457))}{c.a("", 63629)}{ShopifyJson.Str(line, c.a("", 60056))}{c.a("", 61202)}";
        }
    }

    private sealed class LineMatcher
    {
        public JsonElement line;

        internal bool Matches(PreparedItem prepared)
        {
            return prepared.LineGid == ShopifyJson.Str(line, c.a("", 60400));
        }
    }

    private sealed class InsertedItemFilter
    {
        public HashSet<string> insertedItems;

        internal bool IsInserted(PreparedItem item)
        {
            if (item.IsPlaceholder)
            {
                return false;
            }

            return insertedItems.Contains(item.LineGid ?? item.Item.OrderItemGuid.ToString());
        }
    }

    private sealed class OrderItemMapMatcher
    {
        public MigrationMap itemMap;

        internal bool Matches(OrderItem orderItem)
        {
            return orderItem.Id == itemMap.NopEntityId;
        }
    }

    #endregion
}
