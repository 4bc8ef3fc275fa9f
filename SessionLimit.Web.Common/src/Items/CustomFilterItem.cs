/*
 * Pairs a field name with a filter value of any type.
 */
namespace SessionLimit.Web.Common.Items;

public class CustomFilterItem
{
    public string Field { get; set; }

    public object Value { get; set; }
}
