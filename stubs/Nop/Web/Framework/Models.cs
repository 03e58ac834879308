// Stand-in for nopCommerce's Nop.Web.Framework.Models, written from the plug-in's calls.
using System.Text.Json.Serialization;
using Nop.Core;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework.Models
{
    public partial record BaseNopModel
    {
    }

    public partial record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    /// <summary>A grid's search: the grid posts Draw, Start and Length; Page counts from 1.</summary>
    public abstract partial record BaseSearchModel : BaseNopModel
    {
        protected BaseSearchModel()
        {
            Length = 10;
        }

        public int Page => Length > 0 ? Start / Length + 1 : 1;

        public int PageSize => Length;

        public string AvailablePageSizes { get; set; }

        public string Draw { get; set; }

        public int Start { get; set; }

        public int Length { get; set; }

        /// <summary>Sets the admin grid's default page size and choices (nopCommerce's AdminAreaSettings defaults).</summary>
        public void SetGridPageSize() => SetGridPageSize(15, "7, 15, 20, 50, 100");

        public void SetGridPageSize(int pageSize, string availablePageSizes = null)
        {
            Start = 0;
            Length = pageSize;
            AvailablePageSizes = availablePageSizes;
        }
    }

    /// <summary>A page of grid rows as the grid reads it (Data, draw, recordsTotal, recordsFiltered).</summary>
    public abstract partial record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }

        [JsonPropertyName("draw")]
        public string Draw { get; set; }

        [JsonPropertyName("recordsFiltered")]
        public int RecordsFiltered { get; set; }

        [JsonPropertyName("recordsTotal")]
        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static partial class PagedListModelExtensions
    {
        /// <summary>Fills the list model with the rows and the paging of the page of objects.</summary>
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel>
            where TModel : BaseNopModel
        {
            ArgumentNullException.ThrowIfNull(listModel);

            var data = new List<TModel>();
            if (dataFillFunction != null)
            {
                await foreach (var item in dataFillFunction())
                    data.Add(item);
            }

            listModel.Data = data;
            listModel.Draw = searchModel?.Draw;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;
            return listModel;
        }
    }
}

namespace System.Linq
{
    public static partial class AsyncIEnumerableExtensions
    {
        /// <summary>Projects each element with an asynchronous selector, in order.</summary>
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, ValueTask<TResult>> predicate)
        {
            foreach (var item in source)
                yield return await predicate(item);
        }
    }
}
