using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Configuration;
using MelriLix.Core.Models;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Cache en memoire indexe par identifiant de source (chemin du fichier source).
    /// Utilise <see cref="ConcurrentDictionary{TKey,TValue}"/> pour etre thread-safe et
    /// respecte les flags <c>Performance.CacheElements</c> et <c>Performance.CacheDurationMinutes</c>.
    /// </summary>
    public class ElementCacheService : IElementCacheService
    {
        private readonly IConfigurationManager _configManager;
        private readonly ILogger _logger;

        /// <summary>
        /// Keys ignore case, so "C:\A.rvt" and "c:\a.rvt" share one entry, as Windows paths do.
        /// </summary>
        private readonly ConcurrentDictionary<string, CacheEntry> _cache =
            new ConcurrentDictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);

        public ElementCacheService(
            IConfigurationManager configManager,
            ILogger logger)
        {
            // The logger may be null. Every log call below checks for it, while the configuration
            // manager is required.
            _configManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
            _logger = logger;
        }

        /// <summary>
        /// Retourne une copie de la liste d'elements pour la cle donnee si presente et toujours valide
        /// (TTL non depasse + date de modification de la source inchangee).
        /// </summary>
        public List<BimElement> GetOrNull(string sourceKey)
        {
            if (string.IsNullOrEmpty(sourceKey))
            {
                return null;
            }

            var perf = GetPerformanceSettings();
            // When caching is off, reads miss even if entries were stored earlier while it was on.
            if (perf == null || !perf.CacheElements)
            {
                return null;
            }

            CacheEntry entry;
            if (!_cache.TryGetValue(sourceKey, out entry) || entry == null)
            {
                return null;
            }

            // A TTL of zero or less falls back to 30 minutes. The Set log still prints the
            // configured value, for example "TTL 0 min".
            var ttl = perf.CacheDurationMinutes > 0 ? perf.CacheDurationMinutes : 30;
            // An entry exactly at the TTL is still served. It expires only once the TTL is
            // strictly exceeded.
            if (DateTime.UtcNow - entry.CachedAtUtc > TimeSpan.FromMinutes(ttl))
            {
                Invalidate(sourceKey);
                return null;
            }

            // Verifier la date de modification de la source (invalidation auto si le fichier a change)
            if (entry.FileLastWriteUtc.HasValue)
            {
                var currentWrite = GetFileLastWriteUtcOrNull(sourceKey);
                if (!currentWrite.HasValue || currentWrite.Value != entry.FileLastWriteUtc.Value)
                {
                    Invalidate(sourceKey);
                    return null;
                }
            }

            if (_logger != null)
            {
                _logger.Info(string.Format(
                    "Cache éléments : {0} élément(s) servi(s) depuis le cache pour '{1}'",
                    entry.Elements.Count, sourceKey));
            }

            // On retourne une copie de la liste
            return new List<BimElement>(entry.Elements);
        }

        /// <summary>
        /// Memorise la liste d'elements pour la cle donnee si le cache est active.
        /// </summary>
        public void Set(string sourceKey, List<BimElement> elements)
        {
            if (string.IsNullOrEmpty(sourceKey) || elements == null)
            {
                return;
            }

            var perf = GetPerformanceSettings();
            if (perf == null || !perf.CacheElements)
            {
                return;
            }

            var entry = new CacheEntry
            {
                // Copie defensive : la liste stockee ne sera plus modifiee
                Elements = new List<BimElement>(elements),
                CachedAtUtc = DateTime.UtcNow,
                FileLastWriteUtc = GetFileLastWriteUtcOrNull(sourceKey)
            };

            // A later Set for the same key replaces the entry and restarts its TTL.
            _cache[sourceKey] = entry;

            if (_logger != null)
            {
                _logger.Info(string.Format(
                    "Cache éléments : {0} élément(s) mis en cache pour '{1}' (TTL {2} min)",
                    elements.Count, sourceKey, perf.CacheDurationMinutes));
            }
        }

        public void Invalidate(string sourceKey)
        {
            if (string.IsNullOrEmpty(sourceKey))
            {
                return;
            }

            CacheEntry removed;
            _cache.TryRemove(sourceKey, out removed);
        }

        public void Clear()
        {
            _cache.Clear();
        }

        private PerformanceSettings GetPerformanceSettings()
        {
            try
            {
                // Any error while reading settings counts as caching off, so cache calls never
                // throw because of configuration.
                var settings = _configManager.GetSettings();
                return settings?.Performance;
            }
            catch
            {
                return null;
            }
        }

        private static DateTime? GetFileLastWriteUtcOrNull(string sourceKey)
        {
            try
            {
                // File errors such as access denied or a bad path give null. For a key that is
                // already cached, null means the entry gets dropped.
                if (!string.IsNullOrEmpty(sourceKey) && System.IO.File.Exists(sourceKey))
                {
                    return System.IO.File.GetLastWriteTimeUtc(sourceKey);
                }
            }
            catch
            {
                // On ignore les erreurs d'IO pour ne pas faire planter la logique de cache
            }

            return null;
        }

        private class CacheEntry
        {
            public List<BimElement> Elements { get; set; }
            public DateTime CachedAtUtc { get; set; }
            public DateTime? FileLastWriteUtc { get; set; }
        }
    }
}
