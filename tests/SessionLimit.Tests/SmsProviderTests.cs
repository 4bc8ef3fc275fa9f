/*
 * Checks that GenericProvider turns its templated settings into a real HTTP call and reports the
 * outcome. Each test starts a local gateway that serves one request, then sends through a provider
 * aimed at it. The first test compares what the gateway received with the expected substituted
 * values. The second test makes the gateway answer with a server error and expects the send to be
 * reported as failed.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SMS.Provider.Models;
using Xunit;

namespace SessionLimit.Tests
{
    public class SmsProviderTests
    {
        /// <summary>
        /// Snapshot of one incoming request; Url holds only path and query, and Auth holds the
        /// X-Api-Key header value.
        /// </summary>
        private sealed record Received(string Method, string Url, string Auth, string ContentType, string Body);

        /// <summary>
        /// Starts a one-request gateway on a free loopback port that answers with the given status.
        /// </summary>
        private static (string Prefix, Task<Received> Request) StartGateway(HttpStatusCode status)
        {
            // Binding port 0 makes the OS pick a free port; the probe is stopped so HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var prefix = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();

            // Handles exactly one request, answers with the given status and a fixed JSON body,
            // then stops the listener.
            var request = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    body = await reader.ReadToEndAsync();
                }
                var received = new Received(context.Request.HttpMethod, context.Request.Url.PathAndQuery, context.Request.Headers["X-Api-Key"], context.Request.ContentType, body);
                context.Response.StatusCode = (int)status;
                using (var writer = new StreamWriter(context.Response.OutputStream))
                {
                    await writer.WriteAsync("{\"status\":\"ok\"}");
                }
                listener.Stop();
                return received;
            });
            return (prefix, request);
        }

        private static GenericProvider Provider(string prefix) => new GenericProvider
        {
            MethodType = "POST",
            ApiUrl = prefix + "send?to=<@PHONE>",
            HttpAccept = "application/json",
            ContentType = "application/json",
            Header = "X-Api-Key:secret42",
            RequestBody = "{\"to\":\"<@PHONE>\",\"text\":\"<@MESSAGE>\"}",
            Message = "Kodunuz 123456",
            Phones = new List<string> { "905321112233" }
        };

        [Fact]
        public async Task GenericProviderSendsSubstitutedRequestToGateway()
        {
            var (prefix, request) = StartGateway(HttpStatusCode.OK);

            var result = await Provider(prefix).SendMessage();
            // Awaiting the gateway task after the send makes sure the captured request is complete
            // before the asserts.
            var received = await request;

            Assert.True(result.IsSend, result.Result);
            Assert.Equal("{\"status\":\"ok\"}", result.Result);
            Assert.Equal("POST", received.Method);
            Assert.Equal("/send?to=905321112233", received.Url);
            Assert.Equal("secret42", received.Auth);
            Assert.Equal("application/json", received.ContentType);
            Assert.Equal("{\"to\":\"905321112233\",\"text\":\"Kodunuz 123456\"}", received.Body);
        }

        [Fact]
        public async Task GatewayErrorIsReportedAsNotSent()
        {
            var (prefix, request) = StartGateway(HttpStatusCode.InternalServerError);

            var result = await Provider(prefix).SendMessage();
            await request;

            Assert.False(result.IsSend);
            // The failure text is expected to include the HTTP status code.
            Assert.Contains("500", result.Result);
        }
    }
}
