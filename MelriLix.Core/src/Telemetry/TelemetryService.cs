/*
 * Queues usage and error events in memory and posts them in batches to a configured endpoint, and
 * separately fetches update information. When Enabled is set at construction, a timer flushes the
 * queue every 5 minutes. TrackEvent also starts a background flush once more than 100 events are
 * waiting. Each flush sends at most 50 events; a batch whose send throws is put back at the tail
 * of the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using Newtonsoft.Json;

namespace MelriLix.Core.Telemetry
{
    public class TelemetryEvent
    {
        public string EventName { get; set; }
        public Dictionary<string, object> Properties { get; set; }
        public DateTime Timestamp { get; set; }
        public string SessionId { get; set; }
        public string UserId { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// Every flag defaults to false, so a default config tracks nothing and never checks for
    /// updates.
    /// </summary>
    public class TelemetryConfig
    {
        public bool Enabled { get; set; }
        public string TelemetryEndpoint { get; set; } = "https://telemetry.example";
        public string UpdateEndpoint { get; set; } = "https://update.example";
        public bool ErrorReporting { get; set; }
        public bool CheckForUpdates { get; set; }
    }

    public class UpdateInfo
    {
        public string LatestVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string ReleaseNotes { get; set; }
        public bool IsCritical { get; set; }
    }

    public class TelemetryService
    {
        private readonly ILogger _logger;
        private readonly HttpClient _httpClient;
        private readonly TelemetryConfig _config;
        private readonly ConcurrentQueue<TelemetryEvent> _eventQueue;
        /// <summary>
        /// The timer exists only when Enabled is true at construction. Enabling later does not
        /// create it, so events then leave only through the 100-event trigger.
        /// </summary>
        private System.Threading.Timer _flushTimer;

        public TelemetryService(ILogger logger, TelemetryConfig config)
        {
            _logger = logger;
            _config = config ?? new TelemetryConfig();
            _httpClient = new HttpClient();
            _eventQueue = new ConcurrentQueue<TelemetryEvent>();

            if (_config.Enabled)
            {
                _flushTimer = new System.Threading.Timer(
                    FlushEvents,
                    null,
                    TimeSpan.FromMinutes(5),
                    TimeSpan.FromMinutes(5));
            }
        }

        public void TrackEvent(string eventName, Dictionary<string, object> properties = null)
        {
            // Enabled is checked on every call, so disabling after construction stops new events
            // while already queued ones are still flushed.
            if (!_config.Enabled) return;

            var evt = new TelemetryEvent
            {
                EventName = eventName,
                Properties = properties ?? new Dictionary<string, object>(),
                Timestamp = DateTime.UtcNow,
                SessionId = Guid.NewGuid().ToString(),
                UserId = GetAnonymousUserId(),
                Version = GetAssemblyVersion()
            };

            _eventQueue.Enqueue(evt);

            // The check runs after enqueueing, so the 101st event triggers a flush. That flush
            // sends 50 and leaves 51, so each further event starts another flush.
            if (_eventQueue.Count > 100)
            {
                Task.Run(() => FlushEvents());
            }
        }

        public void TrackError(Exception exception, string context = null)
        {
            // Both ErrorReporting and Enabled must be true, because TrackEvent applies its own
            // check.
            if (!_config.ErrorReporting) return;

            TrackEvent("Error", new Dictionary<string, object>
            {
                ["ExceptionType"] = exception.GetType().Name,
                ["Message"] = exception.Message,
                ["StackTrace"] = exception.StackTrace,
                ["Context"] = context
            });
        }

        public void TrackFeatureUsage(string featureName, double durationMs = 0)
        {
            TrackEvent("FeatureUsage", new Dictionary<string, object>
            {
                ["Feature"] = featureName,
                ["DurationMs"] = durationMs
            });
        }

        /// <summary>
        /// Timer callback signature; the state argument is ignored and the returned task is not
        /// observed.
        /// </summary>
        private async void FlushEvents(object state = null)
        {
            await FlushEvents();
        }

        private async Task FlushEvents()
        {
            if (_eventQueue.IsEmpty) return;

            var events = new List<TelemetryEvent>();
            // Caps the batch at 50. The remaining events wait for the next timer tick or threshold
            // trigger.
            while (events.Count < 50 && _eventQueue.TryDequeue(out var evt))
            {
                events.Add(evt);
            }

            try
            {
                var payload = new
                {
                    application = "MelriLix",
                    events = events,
                    userId = GetAnonymousUserId(),
                    timestamp = DateTime.UtcNow
                };

                var content = new StringContent(
                    JsonConvert.SerializeObject(payload),
                    Encoding.UTF8,
                    "application/json");

                // "/events" is appended to the configured endpoint, which therefore must not end
                // with a slash.
                var response = await _httpClient.PostAsync(
                    $"{_config.TelemetryEndpoint}/events",
                    content);

                // A non-success status is neither logged nor requeued; only a thrown exception
                // sends the batch back to the queue.
                if (response.IsSuccessStatusCode)
                {
                    _logger.Debug($"Télémetrie envoyée: {events.Count} événements");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Erreur envoi télémetrie", ex);
                foreach (var evt in events)
                {
                    // Requeued events go behind any events queued in the meantime, so the send
                    // order is no longer chronological.
                    _eventQueue.Enqueue(evt);
                }
            }
        }

        public async Task<UpdateInfo> CheckForUpdatesAsync()
        {
            // Returns null when update checks are disabled, on a non-success status, and on any
            // exception.
            if (!_config.CheckForUpdates) return null;

            try
            {
                var response = await _httpClient.GetAsync(
                    $"{_config.UpdateEndpoint}/latest");

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<UpdateInfo>(json);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Erreur vérification mises à jour", ex);
            }

            return null;
        }

        private string GetAssemblyVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString() ?? "1.0.0";
        }

        private string GetAnonymousUserId()
        {
            // The parts are joined without a separator, and the OS version string is included, so
            // an OS upgrade changes the id.
            var identifier = Environment.MachineName + Environment.UserName + Environment.OSVersion?.ToString();
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(identifier));
                // Base64 of a 32-byte hash is 44 characters; the first 16 are kept and may contain
                // '+' or '/'.
                return Convert.ToBase64String(hash).Substring(0, 16);
            }
        }
    }
}
