/*
 * Wraps a pagination request with an integer timezone value for export.
 */
namespace SessionLimit.Web.Common.Items;

public class ExportExcelItem<T>
{
    public PaginationItem<T> tableSearchItem { get; set; }
    public int Timezone { get; set; }
}
