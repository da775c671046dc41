namespace MelriLix.Core.Licensing
{
    /// <summary>
    /// Informations sur une mise à jour disponible.
    /// </summary>
    public class UpdateInfo
    {
        /// <summary>Une mise à jour est-elle disponible ?</summary>
        public bool HasUpdate { get; set; }

        /// <summary>Version la plus récente (ex: "1.3.0")</summary>
        public string LatestVersion { get; set; }

        /// <summary>URL de téléchargement</summary>
        public string DownloadUrl { get; set; }

        /// <summary>Notes de version (changelog)</summary>
        public string ReleaseNotes { get; set; }

        /// <summary>Mise à jour critique (obligatoire) ?</summary>
        public bool IsCritical { get; set; }

        /// <summary>Taille du téléchargement en octets (optionnel)</summary>
        public long FileSize { get; set; }
    }
}
