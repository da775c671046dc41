/*
 * Wire models for a server compute round trip and its results: a ComputeRunRequest carries
 * license, machine, operation, nonce and an extension-specific JSON payload, and a
 * ComputeRunResult returns result JSON with a nonce and issue time that an HMAC signature covers
 * through BuildSignaturePayload. The statistics and query-filter classes fix camelCase
 * JsonProperty names for the extension's JSON. ModelHealthDashboard, with its nested score, issue,
 * trend, alert and metric types, describes an aggregated model health report. Apart from the
 * signature payload and hash helpers, the classes only hold data.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace MelriLix.Core.Models
{
    // ═══════════════════════════════════════════════════════════════
    // REQUESTS — Payloads envoyés AU serveur
    // ═══════════════════════════════════════════════════════════════

    public class ComputeRunRequest
    {
        /// <summary>
        /// These members carry no JsonProperty attributes, so their JSON names follow the
        /// serializer's settings rather than fixed names as in the statistics classes below.
        /// </summary>
        public string LicenseKey { get; set; }
        public string MachineId { get; set; }
        public string Operation { get; set; }       // ex: "samples.graphExample"
        /// <summary>
        /// Set by the caller; ComputeRunResult.Nonce is the field that echoes it back, and that
        /// field is part of the signed payload.
        /// </summary>
        public string Nonce { get; set; }           // Anti‑replay (appelant)
        public DateTime RequestTime { get; set; }
        public string FeatureToken { get; set; }    // Ex: "qty_v1"
        /// <summary>
        /// A JSON document carried as a string, so this request type stays the same whatever the
        /// payload holds; its content is opaque to this class.
        /// </summary>
        public string InputJson { get; set; }       // Données spécifiques à l'extension
    }

    // ═══════════════════════════════════════════════════════════════
    // MODELES SPÉCIFIQUES — Extension QTY_V1
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// Statistiques quantitatives du modèle (Demande extension).
    /// </summary>
    public class DataStatisticsReport
    {
        /// <summary>
        /// JsonProperty pins the camelCase names, so renaming a C# property does not change the
        /// JSON contract.
        /// </summary>
        [JsonProperty("totalElements")] public int TotalElements { get; set; }
        [JsonProperty("totalCategories")] public int TotalCategories { get; set; }
        [JsonProperty("totalLevels")] public int TotalLevels { get; set; }
        /// <summary>
        /// The three lists start empty, so a freshly built report serializes them as empty arrays
        /// rather than null.
        /// </summary>
        [JsonProperty("byCategory")] public System.Collections.Generic.List<CategoryStatistic> ByCategory { get; set; } = new System.Collections.Generic.List<CategoryStatistic>();
        [JsonProperty("byLevel")] public System.Collections.Generic.List<LevelStatistic> ByLevel { get; set; } = new System.Collections.Generic.List<LevelStatistic>();
        [JsonProperty("byMaterial")] public System.Collections.Generic.List<MaterialStatistic> ByMaterial { get; set; } = new System.Collections.Generic.List<MaterialStatistic>();
    }

    /// <summary>
    /// Filtre de requête structurée (Demande extension).
    /// </summary>
    public class ElementQueryFilter
    {
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("level")] public string Level { get; set; }
        [JsonProperty("family")] public string Family { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("material")] public string Material { get; set; }
        [JsonProperty("hasParameter")] public string HasParameter { get; set; }
        /// <summary>
        /// Nullable, so a missing bound stays distinct from a bound of zero.
        /// </summary>
        [JsonProperty("minValue")] public double? MinValue { get; set; }
        [JsonProperty("maxValue")] public double? MaxValue { get; set; }
        /// <summary>
        /// A plain int, so when the JSON omits maxResults it deserializes as 0.
        /// </summary>
        [JsonProperty("maxResults")] public int MaxResults { get; set; }
    }

    public class CategoryStatistic
    {
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("count")] public int Count { get; set; }
        [JsonProperty("percentage")] public double Percentage { get; set; }
        [JsonProperty("totalArea")] public double TotalArea { get; set; }
        [JsonProperty("totalVolume")] public double TotalVolume { get; set; }
        [JsonProperty("totalLength")] public double TotalLength { get; set; }
        /// <summary>
        /// Nullable, unlike the totals above, so a category with no area values can carry null here
        /// instead of 0.
        /// </summary>
        [JsonProperty("minArea")] public double? MinArea { get; set; }
        [JsonProperty("maxArea")] public double? MaxArea { get; set; }
        [JsonProperty("avgArea")] public double? AvgArea { get; set; }
    }

    public class LevelStatistic
    {
        [JsonProperty("level")] public string Level { get; set; }
        [JsonProperty("count")] public int Count { get; set; }
        [JsonProperty("percentage")] public double Percentage { get; set; }
        [JsonProperty("categories")] public System.Collections.Generic.List<string> Categories { get; set; } = new System.Collections.Generic.List<string>();
    }

    public class MaterialStatistic
    {
        [JsonProperty("material")] public string Material { get; set; }
        [JsonProperty("count")] public int Count { get; set; }
        [JsonProperty("percentage")] public double Percentage { get; set; }
        [JsonProperty("totalVolume")] public double TotalVolume { get; set; }
        [JsonProperty("categories")] public System.Collections.Generic.List<string> Categories { get; set; } = new System.Collections.Generic.List<string>();
    }

    // ═══════════════════════════════════════════════════════════════
    // REPONSES — Résultats retournés PAR le serveur
    // ═══════════════════════════════════════════════════════════════

    public class ComputeRunResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        /// <summary>Opération exécutée (ex: "qty.aggregate").</summary>
        public string Operation { get; set; }

        /// <summary>Nonce transporté (doit être renvoyé ici pour anti-replay).</summary>
        public string Nonce { get; set; }

        /// <summary>Heure d'émission par le serveur.</summary>
        public DateTime IssuedAt { get; set; }

        /// <summary>Résultat JSON spécifique à l'extension.</summary>
        public string ResultJson { get; set; }

        /// <summary>Signature HMAC du résultat.</summary>
        public string Signature { get; set; }

        // ── Champs Internes pour la vérification canonique (v2) ──
        // Preservent le format brut de l'horodatage pour garantir que la signature sera toujours identique
        // quelle que soit la version de Newtonsoft entre le Serveur et le Plugin.
        [JsonIgnore]
        public string IssuedAtRaw { get; set; }

        /// <summary>
        /// Construit la payload canonique pour la vérification HMAC.
        /// Format : Operation | Nonce | IssuedAt | SHA256Base64(ResultJson)
        /// </summary>
        public string BuildSignaturePayload(string issuedAt)
        {
            // Interpolation turns a null Operation, Nonce or issuedAt into empty text. For
            // example, Operation "qty.aggregate", Nonce "abc" and issuedAt "T" give
            // "qty.aggregate|abc|T|" followed by the 44-character Base64 hash. The timestamp comes
            // from the parameter, not from IssuedAt, so signer and verifier must pass exactly the
            // same text.
            return $"{Operation}|{Nonce}|{issuedAt}|{ComputeResultHash(ResultJson)}";
        }

        /// <summary>SHA256 du JSON résultat → Base64.</summary>
        public static string ComputeResultHash(string resultJson)
        {
            // A new SHA256 instance is made on each call and disposed by the using block, so this
            // static method shares no hasher state between callers.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // A null ResultJson is hashed as an empty string, so null and "" give the same
                // hash. The text is UTF-8 encoded, so any change in characters, whitespace or key
                // order changes the result.
                var bytes = System.Text.Encoding.UTF8.GetBytes(resultJson ?? "");
                // SHA-256 yields 32 bytes, which Base64 renders as 44 characters ending in one "="
                // pad.
                return Convert.ToBase64String(sha.ComputeHash(bytes));
            }
        }
    }
    /// <summary>
    /// Rapport complet de santé du modèle.
    /// Agrège tous les résultats de validation en un score unique.
    /// </summary>
    public class ModelHealthDashboard
    {
        [JsonProperty("modelPath")]
        public string ModelPath { get; set; }
        /// <summary>
        /// Defaults to DateTime.Now, the local clock at construction, unless it is overwritten.
        /// </summary>
        [JsonProperty("generatedAt")]
        public DateTime GeneratedAt { get; set; } = DateTime.Now;
        [JsonProperty("totalElements")]
        public int TotalElements { get; set; }

        // ── Score Global ─────────────────────────────────────────
        [JsonProperty("globalScore")]
        public double GlobalScore { get; set; }
        /// <summary>
        /// Label and colour are stored strings; nothing here derives them from GlobalScore, so
        /// whoever fills them must keep them in step.
        /// </summary>
        [JsonProperty("globalLabel")]
        public string GlobalLabel { get; set; }  // "Excellent", "Bon", "Correct", "Attention", "Critique"
        [JsonProperty("globalColor")]
        public string GlobalColor { get; set; }

        // ── Scores par domaine ───────────────────────────────────
        [JsonProperty("domainScores")]
        public System.Collections.Generic.List<DomainScore> DomainScores { get; set; } = new System.Collections.Generic.List<DomainScore>();

        // ── Problèmes prioritaires ───────────────────────────────
        [JsonProperty("topIssues")]
        public System.Collections.Generic.List<HealthIssue> TopIssues { get; set; } = new System.Collections.Generic.List<HealthIssue>();

        // ── Métriques de qualité ─────────────────────────────────
        [JsonProperty("recommendations")]
        public System.Collections.Generic.List<HealthRecommendation> Recommendations { get; set; } = new System.Collections.Generic.List<HealthRecommendation>();

        [JsonProperty("categoryHealth")]
        public System.Collections.Generic.List<CategoryHealth> CategoryHealth { get; set; } = new System.Collections.Generic.List<CategoryHealth>();

        /// <summary>
        /// GeometricQuality and DataQuality start as fresh metric objects, so they are never null
        /// on a new dashboard, unlike ScoreTrend, which stays null until set.
        /// </summary>
        [JsonProperty("geometricQuality")]
        public GeometricQualityMetrics GeometricQuality { get; set; } = new GeometricQualityMetrics();

        [JsonProperty("dataQuality")]
        public DataQualityMetrics DataQuality { get; set; } = new DataQualityMetrics();

        // ── Tendances et incidents ──────────────────────────────
        [JsonProperty("scoreTrend")]
        public ScoreTrend ScoreTrend { get; set; }

        /// <summary>
        /// Starts empty; each HealthAlert takes its own Timestamp from the local clock when it is
        /// constructed.
        /// </summary>
        [JsonProperty("alerts")]
        public System.Collections.Generic.List<HealthAlert> Alerts { get; set; } = new System.Collections.Generic.List<HealthAlert>();
    }

    /// <summary>
    /// Tendance d'évolution du score de santé du modèle.
    /// </summary>
    public class ScoreTrend
    {
        [JsonProperty("previousScore")]
        public double PreviousScore { get; set; }     // 0-100
        [JsonProperty("currentScore")]
        public double CurrentScore { get; set; }      // 0-100
        /// <summary>
        /// Stored as given rather than computed here; by the formula beside it, 65 then 72 gives 7,
        /// and a drop gives a negative value.
        /// </summary>
        [JsonProperty("delta")]
        public double Delta { get; set; }             // currentScore - previousScore
        /// <summary>
        /// Free text; nothing here enforces the three listed values or ties them to the sign of
        /// Delta.
        /// </summary>
        [JsonProperty("direction")]
        public string Direction { get; set; }         // "improving", "declining", "stable"
        [JsonProperty("previousDate")]
        public DateTime PreviousDate { get; set; }
        [JsonProperty("previousErrors")]
        public int PreviousErrors { get; set; }
        [JsonProperty("currentErrors")]
        public int CurrentErrors { get; set; }
        /// <summary>
        /// Works like Delta but for error counts: 12 errors before and 9 now gives -3, so a
        /// negative value means fewer errors.
        /// </summary>
        [JsonProperty("errorDelta")]
        public int ErrorDelta { get; set; }           // currentErrors - previousErrors
    }

    /// <summary>
    /// Alerte structurée pour incidents du modèle BIM.
    /// Format unifié pour toutes les sources d'alertes (validation, clashes, MEP, etc.).
    /// </summary>
    public class HealthAlert
    {
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; } = DateTime.Now;
        /// <summary>
        /// Severity is a free string, not an enum; the four listed values are a convention this
        /// type does not enforce.
        /// </summary>
        [JsonProperty("severity")]
        public string Severity { get; set; }          // "critical", "high", "medium", "low"
        [JsonProperty("title")]
        public string Title { get; set; }             // Titre court de l'alerte
        [JsonProperty("message")]
        public string Message { get; set; }           // Message détaillé
    }

    public class DomainScore
    {
        [JsonProperty("domain")]
        public string Domain { get; set; }        // ex: "Data Quality", "Geometric Quality", "IFC Validation", etc.
        [JsonProperty("score")]
        public double Score { get; set; }           // 0-100
        [JsonProperty("label")]
        public string Label { get; set; }
        [JsonProperty("color")]
        public string Color { get; set; }
        /// <summary>
        /// Weight is stored per domain; nothing here normalizes the weights or computes GlobalScore
        /// from them.
        /// </summary>
        [JsonProperty("weight")]
        public double Weight { get; set; }          // Poids dans le score global
        [JsonProperty("issueCount")]
        public int IssueCount { get; set; }
    }

    public class HealthIssue
    {
        [JsonProperty("domain")]
        public string Domain { get; set; }
        [JsonProperty("severity")]
        public string Severity { get; set; }        // "critical", "high", "medium", "low"
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("affectedCount")]
        public int AffectedCount { get; set; }
        [JsonProperty("impactDescription")]
        public string ImpactDescription { get; set; } // ex: "+5% sur score global"
    }

    public class HealthRecommendation
    {
        /// <summary>
        /// An int with no ordering defined here; whether a lower number means more urgent is left
        /// to the code that fills and sorts these.
        /// </summary>
        [JsonProperty("priority")]
        public int Priority { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("estimatedImpact")]
        public string EstimatedImpact { get; set; }  // ex: "+10% compliance"
        [JsonProperty("domain")]
        public string Domain { get; set; }
    }

    public class DataQualityMetrics
    {
        [JsonProperty("totalElements")]
        public int TotalElements { get; set; }
        [JsonProperty("totalRequiredFields")]
        public int TotalRequiredFields { get; set; }
        [JsonProperty("filledRequiredFields")]
        public int FilledRequiredFields { get; set; }
        /// <summary>
        /// Counts and their rates sit side by side; this class does not compute the rate from
        /// FilledRequiredFields and TotalRequiredFields, so writers must keep them consistent.
        /// </summary>
        [JsonProperty("fieldCompletionRate")]
        public double FieldCompletionRate { get; set; }
        [JsonProperty("elementsWithoutMaterial")]
        public int ElementsWithoutMaterial { get; set; }
        [JsonProperty("totalEirChecks")]
        public int TotalEirChecks { get; set; }
        [JsonProperty("passedEirChecks")]
        public int PassedEirChecks { get; set; }
        [JsonProperty("eirComplianceRate")]
        public double EirComplianceRate { get; set; }
        [JsonProperty("classifiedElementCount")]
        public int ClassifiedElementCount { get; set; }
        [JsonProperty("classificationRate")]
        public double ClassificationRate { get; set; }
    }

    public class GeometricQualityMetrics
    {
        [JsonProperty("totalGeometricElements")]
        public int TotalGeometricElements { get; set; }
        [JsonProperty("validGeometricElements")]
        public int ValidGeometricElements { get; set; }
        /// <summary>
        /// Rates are stored separately from the counts they summarize and are not recomputed when a
        /// count changes.
        /// </summary>
        [JsonProperty("validObjectRate")]
        public double ValidObjectRate { get; set; }
        [JsonProperty("clashCount")]
        public int ClashCount { get; set; }
        [JsonProperty("criticalClashCount")]
        public int CriticalClashCount { get; set; }
        [JsonProperty("criticalClashRate")]
        public double CriticalClashRate { get; set; }
        [JsonProperty("duplicateCount")]
        public int DuplicateCount { get; set; }
        [JsonProperty("invalidGeometryCount")]
        public int InvalidGeometryCount { get; set; }
    }

    public class CategoryHealth
    {
        [JsonProperty("category")]
        public string Category { get; set; }
        [JsonProperty("elementCount")]
        public int ElementCount { get; set; }
        [JsonProperty("errorCount")]
        public int ErrorCount { get; set; }
        /// <summary>
        /// A per-category score on the same 0–100 scale as the domain scores, held as a double.
        /// </summary>
        [JsonProperty("healthScore")]
        public double HealthScore { get; set; }     // 0-100
        [JsonProperty("completenessRate")]
        public double CompletenessRate { get; set; }
    }
}
