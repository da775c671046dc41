using System.Collections.Generic;

namespace MelriLix.Core.Models.Thermal
{
    /// <summary>
    /// Données thermiques d'un élément de l'enveloppe.
    /// </summary>
    public class ThermalElementData
    {
        public string ElementId { get; set; }
        public string Category { get; set; }
        /// <summary>Surface en m².</summary>
        public double Area { get; set; }
        /// <summary>Coefficient U en W/m².K.</summary>
        public double UValue { get; set; }
        /// <summary>Résistance thermique R = 1/U en m².K/W.</summary>
        public double ThermalResistance { get; set; }
        public bool HasValidThermalData { get; set; }
        public List<string> MissingProperties { get; set; } = new List<string>();
    }

    /// <summary>
    /// Risque de pont thermique à une jonction.
    /// </summary>
    public class ThermalBridgeRisk
    {
        public string Location { get; set; }
        public string JunctionType { get; set; }
        public ThermalBridgeSeverity Severity { get; set; }
        public string Recommendation { get; set; }
        public List<string> RelatedElementIds { get; set; } = new List<string>();
    }

    /// <summary>
    /// Conformité du U d'un élément à la limite du profil réglementaire.
    /// </summary>
    public class ThermalComplianceResult
    {
        public string ElementId { get; set; }
        public string Category { get; set; }
        public double UValue { get; set; }
        public double MaxAllowedU { get; set; }
        public bool IsCompliant { get; set; }
        public string RegulationReference { get; set; }
    }

    /// <summary>
    /// Profil réglementaire : U maximal par type de paroi (Wall, Roof, Floor, Window, Door), en W/m².K.
    /// </summary>
    public class ThermalRegulationProfile
    {
        public string Name { get; set; }
        public Dictionary<string, double> MaxUValues { get; set; } = new Dictionary<string, double>();

        /// <summary>
        /// Zone climatique H1 : garde-fous par élément de l'arrêté du 22 mars 2017
        /// (réglementation thermique des bâtiments existants « élément par élément »),
        /// U = 1/R minimal exigé pour les parois opaques, Uw/Ud maximal pour les baies et portes.
        /// </summary>
        public static ThermalRegulationProfile RE2020_H1 { get; } = new ThermalRegulationProfile
        {
            Name = "RE2020 H1",
            MaxUValues = new Dictionary<string, double>
            {
                { "Wall", 0.34 },   // R ≥ 2,9 m².K/W
                { "Roof", 0.21 },   // R ≥ 4,8 m².K/W (combles)
                { "Floor", 0.37 },  // R ≥ 2,7 m².K/W (plancher bas)
                { "Window", 1.9 },  // Uw ≤ 1,9 W/m².K
                { "Door", 2.0 }     // Ud ≤ 2,0 W/m².K
            }
        };

        public static List<ThermalRegulationProfile> GetAllProfiles() => new List<ThermalRegulationProfile> { RE2020_H1 };

        public override string ToString() => Name;
    }

    /// <summary>
    /// Options de la pré-analyse thermique.
    /// </summary>
    public class ThermalAnalysisOptions
    {
        public static ThermalAnalysisOptions Default => new ThermalAnalysisOptions();

        /// <summary>Bornes de plausibilité : un U hors de cet intervalle est ignoré comme donnée suspecte.</summary>
        public double MinValidUValue { get; set; } = 0.05;
        public double MaxValidUValue { get; set; } = 10.0;
        public ThermalRegulationProfile RegulationProfile { get; set; } = ThermalRegulationProfile.RE2020_H1;
        /// <summary>Écart de température intérieur/extérieur de référence, en K.</summary>
        public double ReferenceDeltaT { get; set; } = 25.0;
        public bool DetectThermalBridges { get; set; } = true;
    }

    /// <summary>
    /// Qualité des données thermiques de l'enveloppe.
    /// </summary>
    public class ThermalDataQuality
    {
        public int TotalEnvelopeElements { get; set; }
        public int ElementsWithUValue { get; set; }
        public double CoveragePercent { get; set; }
        public List<string> MissingCategories { get; set; } = new List<string>();
    }

    /// <summary>
    /// Rapport de pré-analyse thermique.
    /// </summary>
    public class ThermalAnalysisReport
    {
        public List<ThermalElementData> Elements { get; set; } = new List<ThermalElementData>();
        public List<ThermalComplianceResult> ComplianceResults { get; set; } = new List<ThermalComplianceResult>();
        public List<ThermalBridgeRisk> PotentialThermalBridges { get; set; } = new List<ThermalBridgeRisk>();
        public string RegulationProfile { get; set; }
        public double ReferenceDeltaT { get; set; }
        /// <summary>Surface d'enveloppe en m².</summary>
        public double TotalEnvelopeArea { get; set; }
        /// <summary>Volume chauffé en m³.</summary>
        public double TotalHeatedVolume { get; set; }
        public double CompactnessRatio { get; set; }
        public double GlazingRatio { get; set; }
        /// <summary>Somme U·A par catégorie, en W/K.</summary>
        public Dictionary<string, double> HeatLossByCategory { get; set; } = new Dictionary<string, double>();
        public double EstimatedHeatLossCoefficient { get; set; }
        public double EstimatedHeatLossWatts { get; set; }
        public int ElementsWithThermalData { get; set; }
        public int ElementsWithoutThermalData { get; set; }
        public ThermalDataQuality DataQuality { get; set; } = new ThermalDataQuality();
    }
}
