using System;
using System.Collections.Concurrent;
using MelriLix.Core.Abstractions;

namespace MelriLix.Core.Caching
{
    /// <summary>
    /// Cache mémoire des résultats de calcul serveur, avec durée de vie par entrée.
    /// Les entrées signées ne sont rendues qu'à l'identité qui les a stockées.
    /// </summary>
    public class ComputeCache : IComputeCache
    {
        private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _entries =
            new ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)>();

        public void Store<T>(string key, T value, TimeSpan ttl)
        {
            _entries[key] = (value, DateTime.UtcNow + ttl);
        }

        public T TryGet<T>(string key)
        {
            if (key != null && _entries.TryGetValue(key, out var entry))
            {
                if (entry.ExpiresUtc > DateTime.UtcNow && entry.Value is T value)
                    return value;
                _entries.TryRemove(key, out _);
            }
            return default;
        }

        public void StoreSigned<T>(string key, T value, string identity, TimeSpan ttl)
        {
            Store(SignedKey(key, identity), value, ttl);
        }

        public T TryGetSigned<T>(string key, string identity)
        {
            return TryGet<T>(SignedKey(key, identity));
        }

        private static string SignedKey(string key, string identity) => (identity ?? string.Empty) + "\n" + key;
    }
}
