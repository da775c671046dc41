using System.IO;

namespace MelriLix.Core.Configuration
{
    /// <summary>
    /// À appeler au démarrage, avant toute lecture des réglages : crée ce qui manque parmi
    /// ce que le programme lit au démarrage (dossier Config, fichier de réglages par défaut).
    /// Ne modifie jamais un fichier existant.
    /// </summary>
    public class DefaultConfigurationInitializer
    {
        private readonly ConfigurationManager _configManager = new ConfigurationManager();

        public void InitializeAll()
        {
            Directory.CreateDirectory(_configManager.GetFullPath("Config"));

            if (!File.Exists(_configManager.GetFullPath(ConfigurationManager.SettingsRelativePath)))
                _configManager.SaveConfiguration(ConfigurationManager.SettingsRelativePath, new AppSettings());
        }
    }
}
