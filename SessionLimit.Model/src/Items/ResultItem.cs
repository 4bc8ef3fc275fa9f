using System.Net;

namespace SessionLimit.Model.Items;

/// <summary>
/// Result of a service or repository call: success flag, payload, message, HTTP status and an
/// optional result code.
/// </summary>
public class ResultItem
{
    public ResultItem()
    {
    }

    public ResultItem(bool isOk, object data = null, string message = "", HttpStatusCode statusCode = HttpStatusCode.OK, string code = "")
    {
        IsOk = isOk;
        Data = data;
        Message = message;
        StatusCode = statusCode;
        Code = code;
    }

    public bool IsOk { get; set; }

    public object Data { get; set; }

    public string Message { get; set; }

    public HttpStatusCode StatusCode { get; set; }

    public string Code { get; set; }
}
