using System;

namespace MelriLix.Core.Licensing
{
    /// <summary>
    /// Fonctionnalités premium.
    /// </summary>
    public static class AdvancedFeatures
    {
        /// <summary>
        /// Fonctionnalités avancées
        /// </summary>
        public static readonly string[] All = new[]
        {
            "AdvancedAnalytics",    // Analyses avancées
            "BatchProcessing",      // Traitement par lot
            "API",                  // API SDK
            "CustomRules",          // Règles personnalisées
            "WhiteLabel",           // Marque blanche
            "PrioritySupport",      // Support prioritaire
            "OnPremise",            // Déploiement local
            "NetworkFloating",      // Licence flottante réseau
            "DatabaseExport",       // Export Base de données
            "Scheduling",           // Planification
            "CustomMappings",       // Mappings personnalisés
            "ModelHealth",          // Santé du modèle
            "BimCharter",           // Charte BIM
            "SmartQuantities",      // Quantités intelligentes
            "Chiffrage",            // Module chiffrage BPU/DPGF
            "CarbonRE2020",         // Empreinte carbone RE2020
            "PmrAccessibility",    // Accessibilité PMR
            "ModelVersionComparison", // Comparaison de versions de modèle
            "FireSafety",           // Sécurité incendie ERP / Compartimentage REI
            "Dashboard",            // Tableau de bord KPI
            "AutoCorrection",       // Correction automatique IFC
            "ClashDetection",       // Détection de conflits 3D
            "Phasing4D",            // Planification 4D Phasing chantier
        };

        /// <summary>
        /// Vérifie si une feature fait partie des fonctionnalités avancées
        /// </summary>
        public static bool IsAdvanced(string featureName)
        {
            // Linear, case-insensitive match, so "clashdetection" counts as advanced. Null or
            // unlisted names return false, meaning anything not in All is treated as non-premium.
            foreach (var feature in All)
            {
                if (string.Equals(feature, featureName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
