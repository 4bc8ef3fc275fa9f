/*
 * Wraps a pagination request with a recipient email and a timezone value.
 */
namespace SessionLimit.Web.Common.Items;

public class SendReportEmailItem<T>
{
    public PaginationItem<T> tableSearchItem { get; set; }
    public  string Email { get; set; }
    public int Timezone { get; set; }
}
