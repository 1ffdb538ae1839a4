using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RalteVio.RESTClient;
using System.Threading;

namespace SQLConnect_SSO
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public string url;
        public HTTPCaller caller = null;
        TokenRelay tokenRelay = new TokenRelay();
        string AllCookies = "";
        List<CoreWebView2Cookie> webView2Cookies = new List<CoreWebView2Cookie>();
        string CSRFToken = "";
        string sessionId = "";
        WebClient webClient = null;
        List<string> SSO_Urls = new List<string>();
        public MainWindow()
        {
            InitializeComponent();
            InitializeAsync();
        }
           
        private void SQLConnect_SSO_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                webView.Source = new Uri(url);

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private bool _isNavigating = false;
        async void InitializeAsync()
        {
            try
            {
                // Windows account sign-on lets the login page authenticate without a password
                // prompt.
                var options = new CoreWebView2EnvironmentOptions
                {
                    AllowSingleSignOnUsingOSPrimaryAccount = true,
                    AdditionalBrowserArguments = "--auth-server-whitelist=_"
                };

                // A random folder name gives each run a fresh profile, so no cookies or sessions
                // carry over from an earlier run.
                var userdatafolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Incognito", new Random().Next().ToString());

                var environment = await CoreWebView2Environment.CreateAsync(null, userdatafolder, options);

                await webView.EnsureCoreWebView2Async(environment);
                webView.CoreWebView2.NavigationStarting += EnsureHttps;
                webView.NavigationStarting += WebView_NavigationStarting;
                webView.NavigationCompleted += WebView_NavigationCompleted;
                webView.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompletedAsync;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }

        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            _isNavigating = true;
            RequeryCommands();
            
            // Only navigations to exactly the start URL are counted; the second one moves the
            // window far off screen so the rest of the exchange runs unseen.
            if (url == e.Uri)
            {
                SSO_Urls.Add(e.Uri);
                if (SSO_Urls.Count == 2) { this.Left = -16384; }
             }
        }
        private void RequeryCommands()
        {
            CommandManager.InvalidateRequerySuggested();
        }
        private async void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                _isNavigating = false;
                RequeryCommands();
                WebView2 wv = (WebView2)sender;
                
                webView2Cookies = await wv.CoreWebView2.CookieManager.GetCookiesAsync(Convert.ToString(wv.Source));
             
                StringBuilder stringBuilderCookies = new StringBuilder();
                // Cookies are gathered only once the browser is back on a page whose address
                // contains the start URL.
                if (Convert.ToString(wv.Source).Contains(url))
                {
                    foreach (CoreWebView2Cookie cookie in webView2Cookies)
                    {
                        stringBuilderCookies.Append(cookie.Name + "=" + cookie.Value + ";");
                        // A cookie whose name contains JSESSIONID becomes the session id for the
                        // REST caller; if several match, the last one wins.
                        if (cookie.Name.Contains("JSESSIONID"))
                        {
                            sessionId = cookie.Value;
                        }

                    }
                    AllCookies = stringBuilderCookies.ToString();

                    // Cookies are passed on joined by "##" instead of ";", e.g. "a=1;b=2;" becomes
                    // "a=1##b=2##".
                    AllCookies = AllCookies.Replace(";", "##");
                    
                        caller = new HTTPCaller(sessionId);
                        tokenRelay = await GetXSRFToken(url);
                        string tokenRelayJSON = JsonConvert.SerializeObject(tokenRelay);

                        // The token is written as raw ASCII bytes with no trailing newline;
                        // characters outside ASCII become '?'.
                        Console.OpenStandardOutput().Write(Encoding.ASCII.GetBytes(tokenRelayJSON), 0, Encoding.ASCII.GetBytes(tokenRelayJSON).Length);
                }
            }
            catch (Exception ex)
            {                
            }
            finally
            {
                // The window closes only when an access token was obtained, so a failed attempt
                // leaves the page open for another navigation to retry.
                if (tokenRelay != null && tokenRelay.AccessToken != null && tokenRelay.AccessToken != "")
                {
                    this.Close();
                }
            }
        }

        private async void WebView_CoreWebView2InitializationCompletedAsync(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            
            if (webView != null && webView.CoreWebView2 != null)
            {
                //Clear old cookies from first load
                try
                {
                    // Cookies are cleared before the first navigation so only cookies from this
                    // sign-on are collected.
                    webView.CoreWebView2.CookieManager.DeleteAllCookies();
                    webView.CoreWebView2.Navigate(url);
                }
                catch (Exception exp)
                {
                }

            }
        }

        /// <summary>
        /// distinct cookies remove duplicates which causes authentication failure
        /// </summary>
        private string GetDistinctCookies(StringBuilder strAllCookies)
        {
            try
            {
                StringBuilder strDistinctCookies = new StringBuilder();
                List<string> lstStrCookies = Convert.ToString(strAllCookies).Trim('"').Split(new string[] { ";" }, StringSplitOptions.None).ToList();
                lstStrCookies = lstStrCookies.Select(s => s.Trim()).ToList();

                List<string> result = new List<string>();

                // Walking from the end keeps the last occurrence of each cookie name, e.g.
                // "a=1;a=2" keeps "a=2"; empty entries and names with whitespace are dropped.
                for (int i = lstStrCookies.Count - 1; i >= 0; i--)
                {
                    if (lstStrCookies[i] != "" && !lstStrCookies[i].Split('=')[0].Any(char.IsWhiteSpace))
                    {
                        List<string> temp = result.Where(x => x.Split('=')[0] == lstStrCookies[i].Split('=')[0]).ToList();
                        if (temp.Count == 0)
                            result.Add(lstStrCookies[i]);
                    }

                }

                result.ForEach(item => strDistinctCookies.Append(item  + ";"));
               // The kept cookies come out in reverse order and joined by "##".
               return strDistinctCookies.ToString().Trim(';').Replace(";","##");

            }
            catch (Exception ex)
            {
              
                throw ex;
            }

        }

        private void EnsureHttps(object sender,
                                 CoreWebView2NavigationStartingEventArgs args)
        {
            String uri = args.Uri;
            if (!uri.StartsWith("https://"))
            {
                webView.CoreWebView2.ExecuteScriptAsync("alert(" + JsonConvert.SerializeObject(uri + " is not safe, try an https link") + ")");
                args.Cancel = true;
            }
        }
        private async Task<TokenRelay> GetXSRFToken(string url)
        {
            Task<TokenRelay> tokenRelayTask = null;
            try
            {
                Task<string> csrfTokenTask = GetCSRFToken(url);

                // WhenAny over a single task simply waits for it; awaiting the result then
                // rethrows any failure.
                Task completedCSRFTask = await Task.WhenAny(csrfTokenTask);
                await completedCSRFTask;

                // The access token is requested only after the anti-forgery token has been
                // fetched, since that request sends it as a header.
                if (completedCSRFTask == csrfTokenTask || csrfTokenTask.Status == TaskStatus.RanToCompletion)
                {
                    try
                    {
                        CSRFToken = csrfTokenTask.Result;
                        tokenRelayTask = GetTokenRelay(url, CSRFToken, AllCookies);
                        Task<TokenRelay> completedRelayTask = await Task.WhenAny(tokenRelayTask);
                        await completedRelayTask;

                        if (completedRelayTask == tokenRelayTask || tokenRelayTask.Status == TaskStatus.RanToCompletion)
                        {
                            tokenRelay = tokenRelayTask.Result;
                        }
                    }
                    catch
                    {
                    }
                }
               
                // Reading Result here rethrows a failed token request, so a null return means the
                // anti-forgery step never succeeded.
                if (tokenRelayTask != null)
                    return tokenRelayTask.Result;
                else
                    return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        public async Task<string> GetCSRFToken(string cloudURL)
        {
            try
            {
                string[] urlParts = cloudURL.Split(new string[] { ".COM", ".com" }, StringSplitOptions.None);
                cloudURL = urlParts[0] + ".com/fscmRestApi/anticsrf";
                caller.Data = "";

                string CSRFtoken = await caller.ExecuteScriptAsync(cloudURL, "GET", "application/json", false, false, default(CancellationToken), true, true, null, AllCookies, false);
                // The response must be a JSON object with an "xsrftoken" field, otherwise this
                // throws.
                CSRFtoken = JObject.Parse(CSRFtoken)["xsrftoken"].ToString();
                return CSRFtoken;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public async Task<TokenRelay> GetTokenRelay(string cloudURL, string csrfToken, string relaycookies)
        {
            try
            {
                string[] urlParts = cloudURL.Split(new string[] { ".COM", ".com" }, StringSplitOptions.None);
                cloudURL = urlParts[0] + ".com/fscmRestApi/tokenrelay";
                caller.Data = "";

                NameValueCollection customHeaders = new NameValueCollection();

                // The header is sent only when a token is present, so an empty token leaves the
                // request without it.
                if (!string.IsNullOrEmpty(csrfToken))
                {
                    customHeaders.Add("X-XSRF-TOKEN", csrfToken);
                }

                string token = await caller.ExecuteScriptAsync(cloudURL, "GET", "application/json", false, false, default(CancellationToken), true, true, customHeaders, AllCookies, false);
                TokenRelay tokenRelay = JsonConvert.DeserializeObject<TokenRelay>(token);
                // The stored anti-forgery token on the caller is cleared on success and failure
                // alike, so it never carries over to a later request.
                caller.TokenRelayXSRFToken = "";
                return tokenRelay;
            }
            catch (Exception ex)
            {
                caller.TokenRelayXSRFToken = "";
                throw ex;
            }
        }
    }
}
