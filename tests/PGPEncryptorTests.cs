using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using RalteVio.RESTClient;
using Xunit;

namespace RalteVio.RESTClient.Tests
{
    public class PGPEncryptorTests
    {
        [Fact]
        public void EncryptedDataIsReadBackWithThePrivateKey()
        {
            // RsaGeneral may encrypt; RsaSign may only sign, which is refused below.
            PgpKeyPair keyPair = NewKeyPair(PublicKeyAlgorithmTag.RsaGeneral);
            string armored;

            PGPEncryptor.EncryptDataUsingPGP("{\"user\":\"me\"}", out armored, ArmoredPublicKey(keyPair));

            Assert.StartsWith("-----BEGIN PGP MESSAGE-----", armored);
            Assert.Equal("{\"user\":\"me\"}", Decrypt(armored, keyPair.PrivateKey));

            // Text outside ASCII, a surrogate pair included, comes back whole.
            PGPEncryptor.EncryptDataUsingPGP("{\"user\":\"Zoë 😀\"}", out armored, ArmoredPublicKey(keyPair));
            Assert.Equal("{\"user\":\"Zoë 😀\"}", Decrypt(armored, keyPair.PrivateKey));
        }

        [Fact]
        public void KeyTextWithoutAnEncryptionKeyIsRefused()
        {
            string armored;

            // No key at all, and a key that may only sign.
            foreach (string keyText in new[] { "no key here", ArmoredPublicKey(NewKeyPair(PublicKeyAlgorithmTag.RsaSign)) })
            {
                ArgumentException refused = Assert.Throws<ArgumentException>(() => PGPEncryptor.EncryptDataUsingPGP("data", out armored, keyText));
                // Both kinds of bad key must give this exact message.
                Assert.Equal("Incorrect PGP Key", refused.Message);
            }
        }

        internal static PgpKeyPair NewKeyPair(PublicKeyAlgorithmTag algorithm)
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            // Exponent 65537 with a 1024-bit modulus keeps key generation quick enough to run in
            // every test; 12 sets the prime certainty.
            generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), new SecureRandom(), 1024, 12));
            return new PgpKeyPair(algorithm, generator.GenerateKeyPair(), DateTime.UtcNow);
        }

        internal static string ArmoredPublicKey(PgpKeyPair keyPair)
        {
            MemoryStream keyStream = new MemoryStream();
            // The armor must be disposed before ToArray so its checksum and END line reach the
            // stream.
            using (ArmoredOutputStream armor = new ArmoredOutputStream(keyStream))
            {
                keyPair.PublicKey.Encode(armor);
            }
            return Encoding.ASCII.GetString(keyStream.ToArray());
        }

        internal static string Decrypt(string armored, PgpPrivateKey privateKey)
        {
            Stream input = PgpUtilities.GetDecoderStream(new MemoryStream(Encoding.ASCII.GetBytes(armored)));
            PgpEncryptedDataList encrypted = (PgpEncryptedDataList)new PgpObjectFactory(input).NextPgpObject();
            PgpPublicKeyEncryptedData data = (PgpPublicKeyEncryptedData)encrypted[0];
            // The casts fix the layering as encrypted, then compressed, then literal, so output
            // that skips compression fails here.
            PgpCompressedData compressed = (PgpCompressedData)new PgpObjectFactory(data.GetDataStream(privateKey)).NextPgpObject();
            PgpLiteralData literal = (PgpLiteralData)new PgpObjectFactory(compressed.GetDataStream()).NextPgpObject();
            string text = new StreamReader(literal.GetInputStream()).ReadToEnd();
            // Verify checks the integrity packet, so it must follow ReadToEnd; it also fails if
            // the encryptor left integrity protection off.
            Assert.True(data.Verify());
            return text;
        }
    }
}
