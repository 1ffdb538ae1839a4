/*
 * Turns strings into reversible encodings: a keyless byte-inversion and hex mode, an AES mode
 * reached through an instance built with an EncryptionMode, and static Triple DES encrypt and
 * decrypt pairs. Each cipher path first turns the text into an uppercase hex string of its UTF-8
 * bytes, encrypts that hex text and returns Base64. The matching decryptor decodes the Base64,
 * decrypts, and parses the hex back into UTF-8. Every cipher path derives a 24-byte key from a
 * passphrase in the same steps, with a zero IV, so output can be read back only by a method using
 * the same cipher and the same key encoding.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace RalteVio.RESTClient
{
    public class Encryptor
    {
        /// <summary>
        /// Uses no key, only UTF-8 then Base64, so "abc" gives "YWJj".
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Selects the branch that Encrypt takes; the constructor always overwrites this default.
        /// </summary>
        EncryptionMode m_EncryptionType = EncryptionMode.NormalEncryption;

        public Encryptor(EncryptionMode encryptionType)
        {
            m_EncryptionType = encryptionType;
        }

        public static byte[] StringToByte(String StringToConvert) 
        {
            try 
            {
                return Encoding.UTF8.GetBytes(StringToConvert);
            } 
            catch(Exception exp) 
            {
                throw exp;
            }
        }

        /// <summary>
        /// Each char becomes one byte through Convert.ToByte, which throws OverflowException above
        /// 255. Bytes past the string's end stay zero, and a string longer than length throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static byte[] StringToByte(String StringToConvert, int length) 
        {
            char[] c = StringToConvert.ToCharArray();
            byte[] b = new byte[length];
            for(int i = 0; i < c.Length; i++)
            {
                b[i] = Convert.ToByte(c[i]);
            }
            return b;
        }

        /// <summary>
        /// Reads until ReadByte returns -1 and maps each byte to the char with the same code, so a
        /// multi-byte UTF-8 sequence comes out as several chars instead of being decoded.
        /// </summary>
        public static String ByteToString(CryptoStream buff) 
        {
            String strOut = "";

            int ch = 0;
            do
            {
                ch = buff.ReadByte();
                if (ch != -1)
                    strOut += ((char)ch).ToString();
            }
            while(ch != -1);
            return strOut;
        }

        /// <summary>
        /// Writes two uppercase digits per byte, so {0x0A, 0xFF} gives "0AFF" and the output is
        /// twice the input length.
        /// </summary>
        public static String ByteToHexString(byte[] buff)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < buff.Length; i++)
                {
                    sb.Append(buff[i].ToString("X2"));
                }
                return sb.ToString();
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        /// <summary>
        /// Inverse of ByteToHexString and accepts either letter case, so "0aff" gives {0x0A, 0xFF}.
        /// An odd-length string throws on the last Substring, which asks for two chars where only
        /// one remains.
        /// </summary>
        public static byte[] HexToByte(String hexData) 
        {
            byte[] hexDataBytes = new byte[hexData.Length /2];
            for (int i = 0, j = 0; i < hexData.Length; i += 2, j++)
            {
                hexDataBytes[j] = Convert.ToByte(hexData.Substring(i, 2), 16);
            }
            return hexDataBytes;
        }

        public String Encrypt(String key, String plainText)
        {
            String encryptedString = "";

            // NormalEncryption ignores key: each UTF-8 byte is inverted and then hex-encoded, so
            // "A" (0x41) becomes 0xBE and the result is "BE".
            if (m_EncryptionType == EncryptionMode.NormalEncryption)
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);

                // Perform the normal encryption here
                for (int i = 0; i < plainBytes.Length; i++)
                {
                    // Flipping every bit is its own inverse, so applying the same step again
                    // restores the byte.
                    plainBytes[i] = (byte)~plainBytes[i];
                }

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < plainBytes.Length; i++)
                {
                    sb.Append(plainBytes[i].ToString("X2"));
                }

                encryptedString = sb.ToString();
            }
            else if (m_EncryptionType == EncryptionMode.TripleDESEncryption)
            {
                // The cipher runs on the hex text, not on the raw bytes, and TripleDESDecrypt
                // relies on this when it parses its decrypted text with HexToByte; "Hi" becomes
                // "4869".
                plainText = ByteToHexString(StringToByte(plainText));

                // Temporary placeholders
                byte[] ipad = new byte[64];
                byte[] opad = new byte[64];

                // Separated out the IPAD and OPAD portions 
                for (int i = 0; i < 64; i++)
                {
                    ipad[i] = 0x36;
                    opad[i] = 0x5c;
                }

                HashAlgorithm sha = SHA256.Create();
                // The 32-byte SHA-256 of the key is XORed into the first 32 of the 64 pad bytes,
                // and each pad is then hashed again to 32 bytes. Key bytes come from
                // Encoding.Default here but from UTF-8 in the _OAuth methods, so a passphrase
                // yields the same key in both only where the two encodings give the same bytes.
                byte[] keyHash = sha.ComputeHash(Encoding.Default.GetBytes(key));

                for (int i = 0; i < keyHash.Length; i++)
                {
                    ipad[i] = (byte)(ipad[i] ^ keyHash[i]);
                    opad[i] = (byte)(opad[i] ^ keyHash[i]);
                }

                ipad = sha.ComputeHash(ipad);
                opad = sha.ComputeHash(opad);

                byte[] Key = new byte[24];

                // The hashed inner pad is 32 bytes long, so all 24 key bytes are taken from its
                // start.
                for (int i = 0; i < 24; i++)
                {
                    if (i < ipad.Length)
                        Key[i] = ipad[i];
                    else
                        Key[i] = opad[i - ipad.Length];
                }

                // IV always 0
                byte[] IV = new byte[16];


                // Aes.Create defaults to CBC with PKCS7 padding, and a 24-byte key selects
                // AES-192. The 4-byte text "4869" pads to one 16-byte block, which gives 24 Base64
                // characters.
                using (Aes myAes = Aes.Create())
                {
                    myAes.Key = Key;
                    myAes.IV = IV;

                    // Create an encryptor to perform the stream transform.
                    ICryptoTransform encryptor = myAes.CreateEncryptor(myAes.Key, myAes.IV);

                    // Create the streams used for encryption.
                    using (var msEncrypt = new MemoryStream())
                    {
                        // Disposing the writer and the crypto stream flushes the final padded
                        // block into msEncrypt, so ToArray has to run after this block closes.
                        using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        using (var swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }

                        encryptedString = Convert.ToBase64String(msEncrypt.ToArray());
                    }
                }
            }

            return encryptedString;
        }

        /// <summary>
        /// Reverses the AES mode of Encrypt: it derives the key in the same steps, also with
        /// Encoding.Default, then decodes Base64, decrypts, and parses the hex. Bad Base64 throws
        /// FormatException, and a wrong key usually fails padding removal with a
        /// CryptographicException.
        /// </summary>
        public static String TripleDESDecrypt(String key, String cipherText)
        {
            // Temporary placeholders
            byte[] ipad = new byte[64];
            byte[] opad = new byte[64];

            // Separated out the IPAD and OPAD portions 
            for (int i = 0; i < 64; i++)
            {
                ipad[i] = 0x36;
                opad[i] = 0x5c;
            }

            HashAlgorithm sha = SHA256.Create();
            byte[] keyHash = sha.ComputeHash(Encoding.Default.GetBytes(key));

            for (int i = 0; i < keyHash.Length; i++)
            {
                ipad[i] = (byte)(ipad[i] ^ keyHash[i]);
                opad[i] = (byte)(opad[i] ^ keyHash[i]);
            }

            ipad = sha.ComputeHash(ipad);
            opad = sha.ComputeHash(opad);

            byte[] Key = new byte[24];

            for (int i = 0; i < 24; i++)
            {
                if (i < ipad.Length)
                    Key[i] = ipad[i];
                else
                    Key[i] = opad[i - ipad.Length];
            }

            // IV always 0
            byte[] IV = new byte[16];

            // Decoding base64 cipher 
            byte[] cipherArray = Convert.FromBase64String(cipherText);


            using (Aes myAes = Aes.Create())
            {
                myAes.Key = Key;
                myAes.IV = IV;

                // Create a decryptor to perform the stream transform.
                ICryptoTransform decryptor = myAes.CreateDecryptor(myAes.Key, myAes.IV);

                // Create the streams used for decryption.
                using (var msDecrypt = new MemoryStream(cipherArray))
                {
                    // The reader decodes the decrypted bytes as text, which should be the hex
                    // written on encryption, before HexToByte and UTF-8 restore the original
                    // string.
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    using (var srDecrypt = new StreamReader(csDecrypt))
                    {
                        // Read the decrypted bytes from the decrypting stream
                        return Encoding.UTF8.GetString(HexToByte(srDecrypt.ReadToEnd()));
                    }
                }
            }
        }

        /// <summary>
        /// Takes the same steps as TripleDESDecrypt but reads the key bytes as UTF-8 and uses
        /// Triple DES. It therefore reads only what TripleDESEncrypt_OAuth produces.
        /// </summary>
        public static String TripleDESDecrypt_OAuth(String Key, String cipherText)
        {
            // Temporary placeholders
            byte[] ipad = new byte[64];
            byte[] opad = new byte[64];

            // Separated out the IPAD and OPAD portions
            for (int i = 0; i < 64; i++)
            {
                ipad[i] = 0x36;
                opad[i] = 0x5c;
            }

            HashAlgorithm sha = new SHA256CryptoServiceProvider();
            byte[] keyHash = sha.ComputeHash(Encoding.UTF8.GetBytes(Key));

            for (int i = 0; i < keyHash.Length; i++)
            {
                ipad[i] = (byte)(ipad[i] ^ keyHash[i]);
                opad[i] = (byte)(opad[i] ^ keyHash[i]);
            }

            ipad = sha.ComputeHash(ipad);
            opad = sha.ComputeHash(opad);

            byte[] _Key = new byte[24];

            for (int i = 0; i < 24; i++)
            {
                if (i < ipad.Length)
                    _Key[i] = ipad[i];
                else
                    _Key[i] = opad[i - ipad.Length];
            }

            // IV always 0
            byte[] IV = new byte[16];

            // Decoding base64 cipher
            byte[] cipherArray = Convert.FromBase64String(cipherText);

            using (TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider())
            {
                // The same 24-byte derived key serves as a three-part Triple DES key.
                ICryptoTransform decryptor = tdes.CreateDecryptor(_Key, IV);

                // Create the streams used for decryption.
                using (var msDecrypt = new MemoryStream(cipherArray))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    using (var srDecrypt = new StreamReader(csDecrypt))
                    {
                        // Read the decrypted bytes from the decrypting stream
                        return Encoding.UTF8.GetString(HexToByte(srDecrypt.ReadToEnd()));
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of TripleDESDecrypt_OAuth: hex-encodes the UTF-8 text, derives the key from its
        /// UTF-8 bytes, encrypts with Triple DES and returns Base64.
        /// </summary>
        public static String TripleDESEncrypt_OAuth(String key, String plainText)
        {
            String encryptedString = "";

            plainText = ByteToHexString(StringToByte(plainText));

            // Temporary placeholders
            byte[] ipad = new byte[64];
            byte[] opad = new byte[64];

            // Separated out the IPAD and OPAD portions 
            for (int i = 0; i < 64; i++)
            {
                ipad[i] = 0x36;
                opad[i] = 0x5c;
            }

            HashAlgorithm sha = new SHA256CryptoServiceProvider();
            byte[] keyHash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));

            for (int i = 0; i < keyHash.Length; i++)
            {
                ipad[i] = (byte)(ipad[i] ^ keyHash[i]);
                opad[i] = (byte)(opad[i] ^ keyHash[i]);
            }

            ipad = sha.ComputeHash(ipad);
            opad = sha.ComputeHash(opad);

            byte[] Key = new byte[24];

            for (int i = 0; i < 24; i++)
            {
                if (i < ipad.Length)
                    Key[i] = ipad[i];
                else
                    Key[i] = opad[i - ipad.Length];
            }

            // IV always 0
            byte[] IV = new byte[16];

            using (TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider())
            {
                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = tdes.CreateEncryptor(Key, IV);

                // Create the streams used for encryption.
                using (var msEncrypt = new MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (var swEncrypt = new StreamWriter(csEncrypt))
                    {
                        //Write all data to the stream.
                        swEncrypt.Write(plainText);
                    }

                    // Runs only after the using block has disposed the crypto stream, which writes
                    // the final padded block.
                    encryptedString = Convert.ToBase64String(msEncrypt.ToArray());
                }
            }

            return encryptedString;
        }
    }
}
