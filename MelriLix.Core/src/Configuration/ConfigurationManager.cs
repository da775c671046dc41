using System;
using System.IO;
using Newtonsoft.Json;

namespace MelriLix.Core.Configuration
{
    /// <summary>
    /// Réglages de l'application dans %APPDATA%\MelriLix\Config\AppSettings.json.
    /// Une seule instance d'AppSettings est partagée : les fenêtres la lisent, la modifient
    /// et la sauvegardent. Un fichier absent ou illisible donne les valeurs par défaut.
    /// </summary>
    public class ConfigurationManager : IConfigurationManager
    {
        public const string SettingsRelativePath = "Config/AppSettings.json";

        private static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings
        {
            // Les listes pré-remplies d'AppSettings sont remplacées, pas complétées, à chaque lecture.
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        private readonly object _lock = new object();
        private AppSettings _settings;

        public AppSettings GetSettings()
        {
            lock (_lock)
            {
                return _settings ??= LoadConfiguration<AppSettings>(SettingsRelativePath);
            }
        }

        public void SaveSettings(AppSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            lock (_lock)
            {
                SaveConfiguration(SettingsRelativePath, settings);
                _settings = settings;
            }
        }

        public void ResetToDefaults()
        {
            SaveSettings(new AppSettings());
        }

        /// <summary>
        /// Développe %APPDATA% (dossier ApplicationData, y compris hors Windows) et les autres
        /// variables d'environnement, accepte \ et / comme séparateurs et résout un chemin
        /// relatif dans %APPDATA%\MelriLix.
        /// </summary>
        public string GetFullPath(string relativePath)
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var path = (relativePath ?? string.Empty)
                .Replace("%APPDATA%", appData, StringComparison.OrdinalIgnoreCase);
            path = Environment.ExpandEnvironmentVariables(path)
                .Replace('\\', Path.DirectorySeparatorChar)
                .Replace('/', Path.DirectorySeparatorChar);

            if (!Path.IsPathRooted(path))
                path = Path.Combine(appData, "MelriLix", path);

            return Path.GetFullPath(path);
        }

        public T LoadConfiguration<T>(string filePath) where T : class, new()
        {
            try
            {
                var fullPath = GetFullPath(filePath);
                if (File.Exists(fullPath))
                    return JsonConvert.DeserializeObject<T>(File.ReadAllText(fullPath), ReadSettings) ?? new T();
            }
            catch (Exception)
            {
                // Fichier illisible : valeurs par défaut.
            }
            return new T();
        }

        public void SaveConfiguration<T>(string filePath, T configuration)
        {
            var fullPath = GetFullPath(filePath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            File.WriteAllText(fullPath, JsonConvert.SerializeObject(configuration, Formatting.Indented));
        }
    }
}
