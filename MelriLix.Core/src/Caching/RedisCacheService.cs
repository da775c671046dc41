/*
 * Stores and reads JSON values in Redis through a single connection opened in the constructor. The
 * get-or-create method tries the cache first, calls a caller-supplied factory on a miss, writes
 * the result back with a default one-hour expiry, and falls back to the factory when Redis or
 * deserialisation fails. The plain set, get, exists and remove methods pass errors straight to the
 * caller. Two model helpers build keys of the form "model:{hash}" and "results:{hash}" on top of
 * these.
 */
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelriLix.Core.Caching
{
    /// <summary>
    /// Service de cache avec Redis
    /// </summary>
    public class RedisCacheService : ICacheService
    {
        /// <summary>
        /// The multiplexer lives as long as the service; the database handle is taken from it once
        /// and reused by every call.
        /// </summary>
        private readonly IConnectionMultiplexer _redis;
        private readonly IDatabase _database;
        private readonly ILogger _logger;
        private readonly JsonSerializerSettings _jsonSettings;

        public RedisCacheService(string connectionString, ILogger logger)
        {
            // Connect blocks while the connection is set up, so constructing the service does
            // network work and can throw if the connection fails.
            _redis = ConnectionMultiplexer.Connect(connectionString);
            _database = _redis.GetDatabase();
            _logger = logger;
            
            // All methods share these settings, so every value is stored as compact camel-case
            // JSON.
            _jsonSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Formatting = Formatting.None
            };
        }

        /// <summary>
        /// Récupère ou crée une valeur dans le cache
        /// </summary>
        public async Task<T> GetOrCreateAsync<T>(string key, Func<Task<T>> factory, TimeSpan? expiry = null)
        {
            // A Redis or serialization failure is logged and then the factory runs, so callers
            // still get a value, just uncached; the factory runs at most once per call.
            var factoryStarted = false;
            var factoryDone = false;
            T value = default;
            try
            {
                var cachedValue = await _database.StringGetAsync(key);
                
                if (cachedValue.HasValue)
                {
                    _logger.Debug($"Cache hit pour {key}");
                    return JsonConvert.DeserializeObject<T>(cachedValue, _jsonSettings);
                }
                
                _logger.Debug($"Cache miss pour {key}, exécution de la factory");
                factoryStarted = true;
                value = await factory();
                factoryDone = true;
                
                await _database.StringSetAsync(
                    key, 
                    JsonConvert.SerializeObject(value, _jsonSettings), 
                    expiry ?? TimeSpan.FromHours(1)
                );
                
                return value;
            }
            catch (Exception ex)
            {
                // The flags tell three failures apart: an exception from the factory itself is
                // rethrown without logging; a failure while writing the result back is logged and
                // the computed value is returned; a failure while reading or deserialising a hit
                // is logged and the factory then runs.
                if (factoryStarted && !factoryDone)
                {
                    throw;
                }
                _logger.Error($"Erreur cache Redis pour {key}", ex);
                if (factoryDone)
                {
                    return value;
                }
                // In this fallback, the factory's own exceptions propagate and its result is not
                // cached.
                return await factory();
            }
        }

        /// <summary>
        /// Stocke une valeur dans le cache
        /// </summary>
        public async Task SetAsync<T>(string key, T value, TimeSpan? expiry = null)
        {
            // Unlike GetOrCreateAsync, Redis and serialisation errors are not caught here, and the
            // default expiry is again one hour.
            await _database.StringSetAsync(
                key,
                JsonConvert.SerializeObject(value, _jsonSettings),
                expiry ?? TimeSpan.FromHours(1)
            );
        }

        /// <summary>
        /// Récupère une valeur du cache
        /// </summary>
        public async Task<T> GetAsync<T>(string key)
        {
            var value = await _database.StringGetAsync(key);
            if (value.HasValue)
            {
                return JsonConvert.DeserializeObject<T>(value, _jsonSettings);
            }
            // A missing key returns default(T), so for value types a miss looks like a stored
            // default; ExistsAsync can tell them apart.
            return default;
        }

        /// <summary>
        /// Vérifie si une clé existe
        /// </summary>
        public async Task<bool> ExistsAsync(string key)
        {
            return await _database.KeyExistsAsync(key);
        }

        /// <summary>
        /// Supprime une clé du cache
        /// </summary>
        public async Task RemoveAsync(string key)
        {
            await _database.KeyDeleteAsync(key);
        }

        /// <summary>
        /// Cache spécifique pour les modèles BIM
        /// </summary>
        public async Task<List<BimElement>> GetModelCacheAsync(string modelHash)
        {
            var key = $"model:{modelHash}";
            // The factory only makes an empty list, so on a miss an empty list is stored under
            // this key for six hours and returned; a filled list comes back only if another call
            // has stored one under this key.
            return await GetOrCreateAsync(key, async () =>
            {
                return await Task.FromResult(new List<BimElement>());
            }, TimeSpan.FromHours(6));
        }

        /// <summary>
        /// Cache des résultats de validation
        /// </summary>
        public async Task CacheModelResultsAsync(
            string modelHash, 
            List<RuleResult> results,
            Dictionary<string, double> quantities)
        {
            // The anonymous object is stored as results, quantities and cachedAt in camel case,
            // with the time in UTC, and expires after two hours; no method in this class reads it
            // back, so a reader needs GetAsync with a type of matching shape.
            var key = $"results:{modelHash}";
            var cacheData = new
            {
                Results = results,
                Quantities = quantities,
                CachedAt = DateTime.UtcNow
            };
            
            await SetAsync(key, cacheData, TimeSpan.FromHours(2));
        }
    }
}
