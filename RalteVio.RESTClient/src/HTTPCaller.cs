using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Specialized;
using Newtonsoft.Json;

namespace RalteVio.RESTClient
{
    /// <summary>
    /// HTTP caller of the REST API
    /// </summary>
    public class HTTPCaller : IHTTPCaller
    {
        private readonly string m_SessionId;
        private readonly HttpClient m_Client;
        private string m_AuthToken = "";
        private string m_DataToken = "";
        private string m_InstanceURL = "";
        private string m_PGPKey = "";
        private bool m_SkipPGPEncryption = false;
        private string m_SplashRoot = "";
        private string m_MACAddress = "";
        /// <summary>
        /// The age is in seconds. Zero or less puts no limit on TokenRelayXSRFToken.
        /// </summary>
        private int m_CSRFTokenAge = 0;
        private string m_TokenRelayXSRFToken;
        private DateTime m_TokenRelayXSRFTokenSetAt;

        /// <summary>
        /// Creates the caller for the given application session
        /// </summary>
        /// <param name="sessionId">application session id</param>
        public HTTPCaller(string sessionId)
        {
            m_SessionId = sessionId;
            // Cookies are sent by hand in a Cookie header, which the handler drops while it
            // manages cookies itself.
            HttpClientHandler handler = new HttpClientHandler { UseCookies = false };
            handler.ServerCertificateCustomValidationCallback = (request, cert, chain, sslError) => CertificateValidationCallBack(request, cert, chain, sslError);
            m_Client = new HttpClient(handler);
        }

        public string Data { get; set; }

        public string DownloadFileName { get; set; }

        public string JsonData { get; set; }

        public string NEData { get; set; }

        public Stream BigData { get; set; }

        public string LOVCacheTime { get; set; }

        public string MaketoAuthToken { get; set; }

        public string TokenRelayCookies { get; set; }

        /// <summary>
        /// Each set stamps the UTC time that ExecuteXSRFRelayTokenScriptAsync compares with the
        /// age.
        /// </summary>
        public string TokenRelayXSRFToken
        {
            get { return m_TokenRelayXSRFToken; }
            set
            {
                m_TokenRelayXSRFToken = value;
                m_TokenRelayXSRFTokenSetAt = DateTime.UtcNow;
            }
        }

        public event UnauthorizedEventHandler Unauthorized;

        public void SetSkipPGPEncryption(bool strSkipPGPEncrypt)
        {
            m_SkipPGPEncryption = strSkipPGPEncrypt;
        }

        public void SetSplashRoot(string strSplashRoot)
        {
            m_SplashRoot = strSplashRoot;
        }

        public void SetAuthToken(string AuthToken, string DataToken = "")
        {
            m_AuthToken = AuthToken;
            m_DataToken = DataToken;
        }

        public string GetAuthToken()
        {
            return m_AuthToken;
        }

        public void SetInstanceURL(string url)
        {
            m_InstanceURL = url;
        }

        public void SetPGPKey(string PGPkey)
        {
            m_PGPKey = PGPkey;
        }

        /// <summary>
        /// Text that does not parse leaves the previous age unchanged, so "1" followed by "not a
        /// number" keeps 1.
        /// </summary>
        public void SetCSRFTokenAge(string csrfTokenAge)
        {
            int age;
            if (int.TryParse(csrfTokenAge, out age))
                m_CSRFTokenAge = age;
        }

        public string GetApplicationSessionId()
        {
            return m_SessionId;
        }

        public void SetDynamicMACAddress(string dynamicMACAddress)
        {
            m_MACAddress = dynamicMACAddress;
        }

        public bool CertificateValidationCallBack(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslError)
        {
            return sslError == SslPolicyErrors.None;
        }

        public void DownLoadFile(string source, string destination)
        {
            // The destination goes in as the download file name. Path.Combine returns an absolute
            // destination unchanged and joins a relative one under the splash root.
            Task.Run(() => SendAsync(source, "GET", "application/json", false, destination, default(CancellationToken), true, null, "", false, m_AuthToken)).GetAwaiter().GetResult();
        }

        public string ExecuteScript(string URL, string method, string contentType = "application/json", Boolean generateAccessToken = false, Boolean isDownloadToFile = false)
        {
            // Waits on the thread pool, so a caller on a UI thread does not deadlock.
            return Task.Run(() => ExecuteScriptAsync(URL, method, contentType, generateAccessToken, isDownloadToFile)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// A relative URL is joined to the instance URL as plain text, so "…/api/" + "items?id=1"
        /// needs the instance URL's trailing slash.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string URL, string method, string contentType = "application/json", Boolean generateAccessToken = false, Boolean isDownloadToFile = false, CancellationToken token = default, bool isAbsolute = false, bool encryptData = true, NameValueCollection headers = null, string cookiestring = "", bool callSSoUnauthorized = false)
        {
            return SendAsync(isAbsolute ? URL : m_InstanceURL + URL, method, contentType, generateAccessToken, isDownloadToFile ? DownloadFileName : null, token, encryptData, headers, cookiestring, callSSoUnauthorized, m_AuthToken);
        }

        /// <summary>
        /// The call is made with MaketoAuthToken as the bearer and with encryptData false, so Data
        /// goes out without PGP. DataToken and MACAddress are still added when they are set.
        /// </summary>
        public Task<string> ExecuteMarketoScriptAsync(string URL, string method, string contentType = "application/json", bool generateAccessToken = false, bool isDownloadToFile = false, CancellationToken token = default)
        {
            return SendAsync(URL, method, contentType, generateAccessToken, isDownloadToFile ? DownloadFileName : null, token, false, null, "", false, MaketoAuthToken);
        }

        public Task<string> ExecuteXSRFRelayTokenScriptAsync(string URL, string method, string contentType = "application/json", bool generateAccessToken = false, bool isDownloadToFile = false, CancellationToken token = default)
        {
            // For example, with an age of 1, a token set 1.5 s earlier is left out while the
            // cookies still go out.
            NameValueCollection headers = new NameValueCollection();
            // While an age is set, a token older than that age is left out.
            if (!string.IsNullOrEmpty(TokenRelayXSRFToken) && (m_CSRFTokenAge <= 0 || DateTime.UtcNow - m_TokenRelayXSRFTokenSetAt <= TimeSpan.FromSeconds(m_CSRFTokenAge)))
                headers.Add("X-XSRF-TOKEN", TokenRelayXSRFToken);
            return SendAsync(URL, method, contentType, generateAccessToken, isDownloadToFile ? DownloadFileName : null, token, false, headers, TokenRelayCookies, false, m_AuthToken);
        }

        /// <summary>
        /// Sends every call of the caller
        /// </summary>
        /// <param name="downloadFileName">file the reply is written to, or null to return the reply's text</param>
        /// <param name="bearerToken">token of the Authorization header</param>
        /// <returns>the reply's text, or the path of the downloaded file</returns>
        private async Task<string> SendAsync(string address, string method, string contentType, bool generateAccessToken, string downloadFileName, CancellationToken token, bool encryptData, NameValueCollection headers, string cookiestring, bool callSSoUnauthorized, string bearerToken)
        {
            // Copied so the SSO headers join the caller's headers on the retry without changing
            // the caller's collection.
            NameValueCollection allHeaders = new NameValueCollection();
            if (headers != null)
                allHeaders.Add(headers);

            // A fresh request is built for each send because HttpClient rejects sending one
            // HttpRequestMessage twice.
            HttpResponseMessage response = await m_Client.SendAsync(CreateRequest(address, method, contentType, encryptData, allHeaders, cookiestring, bearerToken), token);
            // The retry happens at most once, and only when it is requested and a handler is
            // attached. With several handlers, only the last one's result is awaited.
            if (response.StatusCode == HttpStatusCode.Unauthorized && callSSoUnauthorized && Unauthorized != null)
            {
                NameValueCollection ssoHeaders = await Unauthorized();
                // A null result resends with the same headers.
                if (ssoHeaders != null)
                    allHeaders.Add(ssoHeaders);
                response = await m_Client.SendAsync(CreateRequest(address, method, contentType, encryptData, allHeaders, cookiestring, bearerToken), token);
            }
            // Any non-success status throws, including a second 401, and the reply body is
            // dropped. A 500 gives "… failed with status code 500 (InternalServerError)".
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException("HTTP call to " + address + " failed with status code " + (int)response.StatusCode + " (" + response.StatusCode + ")");

            if (downloadFileName != null)
            {
                // A relative file name is taken under the splash root.
                string path = Path.Combine(m_SplashRoot ?? "", downloadFileName);
                // Returns the written path instead of the reply text.
                File.WriteAllBytes(path, await response.Content.ReadAsByteArrayAsync());
                return path;
            }
            string result = await response.Content.ReadAsStringAsync();
            // The reply is still returned as text, and its AccessToken becomes the bearer for
            // later calls.
            if (generateAccessToken)
                m_AuthToken = JsonConvert.DeserializeObject<TokenRelay>(result).AccessToken;
            return result;
        }

        private HttpRequestMessage CreateRequest(string address, string method, string contentType, bool encryptData, NameValueCollection headers, string cookiestring, string bearerToken)
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), address);
            // An empty token sends no Authorization header.
            if (!string.IsNullOrEmpty(bearerToken))
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearerToken);
            if (!string.IsNullOrEmpty(m_DataToken))
                request.Headers.TryAddWithoutValidation("DataToken", m_DataToken);
            if (!string.IsNullOrEmpty(m_MACAddress))
                request.Headers.TryAddWithoutValidation("MACAddress", m_MACAddress);
            // Content header names such as Content-Type are refused by request headers and
            // TryAddWithoutValidation drops them silently.
            foreach (string name in headers.AllKeys)
                request.Headers.TryAddWithoutValidation(name, headers.GetValues(name));

            // Cookies come joined by "##", e.g. "a=1##b=2##".
            string[] cookies = (cookiestring ?? "").Split(new string[] { "##" }, StringSplitOptions.RemoveEmptyEntries);
            // RemoveEmptyEntries drops the empty part after a trailing "##", so "a=1##b=2##"
            // becomes "a=1; b=2".
            if (cookies.Length > 0)
                request.Headers.TryAddWithoutValidation("Cookie", string.Join("; ", cookies));

            // A GET never has a body. Every other method gets one, even an empty one, along with
            // the given content type.
            if (request.Method != HttpMethod.Get)
            {
                // The first set source wins in the order BigData, JsonData, NEData, Data. These
                // properties stay set across calls.
                if (BigData != null)
                    request.Content = new StreamContent(BigData);
                else if (!string.IsNullOrEmpty(JsonData))
                    request.Content = new StringContent(JsonData);
                else if (!string.IsNullOrEmpty(NEData))
                    request.Content = new StringContent(NEData);
                else
                {
                    string body = Data ?? "";
                    // Only Data is ever PGP-encrypted, and only when a key is set and neither flag
                    // turns it off.
                    if (encryptData && !m_SkipPGPEncryption && !string.IsNullOrEmpty(m_PGPKey))
                        PGPEncryptor.EncryptDataUsingPGP(body, out body, m_PGPKey);
                    request.Content = new StringContent(body);
                }
                // Replaces StringContent's default text/plain. A malformed contentType throws
                // FormatException here.
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
            }
            return request;
        }
    }
}
