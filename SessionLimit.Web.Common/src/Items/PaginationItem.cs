namespace SessionLimit.Web.Common.Items
{
    /// <summary>
    /// One page request of the portal's data grids and its answer: the grid sends the search,
    /// filters, sort and page; the repository fills TotalRowCount and Rows.
    /// </summary>
    public class PaginationItem<T>
    {
        public string GlobalSearch { get; set; }

        /// <summary>
        /// Column filters keyed by field; each value is the grid's JSON object with value and
        /// matchMode.
        /// </summary>
        public Dictionary<string, object> Filters { get; set; }

        public CustomFilterItem[] CustomFilter { get; set; }

        public List<MultiSortMetaItem> MultiSortMeta { get; set; }

        /// <summary>
        /// 1-based page number.
        /// </summary>
        public int CurPage { get; set; }

        public int PageSize { get; set; }

        public int TotalRowCount { get; set; }

        public IEnumerable<T> Rows { get; set; }
    }
}
