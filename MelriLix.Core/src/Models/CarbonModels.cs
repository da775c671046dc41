/*
 * Carries the JSON shape of a carbon analysis, with Newtonsoft attributes fixing each camelCase
 * key so that renaming a C# property leaves the wire format unchanged. CarbonResult gathers
 * totals, per-line, per-lot and per-category summaries, the reference area and compliance figures,
 * but computes none of them. Re2020Thresholds.GetThresholds turns a building type into a
 * Re2020Compliance holding four milestone thresholds. CarbonLotAcvSummary pairs a lot with its
 * per-module ACV breakdown.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Résumé ACV agrégé pour un lot.
    /// </summary>
    public class CarbonLotAcvSummary
    {
        [JsonProperty("lotId")]
        public string LotId { get; set; }

        [JsonProperty("lotName")]
        public string LotName { get; set; }

        /// <summary>
        /// Has no initializer, so it stays null until a producer assigns it; readers must check
        /// before using the breakdown.
        /// </summary>
        [JsonProperty("acvBreakdown")]
        public AcvModuleBreakdown AcvBreakdown { get; set; }

        /// <summary>
        /// A plain stored count; nothing in this class ties it to the contents of AcvBreakdown.
        /// </summary>
        [JsonProperty("elementCount")]
        public int ElementCount { get; set; }
    }

    /// <summary>
    /// Seuils RE2020 par type de bâtiment.
    /// </summary>
    public static class Re2020Thresholds
    {
        /// <summary>
        /// Retourne la configuration seuils pour un type de bâtiment.
        /// </summary>
        public static Re2020Compliance GetThresholds(Re2020BuildingType buildingType)
        {
            // Each call builds a new Re2020Compliance, so a caller can change the returned object
            // without affecting later calls.
            switch (buildingType)
            {
                // Thresholds fall at each milestone, here 740, 650, 580, 490, so a value that
                // passes in 2022 can fail a later milestone.
                case Re2020BuildingType.LogementCollectif:
                    return new Re2020Compliance
                    {
                        BuildingType = "Logement collectif",
                        Threshold2022 = 740.0,
                        Threshold2025 = 650.0,
                        Threshold2028 = 580.0,
                        Threshold2031 = 490.0                        
                    };
                // Same four-milestone pattern with lower values, from 640 down to 415.
                case Re2020BuildingType.MaisonIndividuelle:
                    return new Re2020Compliance
                    {
                        BuildingType = "Maison individuelle",
                        Threshold2022 = 640.0,
                        Threshold2025 = 560.0,
                        Threshold2028 = 490.0,
                        Threshold2031 = 415.0
                    };
                // The office case runs from 920 down to 680, in steps of 80 after the first step.
                case Re2020BuildingType.Bureau:
                    return new Re2020Compliance
                    {
                        BuildingType = "Bureau",
                        Threshold2022 = 920.0,
                        Threshold2025 = 840.0,
                        Threshold2028 = 760.0,
                        Threshold2031 = 680.0
                    };
                case Re2020BuildingType.Enseignement:
                    return new Re2020Compliance
                    {
                        BuildingType = "Enseignement",
                        Threshold2022 = 870.0,
                        Threshold2025 = 790.0,
                        Threshold2028 = 710.0,
                        Threshold2031 = 630.0
                    };
                // Commercial buildings get the highest thresholds in this switch, from 1100 down
                // to 800.
                case Re2020BuildingType.Commerce:
                    return new Re2020Compliance
                    {
                        BuildingType = "Commerce",
                        Threshold2022 = 1100.0,
                        Threshold2025 = 1000.0,
                        Threshold2028 = 900.0,
                        Threshold2031 = 800.0
                    };
                // Catches every enum value not listed above, including integers cast to the enum,
                // and returns the fixed 1000, 900, 800, 700 set.
                default:
                    return new Re2020Compliance
                    {
                        BuildingType = "Défaut (conservatif)",
                        Threshold2022 = 1000.0,
                        Threshold2025 = 900.0,
                        Threshold2028 = 800.0,
                        Threshold2031 = 700.0
                    };
            }
        }
    }

    /// <summary>
    /// Résultat de l'analyse carbone.
    /// </summary>
    public class CarbonResult
    {
        /// <summary>
        /// Only TotalIcPerM2 is stored beside this total; nothing here derives it from
        /// ReferenceArea, so producers must set both consistently.
        /// </summary>
        [JsonProperty("totalIcConstruction")]
        public double TotalIcConstruction { get; set; } // kgCO2eq

        [JsonProperty("totalIcPerM2")]
        public double TotalIcPerM2 { get; set; }

        /// <summary>
        /// The energy total and its per-m² ratio are stored separately from the construction totals
        /// and are not summed with them here.
        /// </summary>
        [JsonProperty("totalIcEnergie")]
        public double TotalIcEnergie { get; set; }

        [JsonProperty("totalIcEnergiePerM2")]
        public double TotalIcEnergiePerM2 { get; set; }

        /// <summary>
        /// The three lists start empty, so a freshly built result serializes empty arrays rather
        /// than null unless a setter assigns null.
        /// </summary>
        [JsonProperty("lines")]
        public List<CarbonLine> Lines { get; set; } = new List<CarbonLine>();

        [JsonProperty("lotSummaries")]
        public List<CarbonLotSummary> LotSummaries { get; set; } = new List<CarbonLotSummary>();

        [JsonProperty("categorySummaries")]
        public List<CarbonCategorySummary> CategorySummaries { get; set; } = new List<CarbonCategorySummary>();

        /// <summary>
        /// ReferenceAreaType, further down, records which kind of surface this area measures.
        /// </summary>
        [JsonProperty("referenceArea")]
        public double ReferenceArea { get; set; } // total Floor area

        /// <summary>
        /// RE2020Threshold, IsCompliant and ComplianceMargin are independent stored values; no code
        /// in this class checks that they agree.
        /// </summary>
        [JsonProperty("re2020Threshold")]
        public double RE2020Threshold { get; set; }

        [JsonProperty("isCompliant")]
        public bool IsCompliant { get; set; }

        [JsonProperty("complianceMargin")]
        public double ComplianceMargin { get; set; } // kgCO2/m² margin before threshold

        /// <summary>
        /// Starts empty; producers append to it rather than replacing it.
        /// </summary>
        [JsonProperty("warnings")]
        public List<string> Warnings { get; set; } = new List<string>();

        // ========================================
        // Niveaux de conformité multiples
        // ========================================

        /// <summary>Détail des seuils et de la conformité par jalon.</summary>
        [JsonProperty("compliance")]
        public Re2020Compliance Compliance { get; set; }

        // ========================================
        // Type de surface + Iccons+D
        // ========================================

        /// <summary>Impact carbone construction intégrant l'étape D.</summary>
        [JsonProperty("totalIcConstructionWithD")]
        public double TotalIcConstructionWithD { get; set; }

        /// <summary>Type de surface de référence utilisé pour le ratio /m².</summary>
        [JsonProperty("referenceAreaType")]
        public ReferenceAreaType ReferenceAreaType { get; set; }

        // ========================================
        // ACV par étape
        // ========================================

        /// <summary>Totaux agrégés par module ACV en kgCO2eq.</summary>
        [JsonProperty("acvTotals")]
        public AcvModuleBreakdown AcvTotals { get; set; }

        /// <summary>Résumés ACV agrégés par lot.</summary>
        [JsonProperty("lotAcvSummaries")]
        public List<CarbonLotAcvSummary> LotAcvSummaries { get; set; } = new List<CarbonLotAcvSummary>();
    }
}
