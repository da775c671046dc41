/*
 * Builds an HttpClientHandler whose server-certificate callback accepts a TLS connection only when
 * the platform reports no policy errors and, if pinning is configured, some certificate's public
 * key hash is in the embedded list. The hash is the Base64 SHA-256 of the DER-encoded
 * SubjectPublicKeyInfo. That structure is rebuilt byte by byte from the certificate's PublicKey
 * through small DER helpers for tag-length-value, length, OID and base-128 encoding. When no
 * usable pin is present, the callback falls back to the standard result.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MelriLix.Core.Abstractions;

namespace MelriLix.Core.Security
{
    /// <summary>
    /// Épinglage de certificat TLS pour les appels LLM.
    /// Vérifie la clé publique SHA-256 contre un ensemble d'empreintes embarquées.
    /// </summary>
    public static class CertificatePinning
    {
        /// <summary>
        /// Clés publiques SHA-256 (SubjectPublicKeyInfo) des serveurs LLM autorisés.
        /// Pour obtenir le hash: openssl s_client -connect api.openai.com:443 | openssl x509 -pubkey -noout | openssl sha256
        /// </summary>
        private static readonly string[] PinnedPublicKeyHashes = new[]
        {
            "4ZxhJFMbjsMecfr9pYgtxHCDcFLdU1p/ShB2WVNcbPs=",
            "kIdp6NNEd8wsugYyyIYFsi1ylMCED3hZbSR8ZFsa/A4=",
            "CLOmM1/OXvSPjw5UOYbAf9GKOxImEp9hhku9W90fHMk="
        };

        /// <summary>
        /// Indique si les épinglages personnalisés sont configurés.
        /// </summary>
        public static bool IsConfigured
        {
            // Pinning counts as configured as soon as one entry is non-null and does not begin
            // with the "REPLACE_WITH" prefix.
            get
            {
                foreach (var hash in PinnedPublicKeyHashes)
                    if (hash != null && !hash.StartsWith("REPLACE_WITH"))
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Crée un HttpClientHandler avec épinglage de certificat activé.
        /// </summary>
        public static HttpClientHandler CreatePinnedHandler()
        {
            // A new handler is returned on each call; its callback is a static method that shares
            // the static pin list.
            return new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = ValidateServerCertificate
            };
        }

        private static bool ValidateServerCertificate(
            HttpRequestMessage request,
            X509Certificate2 certificate,
            X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Rejeter les erreurs TLS
            if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.None)
                return false;

            // A null certificate is rejected even though the policy check passed.
            if (certificate == null)
                return false;

            // Si pas d'épinglage configuré, utiliser la validation standard
            if (!IsConfigured)
                return true;

            // Vérifier la clé publique du certificat (et de la chaîne complète)
            if (chain != null && chain.ChainElements != null)
            {
                // Every element of the built chain is hashed, from leaf to root, and a match on
                // any one of them accepts the connection, so pinning an intermediate or root key
                // covers all certificates it issues.
                foreach (var element in chain.ChainElements)
                {
                    if (element != null && element.Certificate != null)
                    {
                        string spkiHash = ComputeSpkiSha256(element.Certificate);
                        foreach (var pinned in PinnedPublicKeyHashes)
                        {
                            if (string.Equals(pinned, spkiHash, StringComparison.Ordinal))
                                return true;
                        }
                    }
                }
            }
            else
            {
                // Without a chain, only the server's own certificate is compared.
                string spkiHash = ComputeSpkiSha256(certificate);
                foreach (var pinned in PinnedPublicKeyHashes)
                {
                    if (string.Equals(pinned, spkiHash, StringComparison.Ordinal))
                        return true;
                }
            }

            // No pin matched, so the connection is refused even though standard validation
            // succeeded.
            return false;
        }

        private static string ComputeSpkiSha256(X509Certificate2 certificate)
        {
            // Obtenir le SubjectPublicKeyInfo (DER encoding)
            byte[] spki;
            // The rebuilt SPKI is hashed when a PublicKey is available; otherwise the whole raw
            // certificate is hashed, which gives a different value.
            if (certificate.PublicKey != null)
            {
                spki = BuildSubjectPublicKeyInfo(certificate);
            }
            else
            {
                spki = certificate.RawData;
            }

            using (var sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(spki);
                // Base64 of the 32-byte digest yields a 44-character string, the same shape as the
                // pinned entries, which the caller compares ordinally.
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Construit le SubjectPublicKeyInfo DER encoding manuellement.
        /// SPKI ::= SEQUENCE { algorithm AlgorithmIdentifier, subjectPublicKey BIT STRING }
        /// </summary>
        private static byte[] BuildSubjectPublicKeyInfo(X509Certificate2 certificate)
        {
            var publicKey = certificate.PublicKey;
            byte[] algorithmOid = EncodeOid(publicKey.Oid?.Value);
            // Missing or empty algorithm parameters are encoded as the DER NULL 05 00.
            byte[] algorithmParams = publicKey.EncodedParameters != null && publicKey.EncodedParameters.RawData != null && publicKey.EncodedParameters.RawData.Length > 0
                ? publicKey.EncodedParameters.RawData
                : new byte[] { 0x05, 0x00 }; // NULL

            // AlgorithmIdentifier ::= SEQUENCE { algorithm OBJECT IDENTIFIER, parameters ANY DEFINED BY algorithm OPTIONAL }
            byte[] algorithmContent = Concat(algorithmOid, algorithmParams);
            byte[] algorithm = EncodeTlv(0x30, algorithmContent);

            // BIT STRING content
            byte[] bitStringContent = new byte[1] { 0x00 }; // unused bits = 0
            byte[] keyValue = publicKey.EncodedKeyValue != null ? publicKey.EncodedKeyValue.RawData : new byte[0];
            bitStringContent = Concat(bitStringContent, keyValue);
            // The BIT STRING content starts with a zero unused-bits byte, followed by the encoded
            // key exactly as the certificate stores it.
            byte[] bitString = EncodeTlv(0x03, bitStringContent);

            // SubjectPublicKeyInfo
            byte[] spkiContent = Concat(algorithm, bitString);
            return EncodeTlv(0x30, spkiContent);
        }

        private static byte[] EncodeTlv(byte tag, byte[] content)
        {
            byte[] length = EncodeLength(content.Length);
            var result = new byte[1 + length.Length + content.Length];
            result[0] = tag;
            Buffer.BlockCopy(length, 0, result, 1, length.Length);
            Buffer.BlockCopy(content, 0, result, 1 + length.Length, content.Length);
            return result;
        }

        private static byte[] EncodeLength(int length)
        {
            // In DER short form, lengths below 128 fit in one byte. Longer lengths use 0x80 plus
            // the count of following big-endian bytes, e.g. 300 becomes 82 01 2C.
            if (length < 128)
            {
                return new byte[] { (byte)length };
            }
            var bytes = new System.Collections.Generic.List<byte>();
            for (int i = length; i > 0; i >>= 8)
                bytes.Insert(0, (byte)(i & 0xFF));
            var result = new byte[bytes.Count + 1];
            result[0] = (byte)(0x80 | bytes.Count);
            for (int i = 0; i < bytes.Count; i++)
                result[i + 1] = bytes[i];
            return result;
        }

        private static byte[] EncodeOid(string oid)
        {
            // A null or empty OID encodes as an empty OBJECT IDENTIFIER, 06 00.
            if (string.IsNullOrEmpty(oid))
                return new byte[] { 0x06, 0x00 };

            var parts = oid.Split('.');
            var bytes = new System.Collections.Generic.List<byte>();

            // First two arcs
            int first = int.Parse(parts[0]);
            int second = int.Parse(parts[1]);
            // The first two arcs share one byte as 40*first+second; for 1.2.840.113549.1.1.1 that
            // is 40*1+2 = 42 (0x2A).
            bytes.Add((byte)(40 * first + second));

            // Remaining arcs (continuation bytes)
            for (int i = 2; i < parts.Length; i++)
            {
                long val = long.Parse(parts[i]);
                bytes.AddRange(EncodeBase128(val));
            }

            return EncodeTlv(0x06, bytes.ToArray());
        }

        /// <summary>
        /// Splits the value into 7-bit groups, most significant first, and sets the 0x80
        /// continuation bit on all but the last; 840 = 6*128 + 72 becomes 86 48.
        /// </summary>
        private static byte[] EncodeBase128(long value)
        {
            var bytes = new System.Collections.Generic.List<byte>();
            bytes.Add((byte)(value & 0x7F));
            value >>= 7;
            while (value > 0)
            {
                bytes.Insert(0, (byte)((value & 0x7F) | 0x80));
                value >>= 7;
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Returns a new array holding a followed by b; neither input is modified.
        /// </summary>
        private static byte[] Concat(byte[] a, byte[] b)
        {
            var result = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, result, 0, a.Length);
            Buffer.BlockCopy(b, 0, result, a.Length, b.Length);
            return result;
        }
    }
}
