namespace SessionLimit.Web.Common.Items
{
    /// <summary>
    /// One column and direction in a multi-column sort.
    /// </summary>
    public class MultiSortMetaItem
    {
        /// <summary>
        /// Поле ТАБ. Выборка из DataTable происходит по полю .toUpperCase().replace(/ /g, '')
        /// </summary>
        public string Field { get; set; }
        /// <summary>
        /// 1-По возрастанию, 2-По убыванию 
        /// </summary>
        public int Order { get; set; }
    }
}
