/*
 * Turns a string into an ASCII-armored OpenPGP message using BouncyCastle. EncryptDataUsingPGP
 * writes the key text to a stream, and ReadPublicKey picks the first key that can encrypt. The
 * input is wrapped as a literal data packet inside a Zip-compressed packet. That packet is then
 * encrypted with CAST5 for the chosen key and armored. GetStream is a separate helper that turns a
 * string into a readable stream.
 */
using System;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System.Text;

namespace RalteVio.RESTClient
{
    /// <summary>
    /// Class for PGP encryption related tasks
    /// </summary>
    public static class PGPEncryptor
    {
        /// <summary>
        /// Read PGP Public key from stream
        /// </summary>
        /// <param name="inputStream">stream</param>
        /// <returns>PGP Public Key</returns>
        private static PgpPublicKey ReadPublicKey(Stream inputStream)
        {
            try
            {
                // GetDecoderStream accepts both armored and binary key data, so the key text may
                // come in either form.
                inputStream = PgpUtilities.GetDecoderStream(inputStream);                
                PgpPublicKeyRingBundle pgpPub = new PgpPublicKeyRingBundle(inputStream);                 
                // Keys are checked ring by ring in bundle order, and the first one that can
                // encrypt is returned; keys that can only sign are skipped.
                foreach (PgpPublicKeyRing kRing in pgpPub.GetKeyRings())
                {
                    foreach (PgpPublicKey k in kRing.GetPublicKeys())
                    {
                        if (k.IsEncryptionKey)                        
                            return k;                                                        
                    }
                }
                // Reached when the bundle has no key that can encrypt, including when it has no
                // rings at all.
                throw new ArgumentException("Incorrect PGP Key");
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on both success and failure, so the stream is always closed before this
                // method returns.
                inputStream.Close();
            }
        }
        /// <summary>
        /// Convert string into stream
        /// </summary>
        /// <param name="stringData">String data</param>
        /// <returns>Memory streamed </returns>
        public static Stream GetStream(string stringData)
        {
            MemoryStream mStrm = new MemoryStream();
            // The writer is not disposed, because disposing it would also close the memory stream
            // being returned.
            StreamWriter sWriter = new StreamWriter(mStrm);
            sWriter.Write(stringData);
            sWriter.Flush();
            // Rewinds to the start; otherwise a reader would begin at the end and read nothing.
            mStrm.Position = 0;
            return mStrm;
        }
        /// <summary>
        /// Encrypts string data using the given public PGP key.
        /// </summary>
        /// <param name="inputData">Data to be encrypted</param>
        /// <param name="outputData">encrypted data output</param>
        /// <param name="publicKey"> Public key </param>
        public static void EncryptDataUsingPGP(string inputData, out string outputData, string publicKey)
        {
            try
            {
                outputData = "";                
                MemoryStream keyStrm = new MemoryStream();
                // Armored key text is plain ASCII, so ASCII encoding keeps its bytes unchanged.
                keyStrm.Write(Encoding.ASCII.GetBytes(publicKey), 0, Encoding.ASCII.GetBytes(publicKey).Length);
                keyStrm.Seek(0, SeekOrigin.Begin);                
                PgpPublicKey pubKey = ReadPublicKey(keyStrm);
                MemoryStream compressGenMemStrm = new MemoryStream();
                PgpCompressedDataGenerator CompDataGen = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip);
                Stream CompDataStrm = CompDataGen.Open(compressGenMemStrm);
                PgpLiteralDataGenerator DataGen = new PgpLiteralDataGenerator();
                // The declared length is the UTF-8 byte count, the bytes written below.
                Stream literalDataStrm = DataGen.Open(CompDataStrm, PgpLiteralData.Binary, @"a.txt", Encoding.UTF8.GetByteCount(inputData), DateTime.Now);
                literalDataStrm.Write(Encoding.UTF8.GetBytes(inputData), 0, Encoding.UTF8.GetBytes(inputData).Length);
                // The literal stream must close before the compressed stream, so that each packet
                // is finished before ToArray reads the compressed bytes.
                literalDataStrm.Close();
                CompDataStrm.Close();
                byte[] bytes = compressGenMemStrm.ToArray();
                // The true argument adds an integrity check packet, and SecureRandom supplies the
                // random session key.
                PgpEncryptedDataGenerator PGPEncDataGen = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Cast5, true, new Org.BouncyCastle.Security.SecureRandom());
                PGPEncDataGen.AddMethod(pubKey);
                MemoryStream encMemStrm = new MemoryStream();
                using (ArmoredOutputStream ArmOutStrm = new ArmoredOutputStream(encMemStrm))
                {
                    // The declared length must equal the compressed byte count written on the next
                    // line.
                    Stream OutStrm = PGPEncDataGen.Open(ArmOutStrm, bytes.Length);
                    OutStrm.Write(bytes, 0, bytes.Length);
                    OutStrm.Close();
                }
                // Read only after the using block, because the armored footer is written when the
                // armor stream is disposed.
                outputData = Encoding.ASCII.GetString(encMemStrm.ToArray());
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
