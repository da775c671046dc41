using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using MelriLix.Core.Abstractions;

namespace MelriLix.Core.Security
{
    /// <summary>
    /// Vérificateur de signature RSA-SHA256 pour les fichiers de licence.
    /// Indépendant de System.Web.Http — adapté au framework .NET 4.8.
    /// </summary>
    public sealed class LicenseSignatureVerifier : ILicenseSignatureVerifier
    {
        /// <summary>
        /// Vérifie la signature RSA-SHA256 du payload.
        /// </summary>
        public bool Verify(string payload, string base64Signature, string publicKeyPem)
        {
            // A null payload, or an empty signature or key, fails without throwing; an empty
            // payload string is still checked.
            if (payload == null || string.IsNullOrEmpty(base64Signature) || string.IsNullOrEmpty(publicKeyPem))
                return false;

            // Bad Base64, malformed DER and crypto failures all map to false, so callers only ever
            // see a yes/no answer.
            try
            {
                byte[] signature = Convert.FromBase64String(base64Signature);

                using (RSA rsa = LoadPublicKeyFromPem(publicKeyPem))
                {
                    // The payload is signed as UTF-8 bytes with PKCS#1 v1.5 padding; the signer
                    // must use the same encoding and padding for verification to pass.
                    return rsa.VerifyData(
                        Encoding.UTF8.GetBytes(payload),
                        signature,
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                }
            }
            catch (FormatException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Charge une clé publique RSA depuis un PEM au format X.509 SubjectPublicKeyInfo.
        /// </summary>
        private static RSA LoadPublicKeyFromPem(string pem)
        {
            // Only the "PUBLIC KEY" (SPKI) armour is removed; a PEM with any other header leaves
            // text that makes FromBase64String throw, which Verify turns into false.
            string base64 = pem
                .Replace("-----BEGIN PUBLIC KEY-----", "")
                .Replace("-----END PUBLIC KEY-----", "")
                .Replace("\r", "")
                .Replace("\n", "")
                .Trim();

            byte[] der = Convert.FromBase64String(base64);

            RSA rsa = RSA.Create();
            rsa.ImportParameters(DecodeRsaPublicKey(der));
            return rsa;
        }

        /// <summary>
        /// Décode un X.509 SubjectPublicKeyInfo pour extraire les paramètres RSA.
        /// Structure DER: SEQUENCE { algorithm, SEQUENCE { modulus, exponent } }
        /// </summary>
        private static RSAParameters DecodeRsaPublicKey(byte[] subjectPublicKeyInfo)
        {
            // Tag bytes are read but never checked; the parser assumes the exact SPKI layout of an
            // RSA key and reads positions in order.
            using (var stream = new MemoryStream(subjectPublicKeyInfo))
            using (var reader = new BinaryReader(stream))
            {
                // Outer SEQUENCE header
                reader.ReadByte(); // 0x30
                ReadDerLength(reader);

                // Algorithm identifier SEQUENCE
                reader.ReadByte(); // 0x30
                int algIdLength = ReadDerLength(reader);
                // The algorithm identifier is skipped, so the key is read as RSA whatever OID it
                // names.
                reader.ReadBytes(algIdLength); // skip oid + params

                // BIT STRING: 0x03
                reader.ReadByte(); // 0x03
                ReadDerLength(reader); // bit string length
                reader.ReadByte(); // unused bits count (0x00)

                // Inner SEQUENCE: { modulus, exponent }
                reader.ReadByte(); // 0x30
                ReadDerLength(reader); // sequence length

                // Modulus INTEGER
                reader.ReadByte(); // 0x02
                int modulusLength = ReadDerLength(reader);
                // Drops the 0x00 DER adds when the modulus's top bit is set, since RSAParameters
                // expects the plain unsigned big-endian value.
                byte[] modulus = reader.ReadBytes(modulusLength);
                // Strip leading zero byte if present (DER sign extension)
                if (modulus.Length > 0 && modulus[0] == 0)
                    modulus = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(modulus, 1));

                // Exponent INTEGER
                reader.ReadByte(); // 0x02
                int exponentLength = ReadDerLength(reader);
                byte[] exponent = reader.ReadBytes(exponentLength);

                return new RSAParameters
                {
                    Modulus = modulus,
                    Exponent = exponent
                };
            }
        }

        /// <summary>
        /// Reads a short-form length, or long form 0x80|n followed by n big-endian bytes; e.g. 82
        /// 01 0A gives 266.
        /// </summary>
        private static int ReadDerLength(BinaryReader reader)
        {
            int length = reader.ReadByte();
            if (length > 0x7F)
            {
                int bytesToRead = length & 0x7F;
                length = 0;
                for (int i = 0; i < bytesToRead; i++)
                    length = (length << 8) | reader.ReadByte();
            }
            return length;
        }
    }
}
