/*
 * Describe quantity take-off data: element lines, a report grouping them with per-lot totals and
 * warnings, and rules mapping category, family and type to a lot and CCTP item. Every property
 * carries an explicit Newtonsoft JSON name. Renaming a C# property therefore leaves the JSON
 * unchanged, but changing a JsonProperty name breaks files written with the old key.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Ligne de métré élémentaire utilisée pour l'export CCTP/BPU.
    /// </summary>
    public class SmartQuantityLine
    {
        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("family")]
        public string Family { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("level")]
        public string Level { get; set; }

        [JsonProperty("lot")]
        public string Lot { get; set; }

        [JsonProperty("posteCCTP")]
        public string PosteCCTP { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("unit")]
        public string Unit { get; set; }

        /// <summary>
        /// Unitless number whose meaning depends on Unit, a free string that is not checked here.
        /// </summary>
        [JsonProperty("quantity")]
        public double Quantity { get; set; }

        /// <summary>
        /// Stored separately from ElementIds, so it can differ from ElementIds.Count unless the
        /// producer sets both together.
        /// </summary>
        [JsonProperty("elementCount")]
        public int ElementCount { get; set; }

        /// <summary>
        /// Starts empty rather than null, so a line deserialized without this key still has a
        /// usable list.
        /// </summary>
        [JsonProperty("elementIds")]
        public List<string> ElementIds { get; set; } = new List<string>();
    }

    /// <summary>
    /// Rapport complet des quantités extraites du modèle BIM.
    /// </summary>
    public class SmartQuantityReport
    {
        [JsonProperty("modelPath")]
        public string ModelPath { get; set; }

        [JsonProperty("lines")]
        public List<SmartQuantityLine> Lines { get; set; } = new List<SmartQuantityLine>();

        /// <summary>
        /// Filled independently of Lines. Nothing here recomputes these totals when lines change.
        /// </summary>
        [JsonProperty("lotSummaries")]
        public List<LotSummary> LotSummaries { get; set; } = new List<LotSummary>();

        [JsonProperty("warnings")]
        public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// Résumé par lot CCTP.
    /// </summary>
    public class LotSummary
    {
        [JsonProperty("lotCode")]
        public string LotCode { get; set; }

        [JsonProperty("lotName")]
        public string LotName { get; set; }

        [JsonProperty("lineCount")]
        public int LineCount { get; set; }

        [JsonProperty("elementCount")]
        public int ElementCount { get; set; }

        /// <summary>
        /// Area, volume and length are kept in separate totals, so quantities with different units
        /// are never added into one figure.
        /// </summary>
        [JsonProperty("totalArea")]
        public double TotalArea { get; set; }

        [JsonProperty("totalVolume")]
        public double TotalVolume { get; set; }

        [JsonProperty("totalLength")]
        public double TotalLength { get; set; }
    }

    /// <summary>
    /// Règle de mapping Catégorie/Famille -> Poste CCTP.
    /// </summary>
    public class QuantityMappingRule
    {
        /// <summary>
        /// Every field is a nullable string, and nothing here requires the filters or the lot to be
        /// present.
        /// </summary>
        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("familyFilter")]
        public string FamilyFilter { get; set; }

        [JsonProperty("typeFilter")]
        public string TypeFilter { get; set; }

        [JsonProperty("lot")]
        public string Lot { get; set; }

        [JsonProperty("posteCCTP")]
        public string PosteCCTP { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("quantityParameter")]
        public string QuantityParameter { get; set; }

        [JsonProperty("unit")]
        public string Unit { get; set; }
    }
}
