/*
 * Sends one SMS through an HTTP endpoint described entirely by stored settings: method, URL,
 * accept and content types, headers and a body template. SendMessage puts the message and the
 * first phone number into ApiUrl and RequestBody by placeholder replacement. It merges Header with
 * HeaderList, can fetch a bearer token through TokenRequestItem, then sends by one of three paths:
 * GET, form-urlencoded POST, or raw body. SendMessage writes the substituted values back into
 * ApiUrl, Header and RequestBody, so a second call on the same instance starts from the
 * already-filled strings. GenerateJsonString wraps the serialized settings in an SmsProviderItem
 * tagged as GenericProvider.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SMS.Provider.Constants;
using SMS.Provider.CustomAttribute;
using SMS.Provider.Enums;
using SMS.Provider.Extentions;
using SMS.Provider.Generics;
using SMS.Provider.Helpers;
using SMS.Provider.Item;
using SMS.Provider.Models.Interface;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SMS.Provider.Models
{
    public class GenericProvider : ISmsProvider
    {
        [InputProperty(1, nameof(MethodType), TypesConstants.STRING, "Method Type")]
        public string MethodType { get; set; }

        [InputProperty(2, nameof(ApiUrl), TypesConstants.STRING, "Api Url")]
        public string ApiUrl { get; set; }

        [InputProperty(3, nameof(HttpAccept), TypesConstants.STRING, "Http Accept")]
        public string HttpAccept { get; set; }

        [InputProperty(4, nameof(ContentType), TypesConstants.STRING, "Content Type")]
        public string ContentType { get; set; }
        [InputProperty(4, nameof(Header), TypesConstants.STRING, "Header")]
        public string Header { get; set; }

        /// <summary>
        /// Extra header pairs, joined onto Header with the HeaderSplit and HeaderKeyValSplit
        /// separators when the dictionary has any entry.
        /// </summary>
        [InputProperty(5, nameof(HeaderList), "List<string>", "Header List")]
        public Dictionary<string,string> HeaderList { get; set; }

        [InputProperty(6, nameof(RequestBody), TypesConstants.STRING, "Request Body")]
        public string RequestBody { get; set; }

        /// <summary>
        /// Nullable; null counts as false, so no token request is made.
        /// </summary>
        [InputProperty(7, nameof(UseAuthorizeRequest), TypesConstants.BOOLEAN, "Use Authorize Request")]
        public bool? UseAuthorizeRequest { get; set; }

        /// <summary>
        /// Only used when UseAuthorizeRequest is true and Header does not already contain the text
        /// "Authorization".
        /// </summary>
        [InputProperty(8, nameof(TokenRequestItem), nameof(TokenRequestItem), "Token Request Item")]
        public GenericRequestItem TokenRequestItem { get; set; }

        /// <summary>
        /// Supplied for each send; NotMapped keeps it out of the entity's mapped columns.
        /// </summary>
        [NotMapped]
        public string Message { get; set; }

        /// <summary>
        /// Only the first entry is used; a null or empty list puts null into the phone placeholder.
        /// </summary>
        [NotMapped]
        public List<string> Phones { get; set; }
        /// <summary>
        /// Builds and sends a single request, and returns an item whose IsSend, Result and Request
        /// describe the outcome; any exception is caught and reported in Result instead of being
        /// thrown.
        /// </summary>
        public async Task<SmsProviderResultItem> SendMessage()
        {
            SmsProviderResultItem itr = new SmsProviderResultItem();
            string result = string.Empty;

            try
            {
                // A null MethodType throws here, and the outer catch turns that into a failed
                // result.
                if (MethodType.ToString().ToUpperEng() == "GET")
                {
                    Regex myRegex = new Regex(@"(?:&?[^=&]*=[^=&]*)*");

                    // A null RequestBody makes IsMatch throw, which is also reported through the
                    // catch.
                    bool isMatch = myRegex.IsMatch(RequestBody);
                    if (!isMatch)
                    {
                        itr.IsSend = false;
                        itr.Result = "Method type is GET. So enter the request body string in query format. For example: \"username=abc&pass=123456\" ";
                        return itr;
                    }
                }

                // Placeholder keys from SmsProviderConstants are replaced in both ApiUrl and
                // RequestBody, each at the point where that string is used.
                Dictionary<string, string> replaceDictionary = new Dictionary<string, string>();
                replaceDictionary.Add(SmsProviderConstants.Instance.MessageParseString, Message);
                replaceDictionary.Add(SmsProviderConstants.Instance.PhoneParseString, Phones?.FirstOrDefault());

                ApiUrl = StringExtentions.RequestBodyReplace(replaceDictionary, ApiUrl);

                // A null ApiUrl becomes "", which WebRequest.Create rejects with an exception, so
                // a missing URL ends in the catch branch.
                HttpWebRequest _webRequest = (HttpWebRequest)WebRequest.Create(ApiUrl ?? "");
                _webRequest.ContentType = ContentType;
                _webRequest.Accept = HttpAccept;
                _webRequest.Method = MethodType.ToString();

                // Normalised to empty so that the Contains check and HeadersParse below never see
                // null.
                Header = Header ?? string.Empty;
                if (HeaderList != null && HeaderList.Any())
                {
                    // Separators are trimmed from both ends before appending, so joining adds no
                    // doubled separator; with Header "A" + K + "1" and HeaderList {B: 2}, the
                    // result is "A" + K + "1" + S + "B" + K + "2", where S is HeaderSplit and K is
                    // HeaderKeyValSplit.
                    Header = Header.Trim().CropStart(SmsProviderConstants.Instance.HeaderSplit).CropEnd(SmsProviderConstants.Instance.HeaderSplit);
                    foreach (var keyVal in HeaderList)
                    {
                        Header += SmsProviderConstants.Instance.HeaderSplit + keyVal.Key + SmsProviderConstants.Instance.HeaderKeyValSplit + keyVal.Value;
                    }

                    // When Header started empty, the loop leaves a leading separator, which is
                    // removed here.
                    Header = Header.CropStart(SmsProviderConstants.Instance.HeaderSplit);
                }

                // The "Authorization" check is a case-sensitive substring test on the whole header
                // string, so a header set by hand suppresses the token request.
                if (UseAuthorizeRequest.GetValueOrDefault(false) && TokenRequestItem != null && !Header.Contains("Authorization"))
                {
                    // Item1 is the success flag and Item2 the response text of the token call.
                    var tokenResult = await TokenRequestItem.SendRequest();
                    if (tokenResult.Item1)
                    {
                        Regex regex = new Regex(@"\b[A-Za-z0-9-_=]+\.[A-Za-z0-9-_=]+\.[A-Za-z0-9-_.+/=]+\b"); // Match JWT token using regex
                        // Only the first regex match in the token response is used; if nothing
                        // matches, the code falls back to reading the body as JSON.
                        Match tokenMatch = regex.Match(tokenResult.Item2);
                        if (tokenMatch.Success)
                        {
                            var authKey = tokenMatch.Value;
                            // The header text added to Result survives only when an exception
                            // follows, because the catch appends to Result while success
                            // overwrites it.
                            itr.Result += SmsProviderConstants.Instance.HeaderSplit + "Authorization" + SmsProviderConstants.Instance.HeaderKeyValSplit + "Bearer " + authKey;
                            Header += SmsProviderConstants.Instance.HeaderSplit + "Authorization" + SmsProviderConstants.Instance.HeaderKeyValSplit + "Bearer " + authKey;
                            Header = Header.CropStart(SmsProviderConstants.Instance.HeaderSplit);
                        }
                        else
                        {
                            try
                            {
                                // Takes the top-level property whose value has the longest string
                                // form; any exception while parsing or picking it is swallowed,
                                // and the request goes on with no Authorization header.
                                var authKey = FindLongestValue(JObject.Parse(tokenResult.Item2)).Value.ToString();
                                itr.Result += SmsProviderConstants.Instance.HeaderSplit + "Authorization" + SmsProviderConstants.Instance.HeaderKeyValSplit + "Bearer " + authKey;
                                Header += SmsProviderConstants.Instance.HeaderSplit + "Authorization" + SmsProviderConstants.Instance.HeaderKeyValSplit + "Bearer " + authKey;
                                Header = Header.CropStart(SmsProviderConstants.Instance.HeaderSplit);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }

                // HttpWebRequest refuses restricted names such as Content-Type or Accept in
                // Headers.Add; that exception ends the send in the catch branch.
                var headerList = Header.HeadersParse();
                if (headerList != null && headerList.Count > 0)
                {
                    headerList.ForEach(x =>
                    {
                        _webRequest.Headers.Add(x.Item1, x.Item2);
                    });
                }

                // The body is filled in only now, after the token request, so TokenRequestItem
                // never sees these placeholders.
                RequestBody = StringExtentions.RequestBodyReplace(replaceDictionary, RequestBody);

                // In this branch only ApiUrl reaches the server; RequestBody serves just for the
                // format check and the request summary.
                if (MethodType.ToString().ToUpper() == "GET")
                {
                    // GetResponseAsync throws a WebException for error statuses, so reaching the
                    // next line means the server answered without an error; StatusCode is not
                    // recorded on this path.
                    HttpWebResponse responseGet = (HttpWebResponse)(await _webRequest.GetResponseAsync());
                    var returnCode = responseGet.StatusCode;

                    using (StreamReader stream = new StreamReader(responseGet.GetResponseStream()))
                    {
                        result = await stream.ReadToEndAsync();
                    }

                    itr.IsSend = true;
                }
                else if (ContentType.ToUpperEng().Contains(SmsProviderConstants.Instance.WWW_Form_UrlEncoded.ToUpperEng()))
                {
                    // The POST goes through _webRequest, which is forced to POST with the form
                    // content type whatever MethodType says.
                    using (var client = new HttpClient())
                    {
                        var request = _webRequest;
                        request.Method = "POST";
                        request.ContentType = "application/x-www-form-urlencoded";
                        var usedRequestBody = RequestBody;
                        // The writer is closed before GetResponse so the body is flushed and the
                        // request stream is finished first.
                        var streamWriterer = new StreamWriter(request.GetRequestStream());
                        streamWriterer.Write(usedRequestBody);
                        streamWriterer.Close();

                        var httpResponse = (HttpWebResponse)request.GetResponse();
                        string responseString;
                        using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            responseString = streamReader.ReadToEnd();
                        }

                        itr.IsSend = true;
                        result = responseString;
                    }
                }
                else
                {
                    // Disposing the writer at the end of the using block flushes and closes the
                    // request stream before the response is requested; an empty body still opens
                    // and closes the stream.
                    using (StreamWriter streamWriter = new StreamWriter(_webRequest.GetRequestStream()))
                    {
                        if (!string.IsNullOrEmpty(RequestBody))
                        {
                            streamWriter.Write(RequestBody);
                        }
                    }

                    HttpWebResponse response = (HttpWebResponse)(await _webRequest.GetResponseAsync());
                    var returnCode = response.StatusCode;
                    // Only this branch records StatusCode.
                    itr.StatusCode = returnCode;

                    using (StreamReader stream = new StreamReader(response.GetResponseStream()))
                    {
                        result = await stream.ReadToEndAsync();
                    }

                    // Only exactly 200 counts as sent; another success code such as 201 leaves
                    // IsSend false while Result still gets the body.
                    if (returnCode == HttpStatusCode.OK)
                    {
                        itr.IsSend = true;
                    }
                }

                // The summary is added only on success and shows the substituted ApiUrl and
                // RequestBody.
                itr.Request += Environment.NewLine;
                itr.Request += "methodType: " + MethodType + " ";
                itr.Request += Environment.NewLine;
                itr.Request += "ApiUrl: " + ApiUrl + " ";
                itr.Request += Environment.NewLine;
                itr.Request += "httpAccept: " + HttpAccept + " ";
                itr.Request += Environment.NewLine;
                itr.Request += "contentType: " + ContentType + " ";
                itr.Request += Environment.NewLine;
                itr.Request += "requestBody: " + RequestBody + " ";
                itr.Request += Environment.NewLine;

                // Replaces everything written to Result so far, including any Authorization text.
                itr.Result = result;
            }
            catch (Exception ex)
            {
                itr.IsSend = false;

                // Appended rather than assigned, so text added to Result before the failure is
                // kept in front of the exception message.
                itr.Result += "Ex: " + ex.Message + " ";
                itr.Result += Environment.NewLine;
                itr.Result += "methodType: " + MethodType + " ";
                itr.Result += Environment.NewLine;
                itr.Result += "httpAccept: " + HttpAccept + " ";
                itr.Result += Environment.NewLine;
                itr.Result += "contentType: " + ContentType + " ";
                itr.Result += Environment.NewLine;
                itr.Result += "requestBody: " + RequestBody + " ";
            }

            return itr;
        }

        /// <summary>
        /// Contains no await, so the task completes synchronously; the result is JSON of the
        /// provider nested inside JSON of the wrapper item.
        /// </summary>
        public async Task<string> GenerateJsonString()
        {
            SmsProviderItem item = new SmsProviderItem();
            item.smsProviderEnum = SmsProviderEnum.GenericProvider;
            item.smsProvider = JsonHelper.Instance.SerializeObject(this);
            return JsonHelper.Instance.SerializeObject(item);
        }

        /// <summary>
        /// Example: {"token":"abc.def","expires":3600} compares lengths 7 and 4 and returns
        /// "token"; an empty object returns null, and a nested object or array value fails the
        /// JValue cast, so both end in an exception at the caller.
        /// </summary>
        private static JProperty FindLongestValue(JObject jsonObject)
        {
            // Find the longest value by comparing the lengths of property values
            return jsonObject.Properties().OrderByDescending(p => ((JValue)p.Value).Value.ToString().Length).FirstOrDefault();
        }
    }
}
