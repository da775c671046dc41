/*
 * Sends anonymous crash reports and usage events as a JSON POST, gated by the Telemetry section of
 * the application settings. The settings are re-read on every call, so a choice saved by
 * SetEnabled applies from the next report onward. SetEnabled records the choice, marks the prompt
 * as shown and creates the anonymous id only once. The report methods build the payload and hand
 * it to SendAsync, which drops it when the endpoint is blank and swallows every send failure.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Configuration;
using Newtonsoft.Json;

namespace MelriLix.Core.Telemetry
{
    /// <summary>
    /// Implementation opt-in de la telemetrie anonyme (ITelemetryService).
    ///
    /// Respecte AppSettings.Telemetry.Enabled : si Enabled=false, AUCUNE requete
    /// reseau n'est emise. Si Enabled=true ET Endpoint non vide, envoie un POST
    /// JSON anonyme.
    ///
    /// PRINCIPES :
    ///  - Anonyme : AnonymousId genere localement (hash du nom machine et du
    ///    nom d'utilisateur, non reversible) - aucun chemin de fichier, aucun
    ///    parametre metier.
    ///  - Choix utilisateur : SetEnabled(bool) persiste dans
    ///    AppSettings.Telemetry.Enabled et AppSettings.Telemetry.PromptShown.
    ///  - Non bloquant : l'envoi ne propage aucune exception ; timeout 5s
    ///    sur le client HTTP par defaut.
    /// </summary>
    public sealed class OptInTelemetryService : ITelemetryService
    {
        private readonly MelriLix.Core.Configuration.IConfigurationManager _configManager;
        private readonly MelriLix.Core.Abstractions.ILogger _logger;
        private readonly HttpClient _http;

        /// <summary>Cle client statique envoyee dans le header X-MelriLix-Client.</summary>
        private const string TelemetryClientKey = "<telemetry-client-key>";

        public OptInTelemetryService(
            MelriLix.Core.Configuration.IConfigurationManager configManager,
            MelriLix.Core.Abstractions.ILogger logger,
            HttpClient http = null)
        {
            if (configManager == null) throw new ArgumentNullException("configManager");
            _configManager = configManager;
            _logger = logger;
            // The 5-second timeout applies only to the client created here. A caller-supplied
            // client keeps its own settings.
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        }

        /// <summary>True si la telemetrie est activee ET que l'utilisateur a
        /// explicitement donne son accord (Enabled=true). Defaut = false (opt-in).</summary>
        public bool IsEnabled
        {
            get
            {
                // False whenever the settings object is null, its Telemetry section is null, or
                // reading it throws.
                var s = SafeGetSettings();
                return s != null && s.Enabled;
            }
        }

        /// <summary>Active ou desactive explicitement la telemetrie.</summary>
        public void SetEnabled(bool enabled)
        {
            try
            {
                var settings = _configManager.GetSettings();
                // Null settings leave everything unchanged: nothing is saved and nothing is
                // logged.
                if (settings == null) return;
                if (settings.Telemetry == null)
                    settings.Telemetry = new TelemetrySettings();

                settings.Telemetry.Enabled = enabled;
                // PromptShown is set on both an opt-in and an opt-out, so either answer counts as
                // the user's decision.
                settings.Telemetry.PromptShown = true;

                // An existing id is kept, so the id stays the same across later toggles.
                if (string.IsNullOrEmpty(settings.Telemetry.AnonymousId))
                    settings.Telemetry.AnonymousId = GenerateAnonymousId();

                _configManager.SaveSettings(settings);
                _logger?.Info(enabled ? "Telemetrie activee (opt-in)" : "Telemetrie desactivee");
            }
            catch (Exception ex)
            {
                _logger?.Warning("Telemetrie : impossible d'enregistrer le choix - " + ex.Message);
            }
        }

        /// <summary>Signale un crash anonyme. Silencieux si telemetrie desactivee
        /// ou endpoint vide. Ne bloque jamais le plugin.</summary>
        public Task ReportCrashAsync(Exception exception, string context = null)
        {
            // Task.FromResult(0) gives callers an already completed task, so they can await it on
            // the skip paths without any network activity.
            if (exception == null) return Task.FromResult(0);

            var s = SafeGetSettings();
            if (s == null || !s.Enabled) return Task.FromResult(0);

            // The anonymous type's property names become the JSON keys.
            var payload = new
            {
                eventType = "crash",
                timestamp = DateTime.UtcNow.ToString("o"),
                anonymousId = s.AnonymousId,
                appVersion = GetAppVersion(),
                osVersion = Environment.OSVersion.VersionString,
                runtimeVersion = Environment.Version.ToString(),
                context = context,
                exceptionType = exception.GetType().FullName,
                exceptionMessage = exception.Message,
                stackTrace = s.IncludeStackTrace ? exception.StackTrace : null
            };
            // The endpoint is checked only inside SendAsync, so the payload is still built when
            // the endpoint is blank.
            return SendAsync(s.Endpoint, payload);
        }

        /// <summary>Signale un evenement d'usage anonyme.</summary>
        public Task ReportEventAsync(string eventName, string details = null)
        {
            // Blank or whitespace-only event names are ignored before the settings are read.
            if (string.IsNullOrWhiteSpace(eventName)) return Task.FromResult(0);

            var s = SafeGetSettings();
            if (s == null || !s.Enabled) return Task.FromResult(0);

            var payload = new
            {
                eventType = "event",
                timestamp = DateTime.UtcNow.ToString("o"),
                anonymousId = s.AnonymousId,
                appVersion = GetAppVersion(),
                eventName = eventName,
                details = details
            };
            return SendAsync(s.Endpoint, payload);
        }

        private async Task SendAsync(string endpoint, object payload)
        {
            if (string.IsNullOrWhiteSpace(endpoint)) return;

            try
            {
                // Serialisation sits inside the try, so a payload that fails to serialise is
                // logged at Debug like a network error.
                var json = JsonConvert.SerializeObject(payload);
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                {
                    // Header client statique.
                    content.Headers.TryAddWithoutValidation("X-MelriLix-Client", TelemetryClientKey);
                    var req = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = content };
                    using (req)
                    {
                        // The same header is also added to the request headers, not only to the
                        // content headers.
                        req.Headers.TryAddWithoutValidation("X-MelriLix-Client", TelemetryClientKey);
                        // ConfigureAwait(false) avoids resuming on the caller's synchronization
                        // context.
                        var resp = await _http.SendAsync(req).ConfigureAwait(false);
                        using (resp)
                        {
                            // A non-success status is only logged at Debug and is never retried.
                            if (!resp.IsSuccessStatusCode)
                                _logger?.Debug("Telemetrie : reponse HTTP " + (int)resp.StatusCode);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Aucune exception ne doit remonter au plugin.
                _logger?.Debug("Telemetrie : envoi echoue - " + ex.Message);
            }
        }

        private TelemetrySettings SafeGetSettings()
        {
            try
            {
                var s = _configManager.GetSettings();
                // A null result here makes both callers treat telemetry as disabled.
                return s != null ? s.Telemetry : null;
            }
            catch
            {
                return null;
            }
        }

        private static string GetAppVersion()
        {
            try
            {
                // GetEntryAssembly can return null, for example when called from unmanaged code,
                // hence the fallback to this assembly.
                Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                return asm != null && asm.GetName() != null && asm.GetName().Version != null
                    ? asm.GetName().Version.ToString()
                    : "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        private static string GenerateAnonymousId()
        {
            try
            {
                // The '|' separator keeps, for example, machine "AB" with user "C" distinct from
                // machine "A" with user "BC".
                var source = Environment.MachineName + "|" + Environment.UserName;
                using (var sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
                    var sb = new StringBuilder(32);
                    // Each byte adds two hex characters and the loop stops at 16 characters, so
                    // the id is the first 8 hash bytes in lowercase hex.
                    for (int i = 0; i < hash.Length && sb.Length < 16; i++)
                        sb.Append(hash[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch
            {
                // A random id, unlike the hash, differs on every call. It stays stable only
                // because SetEnabled stores it.
                return Guid.NewGuid().ToString("N").Substring(0, 16);
            }
        }
    }
}
