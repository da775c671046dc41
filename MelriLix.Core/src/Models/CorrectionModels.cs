/*
 * Defines JSON records for correction guidance: a suggestion per check with affected element ids
 * and priority, a script whose content targets listed elements and checks, and a per-domain
 * rollup. Every property carries an explicit camelCase name through Newtonsoft attributes.
 * Renaming a C# property therefore leaves the wire format unchanged, while editing an attribute
 * changes it. List properties start as empty lists, so a fresh instance serializes them as []
 * rather than null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelriLix.Core.Models
{
    public class CorrectionSuggestion
    {
        [JsonProperty("suggestionId")] public string SuggestionId { get; set; }
        [JsonProperty("checkId")] public string CheckId { get; set; }
        [JsonProperty("domain")] public string Domain { get; set; }
        [JsonProperty("severity")] public string Severity { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        /// <summary>
        /// AffectedCount is set on its own and is not derived from AffectedElementIds here, so the
        /// two can differ unless the producer keeps them in step.
        /// </summary>
        [JsonProperty("affectedCount")] public int AffectedCount { get; set; }
        [JsonProperty("affectedElementIds")] public List<string> AffectedElementIds { get; set; } = new List<string>();
        [JsonProperty("isScriptable")] public bool IsScriptable { get; set; }
        [JsonProperty("scriptId")] public string ScriptId { get; set; }
        [JsonProperty("estimatedScoreGain")] public double EstimatedScoreGain { get; set; }
        [JsonProperty("priority")] public int Priority { get; set; }
        [JsonProperty("correctionType")] public string CorrectionType { get; set; }
        [JsonProperty("manualSteps")] public List<string> ManualSteps { get; set; } = new List<string>();
    }

    public class CorrectionScript
    {
        [JsonProperty("scriptId")] public string ScriptId { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("scriptFormat")] public string ScriptFormat { get; set; }
        [JsonProperty("language")] public string Language { get; set; }
        [JsonProperty("content")] public string Content { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("targetElementCount")] public int TargetElementCount { get; set; }
        [JsonProperty("fileExtension")] public string FileExtension { get; set; }
        [JsonProperty("associatedCheckIds")] public List<string> AssociatedCheckIds { get; set; } = new List<string>();
        /// <summary>
        /// TargetElementIds is a list and TargetElementCount is a separate int, and no code here
        /// keeps them equal.
        /// </summary>
        [JsonProperty("targetElementIds")] public List<string> TargetElementIds { get; set; } = new List<string>();
        [JsonProperty("warnings")] public List<string> Warnings { get; set; } = new List<string>();
    }

    public class CorrectionDomainSummary
    {
        [JsonProperty("domain")] public string Domain { get; set; }
        [JsonProperty("suggestionCount")] public int SuggestionCount { get; set; }
        [JsonProperty("affectedElements")] public int AffectedElements { get; set; }
        [JsonProperty("scriptableCount")] public int ScriptableCount { get; set; }
        [JsonProperty("estimatedScoreGain")] public double EstimatedScoreGain { get; set; }
    }
}
