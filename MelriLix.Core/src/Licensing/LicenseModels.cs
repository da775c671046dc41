using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelriLix.Core.Licensing
{
    /// <summary>
    /// Informations d'une licence avec limites d'utilisation
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>
        /// Clé de licence unique
        /// </summary>
        public string LicenseKey { get; set; }

        /// <summary>
        /// Identifiant produit ciblé par la licence
        /// </summary>
        public string ProductId { get; set; }

        /// <summary>
        /// Type de licence (Trial, Standard, Professional, Enterprise)
        /// </summary>
        public LicenseType Type { get; set; }

        /// <summary>
        /// Statut de la licence
        /// </summary>
        public LicenseStatus Status { get; set; }

        /// <summary>
        /// Date d'expiration
        /// </summary>
        public DateTime ExpirationDate { get; set; }

        /// <summary>
        /// Date d'activation
        /// </summary>
        public DateTime ActivationDate { get; set; }

        /// <summary>
        /// Nombre maximum d'éléments BIM autorisés
        /// </summary>
        public int MaxElements { get; set; }

        /// <summary>
        /// Nom du client
        /// </summary>
        public string CustomerName { get; set; }

        /// <summary>
        /// Email du client
        /// </summary>
        public string CustomerEmail { get; set; }

        /// <summary>
        /// Entreprise
        /// </summary>
        public string Company { get; set; }

        /// <summary>
        /// ID machine lié à cette licence
        /// </summary>
        public string BoundMachineId { get; set; }

        /// <summary>
        /// Version de Revit liée à cette licence (optionnel)
        /// </summary>
        public string BoundRevitVersion { get; set; }

        /// <summary>
        /// Version de clé utilisée pour signer la licence
        /// </summary>
        public int KeyVersion { get; set; }

        // === Additional properties for Portal/SDK compatibility ===

        /// <summary>
        /// Features activées pour cette licence
        /// </summary>
        public List<string> AllowedFeatures { get; set; } = new List<string>();

        /// <summary>
        /// Nombre maximum de sièges concurrents (licence flottante réseau)
        /// </summary>
        public int MaxConcurrentSeats { get; set; }

        /// <summary>
        /// Nombre d'éléments déjà traités (compteur de quota)
        /// </summary>
        public long ElementsProcessed { get; set; }

        /// <summary>
        /// Vérifie si la licence est valide (statut OK ou grace + non expirée)
        /// </summary>
        public bool IsValid =>
            (Status == LicenseStatus.Valid || Status == LicenseStatus.GracePeriod)
            && ExpirationDate > DateTime.UtcNow;

        /// <summary>
        /// Jours restants avant expiration
        /// </summary>
        public int DaysRemaining => Math.Max(0, (ExpirationDate - DateTime.UtcNow).Days);

        /// <summary>
        /// Éléments restants dans le quota
        /// </summary>
        public long ElementsRemaining => Math.Max(0, MaxElements - ElementsProcessed);

        /// <summary>
        /// Vérifie si le quota d'éléments est dépassé
        /// </summary>
        public bool IsElementQuotaExceeded => MaxElements > 0 && ElementsProcessed >= MaxElements;

        /// <summary>
        /// Message de validation (pour l'IPC)
        /// </summary>
        public string ValidationMessage { get; set; }
    }

    /// <summary>
    /// Request sent to server for license validation/activation
    /// </summary>
    public class LicenseRequest
    {
        /// <summary>
        /// License key to validate
        /// </summary>
        public string LicenseKey { get; set; }

        /// <summary>
        /// Unique machine identifier
        /// </summary>
        public string MachineId { get; set; }

        /// <summary>
        /// Application version
        /// </summary>
        public string AppVersion { get; set; }

        /// <summary>
        /// Revit version (if applicable)
        /// </summary>
        public string RevitVersion { get; set; }

        /// <summary>
        /// Company name
        /// </summary>
        public string Company { get; set; }

        /// <summary>
        /// Signing key version known by client
        /// </summary>
        public int KeyVersion { get; set; }

        /// <summary>
        /// Timestamp de la requête (protection anti-rejeu)
        /// </summary>
        public DateTime RequestTime { get; set; }

        /// <summary>
        /// Identifiant unique de requête
        /// </summary>
        public string Nonce { get; set; }
    }

    /// <summary>
    /// Response from server
    /// </summary>
    public class LicenseResponse
    {
        /// <summary>
        /// Request success status
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// License information (if valid)
        /// </summary>
        public LicenseInfo License { get; set; }

        /// <summary>
        /// Error message (if failed)
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Server timestamp
        /// </summary>
        public DateTime ServerTime { get; set; }

        /// <summary>
        /// Server signature for verification
        /// </summary>
        public string Signature { get; set; }

        /// <summary>
        /// Current signing key version on server
        /// </summary>
        public int LatestKeyVersion { get; set; }

        /// <summary>
        /// Anti-replay: nonce echoed from request
        /// </summary>
        public string Nonce { get; set; }

        /// <summary>
        /// Original ServerTime string for deterministic signature verification
        /// </summary>
        [JsonIgnore]
        public string ServerTimeRaw { get; set; }
    }

    /// <summary>
    /// Cached license information stored locally
    /// </summary>
    internal class LicenseCache
    {
        /// <summary>
        /// Cached license info
        /// </summary>
        public LicenseInfo License { get; set; }

        /// <summary>
        /// Last server validation timestamp
        /// </summary>
        public DateTime LastServerCheck { get; set; }

        /// <summary>
        /// Compteur d'échecs serveur consécutifs.
        /// </summary>
        public int ConsecutiveServerFailures { get; set; }

        /// <summary>
        /// Checksum to detect tampering
        /// </summary>
        public string Checksum { get; set; }
    }
}
