using Newtonsoft.Json;

namespace MelriLix.Core.Configuration
{
    /// <summary>
    /// Gère le chargement et la sauvegarde de la configuration
    /// </summary>
    public interface IConfigurationManager
    {
        AppSettings GetSettings();
        void SaveSettings(AppSettings settings);
        void ResetToDefaults();
        string GetFullPath(string relativePath);

        /// <summary>
        /// The class and new() constraints let an instance of T be created with default values.
        /// </summary>
        T LoadConfiguration<T>(string filePath) where T : class, new();
        void SaveConfiguration<T>(string filePath, T configuration);
    }
}
