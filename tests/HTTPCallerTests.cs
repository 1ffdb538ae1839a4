using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using RalteVio.RESTClient;
using Xunit;

namespace RalteVio.RESTClient.Tests
{
    public class HTTPCallerTests
    {
        [Fact]
        public async Task TokenExchangeAsTheSSOProgramMakesIt()
        {
            // The replies are used in order, the first for anticsrf and the second for tokenrelay.
            using (TestServer server = new TestServer((200, "{\"xsrftoken\":\"xsrf-1\"}"), (200, "{\"AccessToken\":\"relay-1\"}")))
            {
                HTTPCaller caller = new HTTPCaller("session-1");
                caller.Data = "";

                // GetCSRFToken, then GetTokenRelay with the token in a header.
                string reply = await caller.ExecuteScriptAsync(server.Url + "fscmRestApi/anticsrf", "GET", "application/json", false, false, default(CancellationToken), true, true, null, "JSESSIONID=s1##b=2##", false);
                // The URL is absolute, so the instance URL is unused. The GET sends an empty body
                // even though encryptData is true.
                NameValueCollection customHeaders = new NameValueCollection();
                customHeaders.Add("X-XSRF-TOKEN", JObject.Parse(reply)["xsrftoken"].ToString());
                string token = await caller.ExecuteScriptAsync(server.Url + "fscmRestApi/tokenrelay", "GET", "application/json", false, false, default(CancellationToken), true, true, customHeaders, "JSESSIONID=s1##b=2##", false);

                Assert.Equal("relay-1", JsonConvert.DeserializeObject<TokenRelay>(token).AccessToken);
                Assert.Equal("GET /fscmRestApi/anticsrf", server.Requests[0].Line);
                Assert.Equal("JSESSIONID=s1; b=2", server.Requests[0].Headers["Cookie"]);
                // No auth token is set, so no Authorization header goes out.
                Assert.Null(server.Requests[0].Headers["Authorization"]);
                Assert.Null(server.Requests[0].Headers["X-XSRF-TOKEN"]);
                Assert.Equal("", server.Requests[0].Body);
                Assert.Equal("xsrf-1", server.Requests[1].Headers["X-XSRF-TOKEN"]);
            }
        }

        [Fact]
        public async Task RelativeURLGoesUnderTheInstanceURLWithTheCallersHeaders()
        {
            using (TestServer server = new TestServer((200, "ok")))
            {
                HTTPCaller caller = new HTTPCaller("");
                // The trailing slash is needed because relative URLs are appended without a
                // separator.
                caller.SetInstanceURL(server.Url + "api/");
                caller.SetAuthToken("auth-1", "data-1");
                caller.SetDynamicMACAddress("00-11-22-33-44-55");

                Assert.Equal("ok", await caller.ExecuteScriptAsync("items?id=1", "GET"));
                Assert.Equal("GET /api/items?id=1", server.Requests[0].Line);
                Assert.Equal("Bearer auth-1", server.Requests[0].Headers["Authorization"]);
                Assert.Equal("data-1", server.Requests[0].Headers["DataToken"]);
                Assert.Equal("00-11-22-33-44-55", server.Requests[0].Headers["MACAddress"]);
                // No cookie string means no Cookie header.
                Assert.Null(server.Requests[0].Headers["Cookie"]);
            }
        }

        [Fact]
        public async Task PostBodyIsChosenInOrderAndOnlyDataIsEncrypted()
        {
            using (TestServer server = new TestServer((200, "ok")))
            {
                PgpKeyPair keyPair = PGPEncryptorTests.NewKeyPair(PublicKeyAlgorithmTag.RsaGeneral);
                HTTPCaller caller = new HTTPCaller("");
                caller.SetPGPKey(PGPEncryptorTests.ArmoredPublicKey(keyPair));
                caller.Data = "secret";

                // Data goes PGP-encrypted only on this first call, and the next two turn it off in
                // two different ways.
                await caller.ExecuteScriptAsync(server.Url, "POST", "text/plain", isAbsolute: true);
                await caller.ExecuteScriptAsync(server.Url, "POST", "text/plain", isAbsolute: true, encryptData: false);
                caller.SetSkipPGPEncryption(true);
                await caller.ExecuteScriptAsync(server.Url, "POST", "text/plain", isAbsolute: true);
                caller.SetSkipPGPEncryption(false);
                // These properties stay set, so each later source takes over from the earlier
                // ones.
                caller.NEData = "not encrypted";
                await caller.ExecuteScriptAsync(server.Url, "PUT", "text/plain", isAbsolute: true);
                caller.JsonData = "{\"a\":1}";
                await caller.ExecuteScriptAsync(server.Url, "POST", isAbsolute: true);
                caller.BigData = new MemoryStream(Encoding.UTF8.GetBytes("big"));
                await caller.ExecuteScriptAsync(server.Url, "POST", isAbsolute: true);

                Assert.Equal("secret", PGPEncryptorTests.Decrypt(server.Requests[0].Body, keyPair.PrivateKey));
                Assert.Equal("text/plain", server.Requests[0].Headers["Content-Type"]);
                Assert.Equal("secret", server.Requests[1].Body);
                Assert.Equal("secret", server.Requests[2].Body);
                Assert.Equal("PUT not encrypted", server.Requests[3].Line.Split(' ')[0] + " " + server.Requests[3].Body);
                Assert.Equal("{\"a\":1}", server.Requests[4].Body);
                Assert.Equal("application/json", server.Requests[4].Headers["Content-Type"]);
                Assert.Equal("big", server.Requests[5].Body);
            }
        }

        [Fact]
        public async Task UnauthorizedReplyIsSentAgainWithTheHandlersHeadersAndOtherFailuresThrow()
        {
            // The first call gets 401 then 200 after the retry, the second gets 401 without SSO,
            // and the third gets 500.
            using (TestServer server = new TestServer((401, ""), (200, "after sign-on"), (401, ""), (500, "")))
            {
                HTTPCaller caller = new HTTPCaller("");
                caller.Unauthorized += () =>
                {
                    NameValueCollection headers = new NameValueCollection();
                    headers.Add("X-SSO", "signed-on");
                    return Task.FromResult(headers);
                };

                Assert.Equal("after sign-on", await caller.ExecuteScriptAsync(server.Url, "GET", isAbsolute: true, callSSoUnauthorized: true));
                // Without callSSoUnauthorized a 401 throws and the handler is not called.
                HttpRequestException unauthorized = await Assert.ThrowsAsync<HttpRequestException>(() => caller.ExecuteScriptAsync(server.Url, "GET", isAbsolute: true));
                HttpRequestException failed = await Assert.ThrowsAsync<HttpRequestException>(() => caller.ExecuteScriptAsync(server.Url, "GET", isAbsolute: true, callSSoUnauthorized: true));

                Assert.Null(server.Requests[0].Headers["X-SSO"]);
                Assert.Equal("signed-on", server.Requests[1].Headers["X-SSO"]);
                // Four requests mean neither a 500 nor a call without the flag was retried.
                Assert.Equal(4, server.Requests.Count);
                Assert.Contains("401", unauthorized.Message);
                Assert.Contains("500", failed.Message);
            }
        }

        [Fact]
        public void DownloadsWriteTheReplyToAFile()
        {
            using (TestServer server = new TestServer((200, "file body")))
            {
                string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(folder);
                HTTPCaller caller = new HTTPCaller("");
                caller.SetInstanceURL(server.Url);
                caller.SetSplashRoot(folder);
                caller.DownloadFileName = "report.txt";

                // The name "report.txt" is joined under the splash root and the path is returned.
                string path = caller.ExecuteScript("report", "GET", "application/json", false, true);
                // An absolute destination stays as given.
                caller.DownLoadFile(server.Url + "other", Path.Combine(folder, "other.txt"));

                Assert.Equal(Path.Combine(folder, "report.txt"), path);
                Assert.Equal("file body", File.ReadAllText(path));
                Assert.Equal("file body", File.ReadAllText(Path.Combine(folder, "other.txt")));
                // The single reply is served again for the second request.
                Assert.Equal("GET /other", server.Requests[1].Line);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public async Task MarketoCallUsesItsOwnTokenAndNoEncryption()
        {
            using (TestServer server = new TestServer((200, "ok")))
            {
                HTTPCaller caller = new HTTPCaller("");
                caller.SetAuthToken("auth-1");
                caller.SetPGPKey(PGPEncryptorTests.ArmoredPublicKey(PGPEncryptorTests.NewKeyPair(PublicKeyAlgorithmTag.RsaGeneral)));
                caller.MaketoAuthToken = "marketo-1";
                caller.Data = "lead";

                await caller.ExecuteMarketoScriptAsync(server.Url + "leads", "POST");

                Assert.Equal("Bearer marketo-1", server.Requests[0].Headers["Authorization"]);
                Assert.Equal("lead", server.Requests[0].Body);
            }
        }

        [Fact]
        public async Task RelayCallSendsItsTokenAndCookiesUntilTheTokenIsTooOld()
        {
            using (TestServer server = new TestServer((200, "ok")))
            {
                HTTPCaller caller = new HTTPCaller("");
                caller.SetCSRFTokenAge("1");
                // This text does not parse, so the age stays 1 second.
                caller.SetCSRFTokenAge("not a number");
                caller.TokenRelayXSRFToken = "xsrf-2";
                caller.TokenRelayCookies = "a=1##b=2##";

                await caller.ExecuteXSRFRelayTokenScriptAsync(server.Url + "relay", "GET");
                // 1.5 s is past the 1-second age, so the second request loses X-XSRF-TOKEN but
                // keeps its cookies.
                await Task.Delay(1500);
                await caller.ExecuteXSRFRelayTokenScriptAsync(server.Url + "relay", "GET");

                Assert.Equal("xsrf-2", server.Requests[0].Headers["X-XSRF-TOKEN"]);
                Assert.Equal("a=1; b=2", server.Requests[0].Headers["Cookie"]);
                Assert.Null(server.Requests[1].Headers["X-XSRF-TOKEN"]);
                Assert.Equal("a=1; b=2", server.Requests[1].Headers["Cookie"]);
            }
        }

        [Fact]
        public async Task GeneratedAccessTokenBecomesTheAuthToken()
        {
            using (TestServer server = new TestServer((200, "{\"AccessToken\":\"new-1\"}"), (200, "ok")))
            {
                HTTPCaller caller = new HTTPCaller("");
                caller.SetInstanceURL(server.Url);

                // The raw reply is returned even though its token is taken.
                Assert.Equal("{\"AccessToken\":\"new-1\"}", await caller.ExecuteScriptAsync("token", "POST", generateAccessToken: true));
                await caller.ExecuteScriptAsync("next", "GET");

                Assert.Equal("new-1", caller.GetAuthToken());
                Assert.Equal("Bearer new-1", server.Requests[1].Headers["Authorization"]);
            }
        }

        /// <summary>
        /// HttpListener on 127.0.0.1 that answers with the given replies in turn, the last one
        /// again once they run out, and records each request.
        /// </summary>
        private sealed class TestServer : IDisposable
        {
            private readonly HttpListener m_Listener = new HttpListener();
            private readonly (int Status, string Body)[] m_Replies;

            public readonly string Url;
            public readonly List<(string Line, NameValueCollection Headers, string Body)> Requests = new List<(string, NameValueCollection, string)>();

            public TestServer(params (int Status, string Body)[] replies)
            {
                m_Replies = replies;
                // Port 0 lets the OS pick a free port, and the probe is stopped so HttpListener
                // can bind that port.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // HttpListener prefixes have to end with "/".
                Url = "http://127.0.0.1:" + port + "/";
                m_Listener.Prefixes.Add(Url);
                m_Listener.Start();
                Task.Run(Serve);
            }

            private async Task Serve()
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        // This throws once Dispose closes the listener, which ends the loop.
                        context = await m_Listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    // The reply index is the number of earlier requests, capped at the last reply,
                    // so with two replies the third request gets the second.
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    (int Status, string Body) reply = m_Replies[Math.Min(Requests.Count, m_Replies.Length - 1)];
                    // The request is recorded before the response is closed, so it is in Requests
                    // once the caller's await returns.
                    Requests.Add((context.Request.HttpMethod + " " + context.Request.RawUrl, context.Request.Headers, body));
                    byte[] bytes = Encoding.UTF8.GetBytes(reply.Body);
                    context.Response.StatusCode = reply.Status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                m_Listener.Close();
            }
        }
    }
}
