using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace MelriLix.Core.Localization
{
    /// <summary>
    /// Textes de l'interface par langue. Les tables sont les fichiers Strings.{culture}.json
    /// embarqués dans l'assembly (fr-FR par défaut, en-US) ; une clé absente renvoie la clé.
    /// </summary>
    public static class LocalizationService
    {
        public const string DefaultCulture = "fr-FR";

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, Dictionary<string, string>> _tables =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static string _culture = DefaultCulture;

        public static event EventHandler LanguageChanged;

        public static string CurrentCulture => _culture;

        public static string Get(string key)
        {
            if (string.IsNullOrEmpty(key))
                return key ?? string.Empty;

            var table = GetTable(_culture);
            if (table.TryGetValue(key, out var value))
                return value;

            return GetTable(DefaultCulture).TryGetValue(key, out value) ? value : key;
        }

        public static string Format(string key, params object[] args)
        {
            var pattern = Get(key);
            try
            {
                return string.Format(CultureInfo.CurrentCulture, pattern, args ?? Array.Empty<object>());
            }
            catch (FormatException)
            {
                return pattern;
            }
        }

        public static void SetLanguage(string culture)
        {
            if (string.IsNullOrWhiteSpace(culture))
                culture = DefaultCulture;
            if (GetTable(culture).Count == 0)
                culture = DefaultCulture;
            if (string.Equals(_culture, culture, StringComparison.OrdinalIgnoreCase))
                return;

            _culture = culture;
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }

        private static Dictionary<string, string> GetTable(string culture)
        {
            lock (_lock)
            {
                if (_tables.TryGetValue(culture, out var table))
                    return table;

                table = new Dictionary<string, string>(StringComparer.Ordinal);
                var assembly = typeof(LocalizationService).Assembly;
                using (var stream = assembly.GetManifestResourceStream($"MelriLix.Core.Localization.Strings.{culture}.json"))
                {
                    if (stream != null)
                    {
                        using var reader = new StreamReader(stream);
                        table = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd()) ?? table;
                    }
                }
                _tables[culture] = table;
                return table;
            }
        }
    }
}
