using System;
using System.Text;
using RalteVio.RESTClient;
using Xunit;

namespace RalteVio.RESTClient.Tests
{
    public class EncryptorTests
    {
        [Fact]
        public void NormalEncryptionInvertsTheUtf8BytesAsHex()
        {
            // 'A' = 0x41 and 'B' = 0x42 become 0xBE and 0xBD; the key is not used.
            Assert.Equal("BEBD", new Encryptor(EncryptionMode.NormalEncryption).Encrypt("any key", "AB"));
        }

        [Fact]
        public void TripleDESEncryptionModeIsReadBackByTripleDESDecrypt()
        {
            // The "ä" checks the UTF-8 and hex round trip for non-ASCII text.
            string cipher = new Encryptor(EncryptionMode.TripleDESEncryption).Encrypt("secret", "pässword 1");

            Assert.NotEqual("pässword 1", cipher);
            Assert.Equal("pässword 1", Encryptor.TripleDESDecrypt("secret", cipher));
            // A wrong key may throw or give other text, and SafeDecrypt maps a throw to null so
            // the assertion holds either way.
            Assert.NotEqual("pässword 1", SafeDecrypt(() => Encryptor.TripleDESDecrypt("other", cipher)));
        }

        [Fact]
        public void TripleDESEncryptOAuthIsReadBackByTripleDESDecryptOAuth()
        {
            string cipher = Encryptor.TripleDESEncrypt_OAuth("secret", "client:pässword");

            Assert.Equal("client:pässword", Encryptor.TripleDESDecrypt_OAuth("secret", cipher));
            Assert.NotEqual("client:pässword", SafeDecrypt(() => Encryptor.TripleDESDecrypt_OAuth("other", cipher)));
        }

        [Fact]
        public void HexAndBase64HelpersConvertBothWays()
        {
            Assert.Equal("000AFF", Encryptor.ByteToHexString(new byte[] { 0x00, 0x0A, 0xFF }));
            Assert.Equal(new byte[] { 0x00, 0x0A, 0xFF }, Encryptor.HexToByte("000AFF"));
            Assert.Equal(Encoding.UTF8.GetBytes("pä"), Encryptor.StringToByte("pä"));
            // One byte per char, then zero fill up to length 4.
            Assert.Equal(new byte[] { 0x41, 0x42, 0, 0 }, Encryptor.StringToByte("AB", 4));
            // The UTF-8 bytes 70 C3 A4 split into the 6-bit groups 28, 12, 14, 36, which give
            // "cMOk".
            Assert.Equal("cMOk", Encryptor.Base64Encode("pä"));
        }

        // A wrong key mostly breaks the padding, and sometimes decrypts to other text.
        private static string SafeDecrypt(Func<string> decrypt)
        {
            try
            {
                return decrypt();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
