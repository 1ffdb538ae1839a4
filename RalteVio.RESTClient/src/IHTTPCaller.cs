using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Specialized;

namespace RalteVio.RESTClient
{
    /// <summary>
    /// Delegate UnauthorizedEventHandler
    /// </summary>
    /// <returns> The <see cref="Task"/></returns>
    public delegate Task<NameValueCollection> UnauthorizedEventHandler();

    /// <summary>
    /// IHTTPCaller interface
    /// </summary>
    public interface IHTTPCaller
    {
        /// <summary>
        /// Gets or sets the Data
        /// </summary>
        string Data { get; set; }

        /// <summary>
        /// Gets or sets the DownloadFileName
        /// </summary>
        string DownloadFileName { get; set; }

        /// <summary>
        /// Gets or sets the JsonData
        /// </summary>
        string JsonData { get; set; }

        /// <summary>
        /// Gets or sets the NEData
        /// </summary>
        string NEData { get; set; }

        /// <summary>
        /// Gets or sets the BigData
        /// </summary>
        Stream BigData { get; set; }

        /// <summary>
        /// Gets or sets local cache time of LOV values
        /// </summary>
        string LOVCacheTime { get; set; }

        /// <summary>
        /// Sets a value indicating whether to skip PGP encryption
        /// </summary>
        /// <param name="strSkipPGPEncrypt"></param>

        void SetSkipPGPEncryption(bool strSkipPGPEncrypt);

        /// <summary>
        /// SetSplashRoot
        /// </summary>
        /// <param name="strSplashRoot"></param>
        void SetSplashRoot(string strSplashRoot);

        /// <summary>
        /// Token for the marketing-platform calls, kept apart from the main auth token set through
        /// SetAuthToken.
        /// </summary>
        string MaketoAuthToken { get; set; }
        /// <summary>
        /// XSRF token sent on token-relay calls; it is stored together with the relay cookies that
        /// go with it.
        /// </summary>
        string TokenRelayXSRFToken { get; set; }
        /// <summary>
        /// Cookie string for token-relay calls, held as one raw value and not as a collection.
        /// </summary>
        string TokenRelayCookies { get; set; }

        /// <summary>
        /// Event Unauthorized
        /// </summary>
        event UnauthorizedEventHandler Unauthorized;

        /// <summary>
        /// Certificate validation callback.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="cert">given x.509 certificate</param>
        /// <param name="chain">X.509 chain</param>
        /// <param name="sslError">SSL errors</param>
        /// <returns>accepted</returns>
        bool CertificateValidationCallBack(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslError);

        /// <summary>
        /// Downloads a file via HTTP call
        /// </summary>
        /// <param name="source">source URL</param>
        /// <param name="destination">destination file path</param>
        void DownLoadFile(string source, string destination);

        /// <summary>
        /// Calls an HTTP type method
        /// </summary>
        /// <param name="URL">endpoint URL</param>
        /// <param name="method">method type</param>
        /// <param name="contentType">Pass the content type</param>
        /// <param name="generateAccessToken">generate access token</param>
        /// <param name="isDownloadToFile">downloads a file</param>
        /// <returns>JSON result</returns>
        string ExecuteScript(string URL, string method, string contentType = "application/json", Boolean generateAccessToken = false, Boolean isDownloadToFile = false);

        /// <summary>
        /// Calls an HTTP type method
        /// </summary>
        /// <param name="URL">endpoint URL</param>
        /// <param name="method">method type</param>
        /// <param name="contentType">Pass the content type</param>
        /// <param name="generateAccessToken">generate access token</param>
        /// <param name="isDownloadToFile">downloads a file</param>
        /// <param name="token">CancellationToken</param>
        /// <param name="isAbsolute">boolean</param>
        /// <param name="encryptData">Defaults to true</param>
        /// <param name="headers">Defaults to null</param>
        /// <param name="cookiestring">Defaults to empty</param>
        /// <returns>JSON result</returns>
        Task<string> ExecuteScriptAsync(string URL, string method, string contentType = "application/json", Boolean generateAccessToken = false, Boolean isDownloadToFile = false, CancellationToken token = default, bool isAbsolute = false, bool encryptData = true, NameValueCollection headers = null, string cookiestring = "", bool callSSoUnauthorized = false);

        /// <summary>
        /// SetAuthToken
        /// </summary>
        /// <param name="AuthToken">the auth  token</param>
        /// <param name="DataToken">the data token</param>
        void SetAuthToken(string AuthToken, string DataToken = "");

        /// <summary>
        /// SetInstanceURL
        /// </summary>
        /// <param name="url">the url to be set</param>
        void SetInstanceURL(string url);

        /// <summary>
        /// SetPGPKey
        /// </summary>
        /// <param name="PGPkey">the PGP key</param>
        void SetPGPKey(string PGPkey);

        /// <summary>
        /// The age is passed as a string, so the implementation has to parse it and handle bad
        /// input itself.
        /// </summary>
        void SetCSRFTokenAge(string csrfTokenAge);

        /// <summary>
        /// GetApplicationSessionId function.
        /// </summary>
        /// <returns>string</returns>
        string GetApplicationSessionId();

        /// <summary>
        /// SetDynamicMACAddress
        /// </summary>
        /// <param name="dynamicMACAddress"></param>
        void SetDynamicMACAddress(string dynamicMACAddress);

        /// <summary>
        /// Calls a Marketo HTTP type method
        /// </summary>
        /// <param name="URL"></param>
        /// <param name="method"></param>
        /// <param name="contentType"></param>
        /// <param name="generateAccessToken"></param>
        /// <param name="isDownloadToFile"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        Task<string> ExecuteMarketoScriptAsync(string URL, string method, string contentType = "application/json", bool generateAccessToken = false, bool isDownloadToFile = false, CancellationToken token = default);

        /// <summary>
        /// Same shape as ExecuteMarketoScriptAsync, but meant for token-relay calls that use
        /// TokenRelayXSRFToken and TokenRelayCookies. It has no isAbsolute, encryptData, headers or
        /// cookie parameters. If the caller needs those, they must be set through the properties
        /// before the call.
        /// </summary>
        Task<string> ExecuteXSRFRelayTokenScriptAsync(string URL, string method, string contentType = "application/json", bool generateAccessToken = false, bool isDownloadToFile = false, CancellationToken token = default);

        /// <summary>
        /// Returns AuthToken function.
        /// </summary>
        /// <returns> The <see cref="string"/></returns>
        string GetAuthToken();
    }
}
