/*
 * Holds one point of quality history and its per-category breakdown as plain data, serialized by
 * Newtonsoft.Json under the camelCase names given in each JsonProperty attribute. Nothing here
 * computes totals, rates or the score, so callers must fill them consistently.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Un point dans l'historique de qualité.
    /// </summary>
    public class AnalysisSnapshot
    {
        /// <summary>
        /// Defaults to the first 8 of the 32 hex digits of a new Guid formatted with "N" (no
        /// hyphens), so it is short but not guaranteed unique; a deserialized value replaces it.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Defaults to local time from DateTime.Now, not UTC.
        /// </summary>
        [JsonProperty("date")]
        public DateTime Date { get; set; } = DateTime.Now;

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("modelPath")]
        public string ModelPath { get; set; }

        [JsonProperty("mode")]
        public string Mode { get; set; }

        [JsonProperty("totalElements")]
        public int TotalElements { get; set; }

        [JsonProperty("totalErrors")]
        public int TotalErrors { get; set; }

        [JsonProperty("totalSurface")]
        public double TotalSurface { get; set; }

        [JsonProperty("totalVolume")]
        public double TotalVolume { get; set; }

        [JsonProperty("qualityScore")]
        public double QualityScore { get; set; }

        /// <summary>
        /// Starts empty rather than null, so callers can add stats without a null check.
        /// </summary>
        [JsonProperty("categoryStats")]
        public List<CategoryStat> CategoryStats { get; set; } = new List<CategoryStat>();
    }

    /// <summary>
    /// Statistiques par catégorie pour un snapshot.
    /// </summary>
    public class CategoryStat
    {
        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("area")]
        public double Area { get; set; }

        [JsonProperty("volume")]
        public double Volume { get; set; }

        [JsonProperty("errors")]
        public int Errors { get; set; }

        [JsonProperty("errorRate")]
        public double ErrorRate { get; set; }
    }
}
