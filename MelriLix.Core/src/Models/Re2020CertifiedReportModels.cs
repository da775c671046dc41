using System;
using Newtonsoft.Json;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Métadonnées d'un rapport certifié RE2020.
    /// </summary>
    public class Re2020CertifiedReportMetadata
    {
        [JsonProperty("reportId")]
        public string ReportId { get; set; }

        /// <summary>
        /// GeneratedAt carries no time zone rule of its own; GeneratedAtUtc is the field meant for
        /// the UTC value.
        /// </summary>
        [JsonProperty("generatedAt")]
        public DateTime GeneratedAt { get; set; }

        /// <summary>
        /// Horodatage UTC attestant de la date de génération du rapport.
        /// </summary>
        [JsonProperty("generatedAtUtc")]
        public DateTime GeneratedAtUtc { get; set; }

        [JsonProperty("generatedBy")]
        public string GeneratedBy { get; set; }

        [JsonProperty("softwareVersion")]
        public string SoftwareVersion { get; set; }

        /// <summary>
        /// Empreinte du document (corps du rapport). Garantit l'intégrité.
        /// </summary>
        [JsonProperty("documentHash")]
        public string DocumentHash { get; set; }

        /// <summary>
        /// Algorithme de hash utilisé pour DocumentHash.
        /// </summary>
        [JsonProperty("hashAlgorithm")]
        public string HashAlgorithm { get; set; }

        /// <summary>
        /// Signature cryptographique Base64 du document.
        /// </summary>
        [JsonProperty("signatureBase64")]
        public string SignatureBase64 { get; set; }

        /// <summary>
        /// Algorithme de signature utilisé.
        /// </summary>
        [JsonProperty("signatureAlgorithm")]
        public string SignatureAlgorithm { get; set; }

        /// <summary>
        /// Validité de la signature.
        /// </summary>
        [JsonProperty("signatureValid")]
        public bool SignatureValid { get; set; }

        /// <summary>
        /// Horodatage ISO 8601.
        /// </summary>
        [JsonProperty("timestampIso8601")]
        public string TimestampIso8601 { get; set; }

        /// <summary>
        /// Niveau de certification eIDAS.
        /// </summary>
        [JsonProperty("eidasLevel")]
        public string EidasLevel { get; set; }
    }

    /// <summary>
    /// Métadonnées du projet pour un rapport certifié RE2020.
    /// </summary>
    public class Re2020ProjectInfo
    {
        [JsonProperty("projectName")]
        public string ProjectName { get; set; }

        [JsonProperty("projectAddress")]
        public string ProjectAddress { get; set; }

        [JsonProperty("clientName")]
        public string ClientName { get; set; }

        [JsonProperty("auditorName")]
        public string AuditorName { get; set; }

        [JsonProperty("auditorCompany")]
        public string AuditorCompany { get; set; }

        [JsonProperty("permitNumber")]
        public string PermitNumber { get; set; }

        /// <summary>
        /// Type de bâtiment pour le calcul du coefficient d'impact.
        /// </summary>
        [JsonProperty("buildingType")]
        public Re2020BuildingType BuildingType { get; set; }

        /// <summary>
        /// Label lisible du type de bâtiment.
        /// </summary>
        [JsonProperty("buildingTypeLabel")]
        public string BuildingTypeLabel { get; set; }

        [JsonProperty("re2020Version")]
        public string Re2020Version { get; set; }

        /// <summary>
        /// Surface de référence en m².
        /// </summary>
        [JsonProperty("referenceAreaM2")]
        public double ReferenceAreaM2 { get; set; }

        /// <summary>
        /// Type de la surface de référence.
        /// </summary>
        [JsonProperty("referenceAreaType")]
        public ReferenceAreaType ReferenceAreaType { get; set; }

        [JsonProperty("modelPath")]
        public string ModelPath { get; set; }

        [JsonProperty("analysisDate")]
        public DateTime AnalysisDate { get; set; }

        [JsonProperty("projectPhase")]
        public string ProjectPhase { get; set; }

        [JsonProperty("auditorRemarks")]
        public string AuditorRemarks { get; set; }
    }

    /// <summary>
    /// Options pour la génération d'un rapport certifié RE2020.
    /// </summary>
    public class Re2020CertifiedReportOptions
    {
        public Re2020ProjectInfo ProjectInfo { get; set; }
        /// <summary>
        /// The default Auto is not a concrete version; DetectVersion can turn a date into one.
        /// </summary>
        public string TargetRe2020Version { get; set; } = "Auto";
        public bool IncludeLotDetail { get; set; } = true;
        public bool IncludeAcvBreakdown { get; set; } = true;
        public bool IncludeMaterialDetail { get; set; } = true;
        public bool IncludeTraceability { get; set; } = true;
        /// <summary>
        /// All optional sections and signing are on by default; callers must turn them off
        /// explicitly.
        /// </summary>
        public bool SignDocument { get; set; } = true;
    }

    /// <summary>
    /// Résultat de génération d'un rapport certifié.
    /// </summary>
    public class Re2020CertifiedReportResult
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("filePath")]
        public string FilePath { get; set; }

        /// <summary>
        /// Expected to be filled when Success is false.
        /// </summary>
        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }

        [JsonProperty("metadata")]
        public Re2020CertifiedReportMetadata Metadata { get; set; }

        [JsonProperty("reportSizeBytes")]
        public long ReportSizeBytes { get; set; }
    }

    /// <summary>
    /// Entrée dans l'historique des rapports certifiés.
    /// </summary>
    public class Re2020ReportHistoryEntry
    {
        [JsonProperty("reportId")]
        public string ReportId { get; set; }

        [JsonProperty("generatedAt")]
        public DateTime GeneratedAt { get; set; }

        [JsonProperty("filePath")]
        public string FilePath { get; set; }

        [JsonProperty("projectName")]
        public string ProjectName { get; set; }

        /// <summary>
        /// Stored as text here, unlike the enum in Re2020ProjectInfo, so history entries stay
        /// readable if the enum changes.
        /// </summary>
        [JsonProperty("buildingType")]
        public string BuildingType { get; set; }

        /// <summary>
        /// Stored as a snapshot at generation time, not recomputed from the report file.
        /// </summary>
        [JsonProperty("icPerM2")]
        public double IcPerM2 { get; set; }

        [JsonProperty("isCompliant")]
        public bool IsCompliant { get; set; }

        /// <summary>
        /// Expected to hold one of the Re2020Versions strings.
        /// </summary>
        [JsonProperty("re2020Version")]
        public string Re2020Version { get; set; }

        [JsonProperty("documentHash")]
        public string DocumentHash { get; set; }

        [JsonProperty("signatureValid")]
        public bool SignatureValid { get; set; }

        [JsonProperty("fileSizeBytes")]
        public long FileSizeBytes { get; set; }
    }

    /// <summary>
    /// Versions disponibles de la méthode de calcul RE2020.
    /// </summary>
    public static class Re2020Versions
    {
        public const string Auto = "Auto";
        public const string V2022 = "2022";
        public const string V2025 = "2025";
        public const string V2028 = "2028";
        public const string V2031 = "2031";

        /// <summary>
        /// Détermine la version RE2020 applicable pour une date de permis.
        /// Seuil de bascule : 1er janvier de l'année du renforcement.
        /// </summary>
        public static string DetectVersion(DateTime date)
        {
            // Only the year is compared, so any date within a year maps to that year's version;
            // checks run from the newest year down so the first match wins.
            if (date.Year >= 2031) return V2031;
            if (date.Year >= 2028) return V2028;
            if (date.Year >= 2025) return V2025;
            // Every year before 2025, however early, maps to 2022.
            return V2022;
        }

        /// <summary>
        /// Récupère le seuil spécifique à une version donnée depuis Re2020Compliance.
        /// </summary>
        public static double GetThresholdForVersion(string version, Re2020Compliance compliance)
        {
            // A missing compliance object gives a threshold of 0 rather than an error.
            if (compliance == null) return 0;
            // Any version string not listed, including Auto, null or a typo, falls back to the
            // 2022 threshold.
            return version switch
            {
                V2025 => compliance.Threshold2025,
                V2028 => compliance.Threshold2028,
                V2031 => compliance.Threshold2031,
                _ => compliance.Threshold2022
            };
        }

        /// <summary>
        /// Vérifie si un projet est conforme RE2020 pour une version donnée.
        /// </summary>
        public static bool IsCompliantForVersion(string version, Re2020Compliance compliance)
        {
            // A missing compliance object is reported as non-compliant.
            if (compliance == null) return false;
            // Unknown versions, including Auto, are judged against the 2022 result, matching
            // GetThresholdForVersion.
            return version switch
            {
                V2025 => compliance.IsCompliant2025,
                V2028 => compliance.IsCompliant2028,
                V2031 => compliance.IsCompliant2031,
                _ => compliance.IsCompliant2022
            };
        }

        /// <summary>
        /// All lists Auto first and then the versions in ascending order; Auto is not a real
        /// version and falls to the 2022 branch in the lookups below.
        /// </summary>
        public static readonly string[] All = { Auto, V2022, V2025, V2028, V2031 };
    }
}
