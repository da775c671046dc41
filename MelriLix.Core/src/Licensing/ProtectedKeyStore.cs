/*
 * Encrypts and decrypts byte fragments with AES, deriving the key and IV per fragment index
 * through PBKDF2 (SHA-1, 5000 iterations) from a fixed pepper and a salt built from the index.
 * ReassemblePublicKey decrypts four such fragments and wraps their ASCII text in PEM markers. A
 * fragment only round-trips when Unprotect is given the same index it was protected with.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MelriLix.Core.Licensing
{
    /// <summary>
    /// Minimal obfuscation to prevent pattern matching on memory dumps.
    /// </summary>
    internal static class ProtectedKeyStore
    {
        private static readonly string Pepper = "BG-RSA-Kf-2024!";

        public static byte[] Protect(byte[] data, int fragmentIndex)
        {
            using (var derived = new Rfc2898DeriveBytes(
                Pepper + fragmentIndex, Encoding.UTF8.GetBytes("KF-Salt-" + fragmentIndex), 5000, HashAlgorithmName.SHA1))
            {
                // Key and IV come from one derivation stream: the first 32 bytes are the AES-256
                // key and the next 16 are the IV, so reordering these calls changes both.
                var key   = derived.GetBytes(32);
                var iv    = derived.GetBytes(16);
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV  = iv;
                    using (var enc = aes.CreateEncryptor())
                        return enc.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// Repeats Protect's derivation; a different index yields a different key and IV, so
        /// decryption then fails or returns other bytes.
        /// </summary>
        public static byte[] Unprotect(byte[] data, int fragmentIndex)
        {
            // Declared outside the try so the finally block can zero them even when decryption
            // throws.
            byte[] decKey = null;
            byte[] decIv = null;
            try
            {
                using (var derived = new Rfc2898DeriveBytes(
                    Pepper + fragmentIndex, Encoding.UTF8.GetBytes("KF-Salt-" + fragmentIndex), 5000, HashAlgorithmName.SHA1))
                {
                    decKey = derived.GetBytes(32);
                    decIv = derived.GetBytes(16);
                    using (var aes = Aes.Create())
                    {
                        aes.Key = decKey;
                        aes.IV  = decIv;
                        using (var dec = aes.CreateDecryptor())
                            return dec.TransformFinalBlock(data, 0, data.Length);
                    }
                }
            }
            finally
            {
                // Clear sensitive key material
                if (decKey != null) Array.Clear(decKey, 0, decKey.Length);
                if (decIv != null)  Array.Clear(decIv, 0, decIv.Length);
            }
        }

        /// <summary>
        /// Fragments must arrive in index order 0 to 3, and their decoded text is concatenated with
        /// no separators between the header and footer lines. Only the byte arrays are zeroed; the
        /// returned string is not.
        /// </summary>
        public static string ReassemblePublicKey(byte[] frag0, byte[] frag1, byte[] frag2, byte[] frag3)
        {
            byte[] k0 = null, k1 = null, k2 = null, k3 = null;
            try
            {
                k0 = Unprotect(frag0, 0);
                k1 = Unprotect(frag1, 1);
                k2 = Unprotect(frag2, 2);
                k3 = Unprotect(frag3, 3);
                return "-----BEGIN PUBLIC KEY-----\n" +
                       Encoding.ASCII.GetString(k0) +
                       Encoding.ASCII.GetString(k1) +
                       Encoding.ASCII.GetString(k2) +
                       Encoding.ASCII.GetString(k3) +
                       "\n-----END PUBLIC KEY-----";
            }
            finally
            {
                // Clear all key fragment material
                if (k0 != null) Array.Clear(k0, 0, k0.Length);
                if (k1 != null) Array.Clear(k1, 0, k1.Length);
                if (k2 != null) Array.Clear(k2, 0, k2.Length);
                if (k3 != null) Array.Clear(k3, 0, k3.Length);
            }
        }
    }
}
