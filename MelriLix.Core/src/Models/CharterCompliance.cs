using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Charte BIM — définition des règles à appliquer sur un modèle.
    /// </summary>
    public class BimCharterDefinition
    {
        /// <summary>
        /// The charter defaults let a bare definition serialize with a name, a version and the DCE
        /// phase.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; } = "Charte BIM par défaut";

        [JsonProperty("version")]
        public string Version { get; set; } = "1.0";

        /// <summary>Phase projet courante (DCE, APD, PRO, etc.)</summary>
        [JsonProperty("currentPhase")]
        public string CurrentPhase { get; set; } = "DCE";

        /// <summary>LOD requis par phase. Key=phase name, Value=LOD min (100-500).</summary>
        [JsonProperty("requiredLodByPhase")]
        public Dictionary<string, int> RequiredLodByPhase { get; set; } = new Dictionary<string, int>();

        /// <summary>Pattern de nommage attendu pour les FamilyInstances.</summary>
        [JsonProperty("namingPattern")]
        public string NamingPattern { get; set; }

        /// <summary>Pattern de nommage attendu pour les FamilyTypes.</summary>
        [JsonProperty("typeNamingPattern")]
        public string TypeNamingPattern { get; set; }

        /// <summary>Pattern de nommage attendu pour les fichiers (nom du document).</summary>
        [JsonProperty("fileNamingPattern")]
        public string FileNamingPattern { get; set; }

        /// <summary>Paramètres obligatoires par catégorie.</summary>
        [JsonProperty("requiredSharedParametersByCategory")]
        public Dictionary<string, List<string>> RequiredSharedParametersByCategory { get; set; }
            = new Dictionary<string, List<string>>();

        /// <summary>Système de classification requis (Uniformat, OmniClass).</summary>
        [JsonProperty("requiredClassificationSystem")]
        public string RequiredClassificationSystem { get; set; }

        /// <summary>Préfixes de familles interdits (RAC_, DWG_, etc.).</summary>
        [JsonProperty("forbiddenFamilyPrefixes")]
        public List<string> ForbiddenFamilyPrefixes { get; set; } = new List<string>();

        /// <summary>Version IFC requise (ex: IFC2x3, IFC4).</summary>
        [JsonProperty("requiredIfcVersion")]
        public string RequiredIfcVersion { get; set; }

        /// <summary>Worksets autorisés pour chaque catégorie d'éléments.</summary>
        [JsonProperty("allowedWorksetsByCategory")]
        public Dictionary<string, List<string>> AllowedWorksetsByCategory { get; set; }
            = new Dictionary<string, List<string>>();

        /// <summary>Taille maximale du fichier source en Mo.</summary>
        [JsonProperty("maxFileSizeMB")]
        public int MaxFileSizeMB { get; set; }
    }

    /// <summary>
    /// Résultat d'un contrôle de conformité à la charte.
    /// </summary>
    public class CharterComplianceResult
    {
        /// <summary>
        /// This report model has no JSON attributes, so it serializes under the .NET property names
        /// as they stand.
        /// </summary>
        public string CheckId { get; set; }
        public string CheckName { get; set; }
        public CharterSeverity Severity { get; set; }
        public bool IsCompliant { get; set; }
        public string Message { get; set; }
        public List<CharterComplianceDetail> Details { get; set; } = new List<CharterComplianceDetail>();
    }

    /// <summary>
    /// Détail d'un élément non conforme.
    /// </summary>
    public class CharterComplianceDetail
    {
        public string ElementId { get; set; }
        public string ElementName { get; set; }
        public string Category { get; set; }
        public string Issue { get; set; }
        public string Level { get; set; }
        public string View { get; set; }
    }

    /// <summary>
    /// Rapport de conformité complet.
    /// </summary>
    public class CharterComplianceReport
    {
        public string CharterName { get; set; }
        public string CharterVersion { get; set; }
        public string Phase { get; set; }
        public string ModelPath { get; set; }
        public int TotalElements { get; set; }
        /// <summary>
        /// The counts are computed from Results every time they are read, so they can never fall
        /// out of step with the list. Setting Results to null makes them throw.
        /// </summary>
        public int TotalChecks => Results.Count;
        public int CompliantChecks => Results.Count(r => r.IsCompliant);
        /// <summary>
        /// This is derived by subtraction, so it always equals TotalChecks − CompliantChecks.
        /// </summary>
        public int NonCompliantChecks => TotalChecks - CompliantChecks;
        /// <summary>
        /// An empty result list counts as 100% compliant, not 0%. For example, 3 compliant checks
        /// out of 4 gives 75.0.
        /// </summary>
        public double ComplianceRate => TotalChecks > 0 ? (double)CompliantChecks / TotalChecks * 100.0 : 100.0;
        public List<CharterComplianceResult> Results { get; set; } = new List<CharterComplianceResult>();
    }
}
