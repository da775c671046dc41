/*
 * Sends rule, charter and score computations to a remote HTTP service and falls back to a signed
 * local cache when the service is unreachable or times out. Each public method first checks the
 * current license and builds a SHA-256 cache key from its inputs. It then posts a payload with the
 * license key and machine id through PostAsync and stores the result in the cache for 24 hours
 * under the license/machine identity. PostAsync gzips the JSON body, enforces a size cap, and
 * accepts a response only if the envelope reports success and its HMAC-SHA256 signature matches
 * one derived from the license key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Exceptions;
using MelriLix.Core.Localization;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using MelriLix.Core.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Service de calcul prioritaire côté serveur.
    /// Porte l'enveloppe signée/attestée consommée par les services sécurisés.
    /// Fallback sur cache local signé si serveur injoignable.
    /// </summary>
    public class ServerComputeService : IServerComputeService
    {
        /// <summary>
        /// One client per service instance, built in the constructor with a certificate-pinned
        /// handler and a 60-second timeout.
        /// </summary>
        private readonly HttpClient              _httpClient;
        private readonly ILicenseManager         _licenseManager;
        private readonly ILogger                 _logger;
        private readonly IComputeCache           _cache;
        /// <summary>
        /// Upper bound on elements per rules request; larger lists are split by SplitIntoBatches.
        /// </summary>
        private const int                        MaxElementsPerBatch = 5000;
        /// <summary>
        /// The 50 MiB cap applies to the gzip output, not to the raw JSON.
        /// </summary>
        private const long                       MaxCompressedPayloadBytes = 50L * 1024 * 1024;
        /// <summary>
        /// Lifetime given to every cache entry this class stores.
        /// </summary>
        private static readonly TimeSpan OfflineCacheTtl = TimeSpan.FromHours(24);

        public ServerComputeService(ILicenseManager licenseManager, ILogger logger, IComputeCache cache)
        {
            // Dependencies are stored without null checks.
            _licenseManager = licenseManager;
            _logger         = logger;
            _cache          = cache;

            // ServicePointManager.SecurityProtocol is process-wide, so this assignment affects
            // other connections in the process, not only this client.
            System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            // Relative endpoints such as "compute/rules" are resolved against this base address.
            _httpClient = new HttpClient(CertificatePinning.CreatePinnedHandler())
            {
                Timeout = TimeSpan.FromSeconds(60),
                BaseAddress = new Uri("https://melrilix-compute.example/v1/")
            };
        }

        // ── Rules (avec batching pour gros volumes) ───────────────────────────

        public async Task<List<RuleResult>> EvaluateRulesAsync(
            List<BimElement> elements, List<string> ruleSetIds)
        {
            // Throws LicenseException before any network or cache access, so an invalid license
            // never reaches the cache fallback.
            EnsureValidLicense();

            // The key covers the element ids and rule set ids, not how the elements are split into
            // batches.
            string cacheKey = ComputeCacheKey("rules", elements, null, 0, ruleSetIds);

            try
            {
                // Si l'export dépasse la limite du worker, batcher automatiquement
                var allResults = new List<RuleResult>();
                // For 12,001 elements this gives batches of 5000, 5000 and 2001, with totalBatches
                // 3; a null or empty list still yields one empty batch, so one request is always
                // sent.
                var batches = SplitIntoBatches(elements, MaxElementsPerBatch);
                int batchIndex = 0;
                int totalBatches = batches.Count;

                foreach (var batch in batches)
                {
                    // License key and machine id are read again for each batch; CurrentLicense was
                    // checked as non-null above.
                    var payload = new
                    {
                        licenseKey      = _licenseManager.CurrentLicense.LicenseKey,
                        machineId       = _licenseManager.CurrentLicense.BoundMachineId,
                        elements        = batch,
                        ruleSetIds      = ruleSetIds,
                        batchIndex      = batchIndex,
                        totalBatches    = totalBatches,
                        timestamp       = DateTime.UtcNow
                    };

                    var result = await PostAsync<List<RuleResult>>("compute/rules", payload)
                        .ConfigureAwait(false);

                    // A null batch result is skipped. A failure in any batch leaves the loop and
                    // discards the partial results.
                    if (result != null) allResults.AddRange(result);
                    batchIndex++;
                }

                // The cache is written only after every batch succeeds, even when the combined
                // list is empty.
                _cache.StoreSigned(cacheKey, allResults, GetCacheIdentity(), OfflineCacheTtl);

                return allResults;
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException and TaskCanceledException fall back to the cache;
                // InvalidOperationException from PostAsync (oversized payload, failed envelope,
                // bad signature) propagates.
                _logger.Warning($"Serveur compute injoignable, fallback cache: {ex.Message}");
                return _cache.TryGetSigned<List<RuleResult>>(cacheKey, GetCacheIdentity());
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports its 60-second timeout as TaskCanceledException, so a timeout
                // also falls back to the cache.
                _logger.Warning($"Timeout serveur compute, fallback cache: {ex.Message}");
                return _cache.TryGetSigned<List<RuleResult>>(cacheKey, GetCacheIdentity());
            }
        }

        // ── Charter ───────────────────────────────────────────────────────────

        public async Task<CharterComputeResult> ComputeCharterAsync(
            List<BimElement> elements, CharterComputeConfig config)
        {
            EnsureValidLicense();

            // The key reflects the naming pattern ("-" when null) and the LOD, plus the workset
            // only when one is set; a null config leaves only the elements in the key.
            var cacheParams = new List<string>();
            if (config != null)
            {
                cacheParams.Add($"charter:{config.NamingPattern ?? "-"}");
                cacheParams.Add($"lod:{config.RequiredLod}");
                if (!string.IsNullOrEmpty(config.RequiredWorkset))
                    cacheParams.Add($"workset:{config.RequiredWorkset}");
            }

            string cacheKey = ComputeCacheKey("charter", elements, null, 0, cacheParams);

            try
            {
                var payload = new
                {
                    licenseKey = _licenseManager.CurrentLicense.LicenseKey,
                    machineId  = _licenseManager.CurrentLicense.BoundMachineId,
                    elements   = elements,
                    config     = config,
                    timestamp  = DateTime.UtcNow
                };

                var result = await PostAsync<CharterComputeResult>("compute/charter", payload)
                    .ConfigureAwait(false);

                // A null result is returned but not cached.
                if (result != null)
                    _cache.StoreSigned(cacheKey, result, GetCacheIdentity(), OfflineCacheTtl);

                return result;
            }
            catch (HttpRequestException ex)
            {
                _logger.Warning($"Serveur compute injoignable, fallback cache: {ex.Message}");
                return _cache.TryGetSigned<CharterComputeResult>(cacheKey, GetCacheIdentity());
            }
            catch (TaskCanceledException ex)
            {
                _logger.Warning($"Timeout serveur compute, fallback cache: {ex.Message}");
                return _cache.TryGetSigned<CharterComputeResult>(cacheKey, GetCacheIdentity());
            }
        }

        // ── Score ─────────────────────────────────────────────────────────────

        public async Task<ScoreComputeResult> ComputeScoreAsync(
            int totalElements, List<RuleResult> ruleResults)
        {
            EnsureValidLicense();

            // Null rule results are treated as an empty list in both the cache key and the
            // payload.
            var safeRuleResults = ruleResults ?? new List<RuleResult>();
            var cacheParams = new List<string> { $"n={totalElements}" };
            foreach (var r in safeRuleResults)
            {
                // Each rule adds id, validity, numeric severity and failed count, for example
                // "R1:0:2:3". The failed ids themselves are not included, so results that differ
                // only in which elements failed share a key.
                cacheParams.Add(
                    $"{r.RuleId ?? "-"}:{(r.IsValid ? "1" : "0")}:{(int)r.Severity}:{(r.FailedElementIds != null ? r.FailedElementIds.Count : 0)}");
            }

            // No elements are passed, so the key depends only on the total count and the rule
            // summaries.
            string cacheKey = ComputeCacheKey("score", null, null, 0, cacheParams);

            try
            {
                var payload = new
                {
                    licenseKey    = _licenseManager.CurrentLicense.LicenseKey,
                    machineId     = _licenseManager.CurrentLicense.BoundMachineId,
                    totalElements = totalElements,
                    ruleResults   = safeRuleResults,
                    timestamp     = DateTime.UtcNow
                };

                var result = await PostAsync<ScoreComputeResult>("compute/score", payload)
                    .ConfigureAwait(false);

                if (result != null)
                    _cache.StoreSigned(cacheKey, result, GetCacheIdentity(), OfflineCacheTtl);

                return result;
            }
            catch (HttpRequestException ex)
            {
                _logger.Warning($"Serveur compute injoignable, fallback cache: {ex.Message}");
                return _cache.TryGetSigned<ScoreComputeResult>(cacheKey, GetCacheIdentity());
            }
            catch (TaskCanceledException ex)
            {
                _logger.Warning($"Timeout serveur compute, fallback cache: {ex.Message}");
                return _cache.TryGetSigned<ScoreComputeResult>(cacheKey, GetCacheIdentity());
            }
        }

        // ── Utilitaires internes ──────────────────────────────────────────────

        private async Task<T> PostAsync<T>(string endpoint, object payload)
        {
            // The order is serialize, gzip, check the size, then post.
            var json = JsonConvert.SerializeObject(payload);
            var compressed = CompressGzip(json);

            // A 52,428,801-byte body is rejected, with the size shown as "50.0 MB".
            if (compressed.Length > MaxCompressedPayloadBytes)
                throw new InvalidOperationException(
                    $"Payload trop volumineux ({compressed.Length / 1024.0 / 1024.0:F1} MB). Réduisez le nombre d'éléments.");

            var content = new ByteArrayContent(compressed);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // Content-Encoding marks the body as gzip while Content-Type stays JSON.
            content.Headers.ContentEncoding.Add("gzip");

            var response = await _httpClient.PostAsync(endpoint, content).ConfigureAwait(false);
            // A non-success status throws HttpRequestException, which the public methods treat as
            // an unreachable server and answer from the cache.
            response.EnsureSuccessStatusCode();

            var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var envelope = JsonConvert.DeserializeObject<ServerResponse<T>>(responseJson);

            // A server-reported failure becomes an InvalidOperationException carrying the server's
            // Error text.
            if (envelope == null || !envelope.Success)
                throw new InvalidOperationException(envelope != null ? envelope.Error : "Réponse serveur invalide");

            // The signature is checked against the raw response text, and Data is returned only
            // after it passes.
            VerifyResponseSignature(envelope, responseJson);

            return envelope.Data;
        }

        private static byte[] CompressGzip(string data)
        {
            var bytes = Encoding.UTF8.GetBytes(data);
            using (var ms = new MemoryStream())
            {
                // The GZipStream is disposed before ToArray so the gzip trailer is written;
                // leaveOpen keeps the MemoryStream readable afterwards.
                using (var gz = new GZipStream(ms, CompressionMode.Compress, leaveOpen: true))
                    gz.Write(bytes, 0, bytes.Length);
                return ms.ToArray();
            }
        }

        private static List<List<T>> SplitIntoBatches<T>(List<T> source, int batchSize)
        {
            var batches = new List<List<T>>();
            // Callers always get at least one batch, which may be empty.
            if (source == null || source.Count == 0)
            {
                batches.Add(new List<T>());
                return batches;
            }
            for (int i = 0; i < source.Count; i += batchSize)
            {
                // The last batch holds the remainder; GetRange returns a new list for each batch.
                int count = Math.Min(batchSize, source.Count - i);
                batches.Add(source.GetRange(i, count));
            }
            return batches;
        }

        private void VerifyResponseSignature<T>(ServerResponse<T> envelope, string responseJson)
        {
            // Unsigned responses are logged and rejected.
            if (string.IsNullOrEmpty(envelope.Signature))
            {
                _logger.Warning("Réponse serveur non signée — rejet");
                throw new InvalidOperationException("Réponse serveur non signée.");
            }

            // The HMAC key is derived from the license key, so there is nothing to verify against
            // without it.
            var key = _licenseManager.CurrentLicense?.LicenseKey;
            if (string.IsNullOrEmpty(key))
                throw new InvalidOperationException("Licence requise pour vérification de signature.");

            // Vérification HMAC-SHA256 :
            // 1. Extraire la chaîne Data du JSON brut
            // 2. Recalculer le SHA-256 de Data
            // 3. Reconstruire le message signé avec le même format que le serveur

            string dataString;
            try
            {
                // Data is read from the raw JSON with DateParseHandling.None, so date strings keep
                // their text. It is then re-rendered compactly, and a missing Data hashes as an
                // empty string.
                using (var reader = new JsonTextReader(new StringReader(responseJson)))
                {
                    reader.DateParseHandling = DateParseHandling.None;
                    var obj = JObject.Load(reader);
                    dataString = obj["Data"]?.ToString(Formatting.None) ?? "";
                }
            }
            catch
            {
                // Any parse error is replaced by this generic exception, and the original
                // exception is not kept.
                throw new InvalidOperationException("Impossible d'extraire les données pour vérification.");
            }

            string dataHash;
            // The Base64 SHA-256 of Data is the last field of the message
            // "success|timestamp|hash". Success is lowercased because bool.ToString gives "True",
            // and Timestamp is the raw envelope string.
            using (var sha = SHA256.Create())
                dataHash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(dataString)));

            // Format du message signé :
            // `${success}|${timestamp}|${dataHash}`
            string message = $"{envelope.Success.ToString().ToLowerInvariant()}|{envelope.Timestamp}|{dataHash}";

            byte[] derivedKey;
            // PBKDF2 with a fixed salt, 10,000 iterations and SHA-1 produces a 32-byte HMAC key.
            // It is recomputed for every response.
            using (var kdf = new Rfc2898DeriveBytes(
                key,
                Encoding.UTF8.GetBytes("BGCompute-HMAC-Salt-v1"),
                10000,
                HashAlgorithmName.SHA1))
            {
                derivedKey = kdf.GetBytes(32);
            }

            byte[] expectedHash;
            using (var hmac = new HMACSHA256(derivedKey))
                expectedHash = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));

            byte[] receivedHash;
            try
            {
                // Invalid Base64 in the signature is reported as its own error.
                receivedHash = Convert.FromBase64String(envelope.Signature);
            }
            catch
            {
                throw new InvalidOperationException("Format de signature serveur invalide.");
            }

            // A length mismatch also counts as an invalid signature.
            if (!ConstantTimeEquals(expectedHash, receivedHash))
            {
                _logger.Warning("Signature HMAC invalide — possible altération des données");
                throw new InvalidOperationException("Signature serveur invalide — possible altération des données.");
            }
        }

        /// <summary>
        /// Comparaison à temps constant pour éviter les attaques par timing.
        /// </summary>
        private static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            // Arrays of unequal length return early; equal-length arrays are always compared in
            // full.
            if (a.Length != b.Length) return false;
            int result = 0;
            for (int i = 0; i < a.Length; i++)
                result |= a[i] ^ b[i];
            return result == 0;
        }

        private void EnsureValidLicense()
        {
            // A missing license and an invalid license are rejected with the same exception.
            if (_licenseManager.CurrentLicense == null || !_licenseManager.CurrentLicense.IsValid)
                throw new LicenseException("Licence invalide pour le calcul serveur.");
        }

        private string GetCacheIdentity()
        {
            // Missing parts become "-", so the identity always has two fields and cache entries
            // are tied to both license and machine.
            var license = _licenseManager.CurrentLicense;
            var key = license?.LicenseKey ?? "-";
            var machine = license?.BoundMachineId ?? "-";
            return $"{key}|{machine}";
        }

        /// <summary>
        /// Calcule une clé de cache SHA-256 à partir de l'opération, des identifiants
        /// d'éléments et des paramètres, encodés en UTF-8.
        /// </summary>
        private static string ComputeCacheKey(
            string       operation,
            List<BimElement>             elements,
            string       buildingType,
            double       surfaceReference,
            List<string> ruleSetIds      = null)
        {
            // Fields are separated by "|" and ids by ",": operation "rules" with ids A, B and rule
            // sets X, Y hashes the text "rules|A,B,|X,Y". The result is returned as Base64.
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                AppendToHash(hash, operation);
                AppendToHash(hash, "|");

                if (elements != null)
                    foreach (var el in elements)
                    {
                        // A null or empty id adds nothing, so only its "," separator remains.
                        AppendToHash(hash, el.Id);
                        AppendToHash(hash, ",");
                    }
                AppendToHash(hash, "|");

                if (!string.IsNullOrEmpty(buildingType))
                {
                    AppendToHash(hash, buildingType);
                    AppendToHash(hash, "|");
                }

                // A zero or negative surface leaves no trace in the hash, and neither does its
                // separator.
                if (surfaceReference > 0)
                {
                    AppendToHash(hash, surfaceReference.ToString("R"));
                    AppendToHash(hash, "|");
                }

                if (ruleSetIds != null)
                    for (int i = 0; i < ruleSetIds.Count; i++)
                    {
                        if (i > 0) AppendToHash(hash, ",");
                        AppendToHash(hash, ruleSetIds[i]);
                    }

                return Convert.ToBase64String(hash.GetHashAndReset());
            }
        }

        /// <summary>
        /// Ajoute au hash les octets UTF-8 de la chaîne (ignorée si vide).
        /// </summary>
        private static void AppendToHash(IncrementalHash hash, string value)
        {
            // Null and empty values contribute nothing, so they hash the same.
            if (string.IsNullOrEmpty(value)) return;
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            hash.AppendData(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Response envelope from the compute service; Timestamp is kept as a string so it enters the
    /// signed message exactly as received.
    /// </summary>
    public class ServerResponse<T>
    {
        public bool   Success   { get; set; }
        public T      Data      { get; set; }
        public string Error     { get; set; }
        public string Signature { get; set; }
        public string Timestamp { get; set; }
    }
}
