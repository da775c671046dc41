/*
 * Sends a compute request to a remote server and accepts the reply only after checking it.
 * RunAsync builds the request from the current license with a fresh nonce, posts it under a
 * two-minute timeout linked to the caller's token, and deserializes the response.
 * ExtractRawIssuedAt must run before VerifyResult, because verification prefers the timestamp text
 * exactly as received. VerifyResult then matches the nonce and the operation, bounds the issue
 * time and checks the signature against the embedded public key, and any failure raises
 * ComputeGatewayException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Exceptions;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Passerelle vers le serveur de calcul : envoie la demande et verifie le resultat signe.
    /// </summary>
    public class ComputeGateway : IComputeGateway
    {
        /// <summary>
        /// The timeout is reported in seconds in the log and in minutes in the exception message.
        /// </summary>
        public static readonly TimeSpan ComputeTimeout = TimeSpan.FromMinutes(2);
        /// <summary>
        /// This is the upper bound on a result's age; the lower bound, two minutes in the future,
        /// is written inline in VerifyResult.
        /// </summary>
        private static readonly TimeSpan MaxIssuedDrift = TimeSpan.FromMinutes(10);

        private readonly HttpClient _httpClient;
        private readonly ILicenseManager _licenseManager;
        private readonly ILicenseSignatureVerifier _signatureVerifier;
        private readonly IEmbeddedPublicKeyProvider _publicKeyProvider;
        private readonly ILogger _logger;

        public ComputeGateway(HttpClient httpClient, ILicenseManager licenseManager, ILicenseSignatureVerifier signatureVerifier, IEmbeddedPublicKeyProvider publicKeyProvider, ILogger logger)
        {
            _httpClient = httpClient;
            _licenseManager = licenseManager;
            _signatureVerifier = signatureVerifier;
            _publicKeyProvider = publicKeyProvider;
            _logger = logger;
        }

        public async Task<ComputeRunResult> RunAsync(string operation, string inputJson, string featureToken = null, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(operation))
                throw new ComputeGatewayException("Opération de calcul non spécifiée.");

            var license = _licenseManager.CurrentLicense;
            // The call is rejected before any network traffic when no license is loaded or the
            // license is not valid.
            if (license == null || !license.IsValid)
                throw new ComputeGatewayException("Licence invalide pour le calcul serveur.");

            // A new nonce is made for each call, and VerifyResult requires the reply to carry this
            // exact value.
            string nonce = Guid.NewGuid().ToString("N");
            var request = new ComputeRunRequest
            {
                LicenseKey = license.LicenseKey,
                MachineId = license.BoundMachineId,
                Operation = operation,
                Nonce = nonce,
                RequestTime = DateTime.UtcNow,
                FeatureToken = featureToken,
                InputJson = inputJson
            };

            string responseJson;
            // Linking the timeout source with the caller's token lets either one cancel the POST.
            using (var timeoutCts = new CancellationTokenSource(ComputeTimeout))
            using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token))
            {
                HttpResponseMessage response;
                try
                {
                    var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                    response = await _httpClient.PostAsync("compute/run", content, linkedCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
                {
                    _logger.Warning($"Compute '{operation}' : timeout ({ComputeTimeout.TotalSeconds:F0}s).");
                    throw new ComputeGatewayException($"Le calcul '{operation}' a dépassé le délai de {ComputeTimeout.TotalMinutes:F0} min.");
                }
                catch (OperationCanceledException)
                {
                    // Caller cancellation propagates unchanged.
                    throw;
                }
                catch (HttpRequestException ex)
                {
                    _logger.Error("Compute '" + operation + "' : serveur injoignable: " + ex.Message, ex);
                    throw new ComputeGatewayException("Serveur de calcul injoignable (" + operation + ").", ex);
                }

                // A non-success status fails without reading the response body.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Warning($"Compute '{operation}' : HTTP {(int)response.StatusCode} {response.ReasonPhrase}.");
                    throw new ComputeGatewayException($"Le serveur de calcul a renvoyé HTTP {(int)response.StatusCode} ({operation}).");
                }

                responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }

            var result = JsonConvert.DeserializeObject<ComputeRunResult>(responseJson);
            if (result == null)
                throw new ComputeGatewayException("Réponse de calcul illisible (" + operation + ").");

            // A refusal is raised with the server's message before any nonce, timestamp or
            // signature check.
            if (!result.Success)
                throw new ComputeGatewayException("Calcul '" + operation + "' refusé: " + (result.Message ?? "raison inconnue") + ".");

            // This must run before VerifyResult so that IssuedAtRaw is set when the signature
            // payload is rebuilt.
            ExtractRawIssuedAt(responseJson, result);
            VerifyResult(result, operation, nonce);
            return result;
        }

        private void VerifyResult(ComputeRunResult result, string expectedOperation, string expectedNonce)
        {
            if (!string.Equals(result.Nonce, expectedNonce, StringComparison.Ordinal))
                throw new ComputeGatewayException("Résultat '" + expectedOperation + "' rejeté: nonce non concordant (rejeu possible).");

            if (!string.Equals(result.Operation, expectedOperation, StringComparison.Ordinal))
                throw new ComputeGatewayException("Résultat rejeté: opération '" + result.Operation + "' ? demandée '" + expectedOperation + "'.");

            TimeSpan drift = DateTime.UtcNow - result.IssuedAt;
            // The accepted window runs from 2 minutes ahead to 10 minutes behind local UTC. A
            // result issued 11 minutes ago gives a drift of 11 and is rejected, and one issued 1
            // minute ahead gives -1 and passes.
            if (drift > MaxIssuedDrift || drift < TimeSpan.FromMinutes(-2))
                throw new ComputeGatewayException($"Résultat '{expectedOperation}' rejeté: IssuedAt hors fenêtre ({drift.TotalMinutes:F1} min).");

            string publicKeyPem = _publicKeyProvider.GetPublicKeyPemOrNull();
            if (string.IsNullOrEmpty(publicKeyPem))
                throw new ComputeGatewayException("Clé publique indisponible pour vérifier le résultat.");

            // Horodatage brut tel que signe par le serveur, sinon reconstruit en UTC
            string issuedAt = result.IssuedAtRaw ?? result.IssuedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            // The payload embeds the issuedAt text, so a timestamp that differs by even one
            // character from the text the server signed makes Verify fail.
            string payload = result.BuildSignaturePayload(issuedAt);

            if (!_signatureVerifier.Verify(payload, result.Signature, publicKeyPem))
            {
                _logger.Warning("Compute '" + expectedOperation + "' : signature de résultat invalide.");
                throw new ComputeGatewayException("Signature du résultat '" + expectedOperation + "' invalide — données potentiellement altérées.");
            }

            _logger.Info("Compute '" + expectedOperation + "' : résultat signé vérifié.");
        }

        private static void ExtractRawIssuedAt(string json, ComputeRunResult result)
        {
            // Any parse error is swallowed and IssuedAtRaw keeps its deserialized value, so
            // VerifyResult may fall back to formatting IssuedAt in UTC with milliseconds.
            try
            {
                using (var reader = new JsonTextReader(new StringReader(json)))
                {
                    // Without this setting, Json.NET would parse the value into a DateTime, and
                    // ToString would then return a reformatted date instead of the original text.
                    reader.DateParseHandling = DateParseHandling.None;
                    var root = JObject.Load(reader);
                    // A missing IssuedAt property sets IssuedAtRaw to null.
                    result.IssuedAtRaw = root["IssuedAt"]?.ToString();
                }
            }
            catch
            {
            }
        }
    }
}
