namespace RalteVio.RESTClient
{
    /// <summary>
    /// Api encryption modes.
    /// </summary>
    public enum EncryptionMode
    {        
        /// <summary>
        /// Normal encryption
        /// </summary>
        NormalEncryption = 1,
        /// <summary>
        /// TripleDES encryption
        /// </summary>
        TripleDESEncryption = 2
    }
}
