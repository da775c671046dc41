using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Configurable options for a single carbon estimation run.
    /// </summary>
    public class CarbonEstimationOptions
    {
        /// <summary>
        /// Optional path to a file with user-supplied emission factors.
        /// </summary>
        [JsonProperty("customEmissionFactorsPath")]
        public string CustomEmissionFactorsPath { get; set; }

        /// <summary>
        /// Energy intensity of the building systems, in kWh/m²/year.
        /// </summary>
        [JsonProperty("icEnergieKwhPerM2")]
        public double IcEnergieKwhPerM2 { get; set; } = 0.0;

        /// <summary>
        /// Carbon emission factor per kWh in kgCO₂eq/kWh.
        /// </summary>
        [JsonProperty("energyMixFactor")]
        public double EnergyMixFactor { get; set; }

        /// <summary>
        /// Only carried with the run options; no behavior depends on it in this type.
        /// </summary>
        [JsonProperty("climateZone")]
        public string ClimateZone { get; set; }

        /// <summary>
        /// Null means no facade orientation was given, which differs from 0 degrees.
        /// </summary>
        [JsonProperty("facadeOrientationDegrees")]
        public double? FacadeOrientationDegrees { get; set; }

        /// <summary>
        /// Null means no linear thermal bridge value was given, which differs from 0.
        /// </summary>
        [JsonProperty("thermalBridgeLinearWPerK")]
        public double? ThermalBridgeLinearWPerK { get; set; }

        /// <summary>
        /// Defaults to Defaut when the JSON omits the field, so a missing type never deserializes
        /// as an unset value.
        /// </summary>
        [JsonProperty("buildingType")]
        public Re2020BuildingType BuildingType { get; set; } = Re2020BuildingType.Defaut;

        /// <summary>
        /// Defaults to NonSpecifie when absent, so the area basis for per-m² metrics stays visible
        /// as unspecified.
        /// </summary>
        [JsonProperty("referenceAreaType")]
        public ReferenceAreaType ReferenceAreaType { get; set; } = ReferenceAreaType.NonSpecifie;
    }

    /// <summary>
    /// Full carbon estimation report for one IFC model or folder.
    /// </summary>
    public class CarbonEstimationReport
    {
        /// <summary>ReferenceAreaType used for the Ic/m² denominator.</summary>
        [JsonProperty("referenceAreaType")]
        public ReferenceAreaType ReferenceAreaType { get; set; }
        /// <summary>
        /// Path of the model or folder the report covers.
        /// </summary>
        [JsonProperty("modelPath")]
        public string ModelPath { get; set; }

        /// <summary>Total construction carbon (Ic construction), in kgCO₂eq.</summary>
        [JsonProperty("totalIcConstruction")]
        public double TotalIcConstruction { get; set; }

        /// <summary>Ic construction per m², in kgCO₂eq/m².</summary>
        [JsonProperty("totalIcPerM2")]
        public double TotalIcPerM2 { get; set; }

        /// <summary>Ic energy, in kgCO₂eq.</summary>
        [JsonProperty("totalIcEnergie")]
        public double TotalIcEnergie { get; set; }

        /// <summary>Ic energy per m², in kgCO₂eq/m².</summary>
        [JsonProperty("totalIcEnergiePerM2")]
        public double TotalIcEnergiePerM2 { get; set; }

        /// <summary>Reference area in m² used as the denominator for the /m² metrics.</summary>
        [JsonProperty("referenceArea")]
        public double ReferenceArea { get; set; }

        /// <summary>Unit for <see cref="TotalIcConstruction"/>.</summary>
        [JsonProperty("icConstructionUnit")]
        public string IcConstructionUnit { get; set; } = "kgCO2eq";

        /// <summary>
        /// RE2020 applicable threshold for this building (ICconstruction/m²).
        /// </summary>
        [JsonProperty("re2020Threshold")]
        public double RE2020Threshold { get; set; }

        /// <summary>True if the building meets the RE2020 threshold.</summary>
        [JsonProperty("isCompliant")]
        public bool IsCompliant { get; set; }

        /// <summary>
        /// Compliance margin against the RE2020 threshold.
        /// </summary>
        [JsonProperty("complianceMargin")]
        public double ComplianceMargin { get; set; }

        /// <summary>
        /// Total Ic construction including module D.
        /// </summary>
        [JsonProperty("totalIcConstructionWithD")]
        public double TotalIcConstructionWithD { get; set; }

        /// <summary>
        /// Full RE2020 building-type-aware compliance result.
        /// </summary>
        [JsonProperty("compliance")]
        public Re2020Compliance Compliance { get; set; }

        /// <summary>
        /// Aggregated ACV modules (A1-A5, B, C, D) for this report.
        /// </summary>
        [JsonProperty("acvTotals")]
        public AcvModuleBreakdown AcvTotals { get; set; }

        /// <summary>Per-element carbon breakdown lines.</summary>
        [JsonProperty("lines")]
        public List<CarbonLine> Lines { get; set; } = new List<CarbonLine>();

        /// <summary>RE2020 per-lot subtotals.</summary>
        [JsonProperty("lotSummaries")]
        public List<CarbonLotSummary> LotSummaries { get; set; } = new List<CarbonLotSummary>();

        /// <summary>Summary grouped by element category.</summary>
        [JsonProperty("categorySummaries")]
        public List<CarbonCategorySummary> CategorySummaries { get; set; } = new List<CarbonCategorySummary>();

        /// <summary>ACV totals by RE2020 lot.</summary>
        [JsonProperty("lotAcvSummaries")]
        public List<CarbonLotAcvSummary> LotAcvSummaries { get; set; } = new List<CarbonLotAcvSummary>();

        /// <summary>Non-fatal warnings.</summary>
        [JsonProperty("warnings")]
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>True when the run was certified by the server; false when degraded.</summary>
        [JsonProperty("isServerCertified")]
        public bool IsServerCertified { get; set; }

        /// <summary>Human-readable explanation of why the run is degraded. <c>null</c> when certified.</summary>
        [JsonProperty("degradedReason")]
        public string DegradedReason { get; set; }
    }

    /// <summary>
    /// RE2020 compliance check against all four reference year thresholds.
    /// </summary>
    public class Re2020Compliance
    {
        /// <summary>
        /// Stored as a string here while the options use the Re2020BuildingType enum.
        /// </summary>
        [JsonProperty("buildingType")]
        public string BuildingType { get; set; }

        /// <summary>
        /// Each reference year keeps its own threshold, compliance flag and margin, so one report
        /// can pass one year and fail a stricter one.
        /// </summary>
        [JsonProperty("threshold2022")]
        public double Threshold2022 { get; set; }

        [JsonProperty("threshold2025")]
        public double Threshold2025 { get; set; }

        [JsonProperty("threshold2028")]
        public double Threshold2028 { get; set; }

        [JsonProperty("threshold2031")]
        public double Threshold2031 { get; set; }

        [JsonProperty("isCompliant2022")]
        public bool IsCompliant2022 { get; set; }

        [JsonProperty("isCompliant2025")]
        public bool IsCompliant2025 { get; set; }

        [JsonProperty("isCompliant2028")]
        public bool IsCompliant2028 { get; set; }

        [JsonProperty("isCompliant2031")]
        public bool IsCompliant2031 { get; set; }

        /// <summary>
        /// Margins are stored as given; their sign convention is not computed in this type.
        /// </summary>
        [JsonProperty("margin2022")]
        public double Margin2022 { get; set; }

        [JsonProperty("margin2025")]
        public double Margin2025 { get; set; }

        [JsonProperty("margin2028")]
        public double Margin2028 { get; set; }

        [JsonProperty("margin2031")]
        public double Margin2031 { get; set; }
    }

    /// <summary>
    /// Subtotal for one RE2020 lot within a report.
    /// </summary>
    public class CarbonLotSummary
    {
        [JsonProperty("lotId")]
        public string LotId { get; set; }

        [JsonProperty("lotName")]
        public string LotName { get; set; }

        [JsonProperty("totalCarbon")]
        public double TotalCarbon { get; set; }

        /// <summary>
        /// Share of the report total for this lot, stored rather than derived here.
        /// </summary>
        [JsonProperty("percentOfTotal")]
        public double PercentOfTotal { get; set; }

        [JsonProperty("elementCount")]
        public int ElementCount { get; set; }
    }

    /// <summary>
    /// One line in the carbon breakdown.
    /// </summary>
    public class CarbonLine
    {
        /// <summary>Element category (e.g. "Wall", "Slab", "MepElement").</summary>
        [JsonProperty("category")]
        public string Category { get; set; }

        /// <summary>Material of the BIM element.</summary>
        [JsonProperty("material")]
        public string Material { get; set; }

        /// <summary>FDES reference code matched from the factor table.</summary>
        [JsonProperty("fdesReference")]
        public string FdesReference { get; set; }

        /// <summary>Quantity value in the stated unit.</summary>
        [JsonProperty("quantity")]
        public double Quantity { get; set; }

        /// <summary>Quantity unit.</summary>
        [JsonProperty("unit")]
        public string Unit { get; set; }

        /// <summary>
        /// Emission intensity in the factor's unit.
        /// </summary>
        [JsonProperty("carbonFactor")]
        public double CarbonFactor { get; set; }

        /// <summary>Unit of <see cref="CarbonFactor"/>.</summary>
        [JsonProperty("carbonFactorUnit")]
        public string CarbonFactorUnit { get; set; }

        /// <summary>Computed emissions for this line, in kgCO₂eq.</summary>
        [JsonProperty("totalCarbon")]
        public double TotalCarbon { get; set; }

        /// <summary>Number of BIM elements summed into this line.</summary>
        [JsonProperty("elementCount")]
        public int ElementCount { get; set; }

        /// <summary>RE2020 lot assignment.</summary>
        [JsonProperty("re2020Lot")]
        public string Re2020Lot { get; set; }

        /// <summary>ACV breakdown by lifecycle module for this line.</summary>
        [JsonProperty("acvBreakdown")]
        public AcvModuleBreakdown AcvBreakdown { get; set; }

        /// <summary>
        /// Defaults to 1 so a line deserialized without the field is counted once.
        /// </summary>
        [JsonProperty("dvtMultiplier")]
        public int DvtMultiplier { get; set; } = 1;
    }

    /// <summary>
    /// Subtotal for one element category within a report; values are filled in by the caller.
    /// </summary>
    public class CarbonCategorySummary
    {
        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("totalCarbon")]
        public double TotalCarbon { get; set; }

        [JsonProperty("percentOfTotal")]
        public double PercentOfTotal { get; set; }

        [JsonProperty("elementCount")]
        public int ElementCount { get; set; }
    }

    /// <summary>
    /// Emission factor from the FDES/INIES reference table.
    /// </summary>
    public class CarbonEmissionFactor
    {
        /// <summary>Material keyword matched against the element material.</summary>
        [JsonProperty("materialKeyword")]
        public string MaterialKeyword { get; set; }

        /// <summary>If true, keyword must match exactly; if false, substring match.</summary>
        [JsonProperty("exactMatch")]
        public bool ExactMatch { get; set; }

        /// <summary>FDES reference code.</summary>
        [JsonProperty("fdesReference")]
        public string FdesReference { get; set; }

        /// <summary>Emission intensity. Interpretation depends on Unit.</summary>
        [JsonProperty("carbonPerUnit")]
        public double CarbonPerUnit { get; set; }

        /// <summary>
        /// Intensity unit as declared in the FDES (e.g. "kgCO2eq/kWh", "kgCO2eq/m²").
        /// </summary>
        [JsonProperty("unit")]
        public string Unit { get; set; }

        /// <summary>Human-readable data source.</summary>
        [JsonProperty("source")]
        public string Source { get; set; }

        /// <summary>
        /// Defaults to 0 when absent from the factor file.
        /// </summary>
        [JsonProperty("durationYears")]
        public int DurationYears { get; set; }

        /// <summary>
        /// The ratios split CarbonPerUnit across lifecycle modules; nothing here checks that they
        /// sum to 1 or that they are non-negative.
        /// </summary>
        [JsonProperty("acvRatioA1A3")]
        public double AcvRatioA1A3 { get; set; }

        [JsonProperty("acvRatioA4")]
        public double AcvRatioA4 { get; set; }

        [JsonProperty("acvRatioA5")]
        public double AcvRatioA5 { get; set; }

        [JsonProperty("acvRatioB")]
        public double AcvRatioB { get; set; }

        [JsonProperty("acvRatioC1C4")]
        public double AcvRatioC1C4 { get; set; }

        [JsonProperty("acvRatioD")]
        public double AcvRatioD { get; set; }
    }

    /// <summary>
    /// ACV module breakdown per line or lot: A1-A5, B, C, D.
    /// </summary>
    public class AcvModuleBreakdown
    {
        /// <summary>
        /// Module values are stored independently; Total and TotalWithD are not recomputed from
        /// them in this class.
        /// </summary>
        [JsonProperty("a1a3")]
        public double A1A3 { get; set; }

        [JsonProperty("a4")]
        public double A4 { get; set; }

        [JsonProperty("a5")]
        public double A5 { get; set; }

        [JsonProperty("b")]
        public double B { get; set; }

        [JsonProperty("c1c4")]
        public double C1C4 { get; set; }

        [JsonProperty("d")]
        public double D { get; set; }

        /// <summary>
        /// Total excludes module D, while TotalWithD includes it.
        /// </summary>
        [JsonProperty("total")]
        public double Total { get; set; }

        /// <summary>Sum including module D.</summary>
        [JsonProperty("totalWithD")]
        public double TotalWithD { get; set; }
    }
}
