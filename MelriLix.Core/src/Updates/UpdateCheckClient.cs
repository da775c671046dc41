using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MelriLix.Core.Updates
{
    /// <summary>
    /// Client leger du point d'auto-update de production (route GET
    /// /latest/version.json). Recupere le manifest de version
    /// { version, url, sha256, releaseNotes, mandatory }.
    ///
    /// Robustesse : timeout par requete 15 s + 3 tentatives avec backoff
    /// exponentiel (500 ms, 1 s). Aucun risque de blocage, fallback propre si
    /// l'endpoint est indisponible (retourne null, l'appelant gere le mode degrade).
    /// Aucun token / identifiant (l'endpoint est public).
    /// </summary>
    public class UpdateCheckClient
    {
        /// <summary>
        /// Used when the constructor gets a null or blank baseUrl; a trailing '/' is trimmed from
        /// explicit values so the route join below does not produce a double slash.
        /// </summary>
        private const string DefaultEndpoint = "https://downloads-worker.example";

        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Doubles after each failed attempt: with three attempts the waits are 500 ms then 1 s,
        /// about 1.5 s of delay added to up to 45 s of request timeouts.
        /// </summary>
        private static readonly TimeSpan InitialBackoff = TimeSpan.FromMilliseconds(500);
        private const int MaxAttempts = 3;

        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public UpdateCheckClient(HttpClient httpClient, string baseUrl = null)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultEndpoint : baseUrl.TrimEnd('/');
        }

        /// <summary>
        /// Recupere le manifest de la derniere version. Retourne null si injoignable
        /// (apres 3 tentatives) ou en cas d'erreur d'analyse. Jamais d'exception levee.
        /// </summary>
        public async Task<LatestVersionInfo> GetLatestAsync(string channel = "stable")
        {
            // The channel argument is not part of the URL, so every channel reads the same
            // manifest.
            string url = _baseUrl + "/latest/version.json";

            TimeSpan backoff = InitialBackoff;
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                try
                {
                    // A fresh token source per attempt gives each request its own 15 s window; it
                    // is independent of HttpClient.Timeout, and whichever expires first ends the
                    // request.
                    using (var cts = new System.Threading.CancellationTokenSource(RequestTimeout))
                    using (HttpResponseMessage response = await _httpClient.GetAsync(url, cts.Token).ConfigureAwait(false))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // A body of "null" or an empty string deserializes to null, which
                            // callers cannot tell apart from an unreachable endpoint. A JSON error
                            // lands in the catch and is retried like a network fault.
                            return JsonConvert.DeserializeObject<LatestVersionInfo>(body);
                        }

                        // 404 (manifest non publie / non encore disponible) ou autres
                        // codes applicatifs : pas d'update publiee -> mode degrade propre.
                        int code = (int)response.StatusCode;
                        // Client errors other than 408 (timeout) and 429 (throttled) will not
                        // change on retry, so they end the loop at once with null.
                        if (code >= 400 && code < 500 && code != 408 && code != 429)
                        {
                            return null;
                        }
                        // 5xx / 408 / 429 : retry
                    }
                }
                catch (Exception)
                {
                    // Reseau / timeout / analyse : on retente ou on bascule en degrade.
                }

                // No delay after the last attempt, so the final failure returns without waiting.
                if (attempt < MaxAttempts)
                {
                    await Task.Delay(backoff).ConfigureAwait(false);
                    backoff = TimeSpan.FromMilliseconds(backoff.TotalMilliseconds * 2);
                }
            }

            return null;
        }
    }

    /// <summary>Manifest de la derniere version publie par le worker.</summary>
    public class LatestVersionInfo
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("sha256")]
        public string Sha256 { get; set; }

        [JsonProperty("releaseNotes")]
        public string ReleaseNotes { get; set; }

        [JsonProperty("publishedAt")]
        public DateTime? PublishedAt { get; set; }

        [JsonProperty("mandatory")]
        public bool Mandatory { get; set; }

        [JsonProperty("channel")]
        public string Channel { get; set; }

        [JsonProperty("downloadEndpoint")]
        public string DownloadEndpoint { get; set; }

        /// <summary>True si la version du manifest est strictement superieure a celle fournie.</summary>
        public bool IsNewerThan(Version current)
        {
            // A null current version or a missing manifest version counts as "not newer", so a
            // broken manifest never triggers an update.
            if (current == null || string.IsNullOrWhiteSpace(Version))
                return false;

            // Version.TryParse rejects suffixes such as "1.2.3-beta", so such a manifest is never
            // seen as newer.
            if (!System.Version.TryParse(Version, out Version latest))
                return false;

            // Version compares unset components as lower: 1.2.0 is greater than 1.2 because Build
            // -1 < 0, so manifest and assembly formats must match.
            return latest > current;
        }
    }
}
