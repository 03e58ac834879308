// Stand-in for nopCommerce's Nop.Core paged lists and helpers, written from the plug-in's calls.
using LinqToDB.Async;

namespace Nop.Core
{
    public partial interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
        int TotalPages { get; }
        bool HasPreviousPage { get; }
        bool HasNextPage { get; }
    }

    public partial class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IList<T> source, int pageIndex, int pageSize, int? totalCount = null)
        {
            pageSize = Math.Max(pageSize, 1);
            TotalCount = totalCount ?? source.Count;
            TotalPages = TotalCount / pageSize + (TotalCount % pageSize > 0 ? 1 : 0);
            PageSize = pageSize;
            PageIndex = pageIndex;
            AddRange(totalCount != null ? source : source.Skip(pageIndex * pageSize).Take(pageSize));
        }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
        public int TotalPages { get; }
        public bool HasPreviousPage => PageIndex > 0;
        public bool HasNextPage => PageIndex + 1 < TotalPages;
    }

    public static partial class CommonHelper
    {
        public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
        {
            if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
                return str;

            var pLen = postfix?.Length ?? 0;
            var result = str[..(maxLength - pLen)];
            return string.IsNullOrEmpty(postfix) ? result : result + postfix;
        }
    }

    public static partial class MimeTypes
    {
        public const string TextPlain = "text/plain";
        public const string TextCsv = "text/csv";
        public const string ImageJpeg = "image/jpeg";
        public const string ImagePng = "image/png";
    }
}

namespace System.Linq
{
    public static partial class AsyncIQueryableExtensions
    {
        /// <summary>
        /// For a null source nopCommerce returns an empty page, but this stub has no null check.
        /// </summary>
        public static async Task<Nop.Core.IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize, bool getOnlyTotalCount = false)
        {
            pageSize = Math.Max(pageSize, 1);
            var count = await AsyncExtensions.CountAsync(source);
            var data = getOnlyTotalCount ? new List<T>() : await AsyncExtensions.ToListAsync(source.Skip(pageIndex * pageSize).Take(pageSize));
            return new Nop.Core.PagedList<T>(data, pageIndex, pageSize, count);
        }
    }
}
