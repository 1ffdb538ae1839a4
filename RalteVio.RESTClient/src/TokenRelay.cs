namespace RalteVio.RESTClient
{
    /// <summary>
    /// Relay token reply of the token relay call.
    /// </summary>
    public class TokenRelay
    {
        /// <summary>
        /// Gets or sets the AccessToken
        /// </summary>
        public string AccessToken { get; set; }
    }
}
