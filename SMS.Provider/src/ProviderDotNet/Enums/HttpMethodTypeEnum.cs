/*
 * Names the two HTTP methods POST and PUT as enum values.
 */
namespace SMS.ProviderDotNet.Enums
{
    public enum HttpMethodTypeEnum
    {
        POST,
        PUT,
    }
}
