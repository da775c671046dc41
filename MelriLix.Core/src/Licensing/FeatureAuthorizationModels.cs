/*
 * Data exchanged when asking a backend to authorize one premium feature: the request, the
 * short-lived signed token it returns, and the response wrapper. The token can rebuild the exact
 * text its Signature covers from its own fields and caller-supplied date strings.
 */
using System;
using Newtonsoft.Json;

namespace MelriLix.Core.Licensing
{
    /// <summary>
    /// Requête envoyée au backend pour autoriser une fonctionnalité premium.
    /// </summary>
    public class FeatureAuthorizationRequest
    {
        public string LicenseKey { get; set; }
        public string MachineId { get; set; }
        public string FeatureName { get; set; }
        public string ProductId { get; set; }
        public string AppVersion { get; set; }
        public DateTime RequestTime { get; set; }
        public string Nonce { get; set; }
        public string IntegrityHash { get; set; }
    }

    /// <summary>
    /// Token court de validation côté client.
    /// </summary>
    public class FeatureAuthorizationToken
    {
        public string LicenseKey { get; set; }
        public string MachineId { get; set; }
        public string FeatureName { get; set; }
        public string ProductId { get; set; }
        public DateTime IssuedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public string Nonce { get; set; }
        public string Signature { get; set; }  // Base64 RSA-SHA256
        // Original date strings for deterministic signature verification
        [JsonIgnore]
        public string IssuedAtRaw { get; set; }
        [JsonIgnore]
        public string ExpiresAtRaw { get; set; }

        /// <summary>
        /// Joins seven fields with '|' in fixed order, leaving out Signature; null fields become
        /// empty text. For example, key K, machine M, feature F, product P, dates a and b and nonce
        /// N give K|M|F|P|a|b|N. Passing the raw strings instead of reformatted dates keeps the
        /// text identical to what was signed.
        /// </summary>
        public string BuildSignaturePayload(string issuedAt, string expiresAt)
        {
            return $"{LicenseKey}|{MachineId}|{FeatureName}|{ProductId}|{issuedAt}|{expiresAt}|{Nonce}";
        }
    }

    /// <summary>
    /// Réponse d'autorisation premium.
    /// </summary>
    public class FeatureAuthorizationResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public FeatureAuthorizationToken Token { get; set; }
    }
}
