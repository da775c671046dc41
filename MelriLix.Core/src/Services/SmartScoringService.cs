/*
 * Turns a list of BIM elements, plus optional rule and validation results, into a
 * SmartScoringReport of error patterns, parameter gaps, ranked recommendations, per-category
 * summaries and a 0–100 score. Analyze is the entry point and runs the steps in a fixed order: the
 * detectors fill ErrorPatterns, the gap scan supplies suggested values, and recommendations,
 * summaries and the score all read the finished pattern list. Every pattern has the same shape (a
 * ratio, a severity from the type weight table, at most 200 element ids), so later steps treat all
 * sources alike. The configuration tables are static; the only instance state is the injected
 * logger and license manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;
using MelriLix.Core.Helper;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Service d'intelligence artificielle pour détecter des patterns d'erreur
    /// dans un modèle BIM et recommander des corrections groupées.
    /// 
    /// Architecture :
    /// 1. Détection de patterns (clustering par famille/catégorie/paramètre)
    /// 2. Scoring prédictif (impact estimé sur le score qualité)
    /// 3. Recommandations actionnables (corrections batch)
    /// </summary>
    public class SmartScoringService : ISmartScoringService
    {
        /// <summary>
        /// Required: the constructor throws ArgumentNullException without it, and Analyze writes
        /// both its summary line and any caught exception through it.
        /// </summary>
        private readonly ILogger _logger;
        private readonly ILicenseManager _licenseManager;

        /// <summary>
        /// Taux minimal de murs d'enveloppe sans U-value valide pour signaler un pattern.
        /// </summary>
        private const double ThermalTransmittanceMissingThreshold = 0.3;

        /// <summary>
        /// Only the logger is checked here; a null license manager is accepted and stored as given.
        /// </summary>
        public SmartScoringService(ILogger logger, ILicenseManager licenseManager)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _licenseManager = licenseManager; // peut être null si pas dans le constructeur existant
        }

        #region Configuration — Paramètres critiques par catégorie

        /// <summary>
        /// Paramètres critiques par catégorie BIM.
        /// </summary>
        private static readonly Dictionary<string, List<string>> CriticalParameters =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
            {
                { "walls", new List<string>
                    { "FireRating", "Function", "IsExternal", "Thickness", "Material" } },
                { "doors", new List<string>
                    { "FireRating", "Width", "Height", "Frame Material" } },
                { "windows", new List<string>
                    { "Width", "Height", "SillHeight", "GlazingType" } },
                { "floors", new List<string>
                    { "Material", "Thickness" } },
                { "slabs", new List<string>
                    { "Material", "Thickness" } },
                { "columns", new List<string>
                    { "Material" } },
                { "beams", new List<string>
                    { "Material" } },
                { "roofs", new List<string>
                    { "Material", "Thickness" } },
                { "rooms", new List<string>
                    { "Name", "Number", "Department", "Area", "Volume" } },
                { "spaces", new List<string>
                    { "Name", "Number", "Area", "Volume" } },
                { "furniture", new List<string>
                    { "Width", "Depth", "Height", "Material" } },
                { "furniture systems", new List<string>
                    { "Width", "Depth", "Material" } },
                { "casework", new List<string>
                    { "Width", "Height", "Material" } },
                { "specialty equipment", new List<string>
                    { "Mark", "Model", "Manufacturer" } },
                { "stairs", new List<string>
                    { "Base Level", "Top Level", "Width", "Actual Tread Depth", "Actual Riser Height" } },
                { "ramps", new List<string>
                    { "Width", "Base Level", "Top Level", "Maximum Incline Length" } },
                { "railings", new List<string>
                    { "Base Level" } },
                { "topography", new List<string>
                    { "Material" } },
                { "parking", new List<string>
                    { "Width", "Length", "Accessible" } },
                { "site", new List<string>
                    { "Phase Created" } },
                { "ceilings", new List<string>
                    { "Material", "Thickness", "Height Offset From Level" } },
                { "curtain walls", new List<string>
                    { "Function", "Automatically Embed", "Material" } }
            };

        /// <summary>
        /// Poids d'impact estimé sur le score par type de pattern.
        /// Plus un pattern est fréquent et impactant, plus il pèse dans le score IA.
        /// </summary>
        private static readonly Dictionary<string, double> PatternTypeWeights =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                { "MissingParameter", 0.8 },   // Très fréquent et impactant
                { "OutOfRange", 0.9 },          // Résultat de réglementation
                { "Geometry", 1.0 },             // Problème structurel critique
                { "Duplicate", 0.7 },            // Risque métier
                { "Classification", 0.6 },       // Impact IFC
                { "Naming", 0.4 }                // Cosmétique mais indicatif
            };

        /// <summary>
        /// Poids par criticité par niveau (l'impact d'une erreur n'est pas uniforme
        /// sur tous les niveaux du bâtiment).
        /// </summary>
        private static readonly Dictionary<string, double> LevelImpactWeights =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                { "R-", 1.5 },       // Sous-sol : impact maximal (structure, stabilité)
                { "R+0", 1.4 },      // RDC : porteur accessible
                { "RDC", 1.4 },
                { "R+1", 1.2 },
                { "R+2", 1.0 },
                { "R+3", 0.9 },
                { "R+4", 0.8 },
                { "Toit", 0.8 },
                { "Toiture", 0.8 },
            };

        #endregion

        #region Public Methods

        /// <summary>
        /// Analyse un modèle pour détecter des patterns d'erreur et générer des recommandations.
        /// Appelé depuis le ViewModel AVANT le scoring standard pour enrichir les résultats.
        /// </summary>
        public SmartScoringReport Analyze(
            List<BimElement> elements,
            List<RuleResult> ruleResults,
            ValidationReport validationReport,
            string modelPath)
        {
            // Created before any check so that the empty-input path, the normal path and the error
            // path all return the same object, which may be only partly filled.
            var report = new SmartScoringReport();

            // With no elements there is nothing to score. The report gets a flat 100 with the same
            // label and colour that ComputeSmartScore gives to scores of 90 and above, and no
            // detector runs.
            if (elements == null || elements.Count == 0)
            {
                report.SmartScore = 100;
                report.SmartScoreLabel = "Excellent";
                report.SmartScoreColor = "#FF0E925E";
                return report;
            }

            // Every step below shares one try block. If a step throws, results already stored stay
            // in the report (for example patterns added by earlier detectors), but the score is
            // forced to 0.
            try
            {
                // 1. Détection de patterns par famille/catégorie/paramètre
                var patterns = DetectMissingParameterPatterns(elements);
                // Missing-parameter patterns come first and cover only categories listed in
                // CriticalParameters; an element whose category is not a key there is never
                // checked for missing values.
                report.ErrorPatterns.AddRange(patterns);

                // 1b. Completude thermique enveloppe : U-value (ThermalTransmittance) exploitable
                // via le helper central partage. Absence systematique = Ubat RE2020 impossible.
                var thermalPattern = DetectThermalTransmittanceCompleteness(elements);
                // The thermal check returns null when there is no envelope wall or when fewer than
                // 30% of them lack a usable U-value, so only a real pattern is added.
                if (thermalPattern != null) report.ErrorPatterns.Add(thermalPattern);

                // 2. Détection de patterns par résultats de règles
                if (ruleResults != null && ruleResults.Count > 0)
                {
                    // Only rules that failed and list failed element ids can produce patterns;
                    // without rule results this detector is skipped entirely.
                    var rulePatterns = DetectRuleErrorPatterns(elements, ruleResults);
                    report.ErrorPatterns.AddRange(rulePatterns);
                }

                // 3. Détection de patterns depuis les résultats de validation
                if (validationReport != null)
                {
                    // A null validation report skips this detector; a report whose Checks list is
                    // null yields an empty list.
                    var validationPatterns = DetectValidationPatterns(elements, validationReport);
                    report.ErrorPatterns.AddRange(validationPatterns);
                }

                // 4. Analyse des lacunes de paramètres (Parameter Gaps)
                report.ParameterGaps = DetectParameterGaps(elements);

                // 5. Génération de recommandations intelligentes
                report.SmartRecommendations = GenerateSmartRecommendations(
                    elements, report.ErrorPatterns, report.ParameterGaps);

                // 6. Résumé par catégorie
                report.CategorySummaries = BuildCategorySummaries(elements, report.ErrorPatterns);

                // 7. Calcul du score intelligent
                ComputeSmartScore(report, elements);

                // Métriques additionnelles
                report.EstimatedTimeSavedMinutes = EstimateTimeSaved(
                    report.SmartRecommendations);
                // Counts every pattern, so family-, type-, rule- and validation-level patterns
                // that concern the same elements each add one.
                report.TotalPatterns = report.ErrorPatterns.Count;
                // Distinct ids across all patterns, case-insensitive: an element in three patterns
                // counts once. Each pattern keeps at most 200 ids, so this can be lower than the
                // sum of AffectedCount values; one pattern of 710 walls contributes only 200.
                report.TotalAffectedElements = report.ErrorPatterns
                    .SelectMany(p => p.AffectedElementIds)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();

                // The log line reads the score, label and recommendation count computed above, so
                // it has to stay after ComputeSmartScore and the recommendation step.
                _logger.Info(
                    $"Scoring IA : {report.TotalPatterns} pattern(s), " +
                    $"{report.SmartRecommendations.Count} recommandation(s), " +
                    $"score={report.SmartScore:F1}/100 ({report.SmartScoreLabel})");
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the caller always receives a report
                // rather than an exception.
                _logger.Error("Erreur scoring IA : " + ex.Message, ex);
                // Ne pas faire planter l'analyse — retourner un rapport partiel
                report.SmartScore = 0;
                // Score 0 with the label "Erreur" marks a failed analysis. It uses the same red as
                // the "Critique" band, so only the label tells a failure from a very poor model.
                report.SmartScoreLabel = "Erreur";
                report.SmartScoreColor = "#FFD13340";
            }

            return report;
        }

        #endregion

        #region Pattern Detection

        /// <summary>
        /// Détecte les patterns de paramètres manquants systémiques.
        /// Regroupe par catégorie + famille + paramètre pour produire des patterns ciblés.
        /// 
        /// Exemple : 710 murs sans Fire Rating → Pattern "MissingParameter_walls_FireRating"
        /// avec AffectedCount=710, AffectedRatio=100%, sévérité=1.0
        /// </summary>
        private List<ErrorPattern> DetectMissingParameterPatterns(List<BimElement> elements)
        {
            // Elements with a null or empty Category are left out. Categories are grouped
            // case-insensitively, so "Walls" and "walls" form one group whose key is the spelling
            // of the first element seen.
            var patterns = new List<ErrorPattern>();

            // Grouper par catégorie
            var grouped = elements
                .Where(e => !string.IsNullOrEmpty(e.Category))
                .GroupBy(e => e.Category, StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var categoryGroup in grouped)
            {
                // The group key, as first spelled in the input, is what CriticalParameters is
                // looked up with and what appears in PatternId and Description.
                string category = categoryGroup.Key;
                var categoryElements = categoryGroup.ToList();

                // Récupérer les paramètres critiques pour cette catégorie
                if (!CriticalParameters.TryGetValue(category, out var criticalParams))
                    continue;

                // Each critical parameter is checked on its own, so one element missing two
                // parameters appears in two patterns; ComputeSmartScore later keeps only the
                // largest penalty per element.
                foreach (var param in criticalParams)
                {
                    // Compter les éléments SANS ce paramètre
                    var missingElements = new List<BimElement>();
                    var presentElements = new List<BimElement>();

                    foreach (var elem in categoryElements)
                    {
                        // HasParameterValue looks first in the Parameters dictionary and then at a
                        // public property of the same name; the placeholders "_" and "N/A" count
                        // as missing.
                        if (HasParameterValue(elem, param))
                            presentElements.Add(elem);
                        else
                            missingElements.Add(elem);
                    }

                    // A parameter filled on every element of the category produces no pattern at
                    // all.
                    if (missingElements.Count == 0) continue;

                    // Ratio over the whole category, e.g. 30 of 120 doors without Width gives
                    // 0.25. The next test drops only cases that are both rare and small: 3 of 50
                    // (6%) is dropped, 6 of 100 (6%) is kept because it reaches 5 elements, 2 of
                    // 10 (20%) is kept because it reaches 10%.
                    double missingRatio = (double)missingElements.Count / categoryElements.Count;

                    // Ne reporter que si le taux d'absence est significatif
                    if (missingRatio < 0.10 && missingElements.Count < 5) continue;

                    // Analyser les familles majoritaires dans les éléments manquants
                    var familyPatterns = AnalyzeByFamily(
                        missingElements, categoryElements, category, param);

                    // When AnalyzeByFamily returns at least one family or type pattern, only those
                    // are kept and no category-level pattern is built. Missing elements in
                    // families that fail its thresholds (fewer than 3 members, under 50% missing,
                    // or no Family at all) are then not reported for this parameter.
                    if (familyPatterns.Count > 0)
                    {
                        // Patterns ciblés par famille — plus actionnable
                        patterns.AddRange(familyPatterns);
                    }
                    else
                    {
                        // Pattern catégorie-level — moins ciblé mais toujours utile
                        var pattern = new ErrorPattern
                        {
                            PatternId = $"MISS_{category}_{param}",
                            PatternType = "MissingParameter",
                            Category = category,
                            Parameter = param,
                            AffectedCount = missingElements.Count,
                            TotalInScope = categoryElements.Count,
                            AffectedRatio = Math.Round(missingRatio, 3),
                            Severity = ComputePatternSeverity(missingRatio, "MissingParameter"),
                            Description = $"{missingElements.Count}/{categoryElements.Count} {category} " +
                                $"({missingRatio:P0}) n'ont pas le paramètre \"{param}\" renseigné",
                            AffectedElementIds = missingElements
                                .Take(200)
                                .Select(e => e.Id)
                                .Where(id => !string.IsNullOrEmpty(id))
                                .ToList()
                        };
                        // The category-level id has the form MISS_category_parameter, the same
                        // form GenerateSmartRecommendations rebuilds from a gap to decide whether
                        // that gap is already covered.
                        pattern.SourceCheckId = "PARAM_" + category.ToUpper();
                        // AffectedElementIds holds the non-empty ids among the first 200 missing
                        // elements, while AffectedCount keeps the full number, so the two can
                        // differ on large categories.
                        patterns.Add(pattern);
                    }
                }
            }

            return patterns;
        }

        /// <summary>
        /// Sous-analyse d'un pattern de paramètre manquant par famille/type.
        /// Permet de proposer une correction ciblée par type d'élément.
        /// </summary>
        private List<ErrorPattern> AnalyzeByFamily(
            List<BimElement> missingElements,
            List<BimElement> allCategoryElements,
            string category,
            string parameter)
        {
            // Works only on elements already known to miss the parameter; allCategoryElements is
            // used to count how many members each family and type has in total, so ratios here are
            // per family or per type, not per category.
            var patterns = new List<ErrorPattern>();

            // Grouper les éléments manquants par famille
            var familyGroups = missingElements
                .Where(e => !string.IsNullOrWhiteSpace(e.Family))
                .GroupBy(e => e.Family, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Elements with a blank Family are not grouped here, and family names are compared
            // case-insensitively both for grouping and for counting the family's total.
            foreach (var famGroup in familyGroups)
            {
                string familyName = famGroup.Key;
                var famElements = famGroup.ToList();

                // Trouver le total de cette famille dans la catégorie
                int totalFamElements = allCategoryElements.Count(
                    e => string.Equals(e.Family, familyName, StringComparison.OrdinalIgnoreCase));

                // A family needs at least 3 members in the category, with or without the
                // parameter, before it can yield any pattern.
                if (totalFamElements < 3) continue; // Minimum pour un pattern pertinent

                // E.g. a family of 10 walls with 6 missing gives 0.6, which passes the 50% test
                // below; 4 missing of 10 gives 0.4 and the family is skipped.
                double famMissingRatio = (double)famElements.Count / totalFamElements;

                // Un pattern famille n'a de sens que si >50% des éléments manquent le paramètre
                if (famMissingRatio < 0.50) continue;

                // Analyser par type si le Name du type est disponible
                var typeGroups = famElements
                    .Where(e => !string.IsNullOrWhiteSpace(e.Type))
                    .GroupBy(e => e.Type, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Set as soon as one type of this family reaches 70%. If any type does, the
                // family-level pattern is skipped, even when other types of the same family also
                // miss the parameter.
                bool generatedTypePattern = false;

                foreach (var typeGroup in typeGroups)
                {
                    string typeName = typeGroup.Key;
                    var typeElements = typeGroup.ToList();

                    // Total for this family-and-type pair over the whole category, with both names
                    // compared case-insensitively.
                    int totalTypeElements = allCategoryElements.Count(
                        e => string.Equals(e.Family, familyName, StringComparison.OrdinalIgnoreCase) &&
                             string.Equals(e.Type, typeName, StringComparison.OrdinalIgnoreCase));

                    // A type with a single member in the category never gets its own pattern.
                    if (totalTypeElements < 2) continue;

                    double typeMissingRatio = (double)typeElements.Count / totalTypeElements;

                    // Example: a family of 10 with 6 missing. Type A has 4 members with 3 missing
                    // (75%) and gets a type pattern; type B has 6 members with 3 missing (50%) and
                    // gets none. Because type A succeeded, no family pattern is built, so type B's
                    // 3 elements stay unreported.
                    if (typeMissingRatio >= 0.70) // 70%+ sur ce type → pattern solide
                    {
                        // Family and type names pass through SanitizeId, so spaces, colons and
                        // slashes become underscores in the id and long names are cut to 30
                        // characters.
                        var pattern = new ErrorPattern
                        {
                            PatternId = $"MISS_{category}_{SanitizeId(familyName)}_{SanitizeId(typeName)}_{parameter}",
                            PatternType = "MissingParameter",
                            Category = category,
                            Family = familyName,
                            TypeName = typeName,
                            Parameter = parameter,
                            AffectedCount = typeElements.Count,
                            TotalInScope = totalTypeElements,
                            AffectedRatio = Math.Round(typeMissingRatio, 3),
                            Severity = ComputePatternSeverity(typeMissingRatio, "MissingParameter"),
                            Description = $"{typeElements.Count}/{totalTypeElements} {category} de type " +
                                $"\"{familyName} : {typeName}\" ({typeMissingRatio:P0}) " +
                                $"n'ont pas \"{parameter}\" renseigné",
                            AffectedElementIds = typeElements
                                .Take(200)
                                .Select(e => e.Id)
                                .Where(id => !string.IsNullOrEmpty(id))
                                .ToList()
                        };
                        pattern.SourceCheckId = "PARAM_" + category.ToUpper();
                        patterns.Add(pattern);
                        generatedTypePattern = true;
                    }
                }

                // Si pas de pattern par type, créer un pattern famille-level
                if (!generatedTypePattern)
                {
                    // Reached when the family has no element with a Type, or when none of its
                    // types has at least 2 members and 70% missing; the pattern then covers every
                    // missing element of the family.
                    var pattern = new ErrorPattern
                    {
                        PatternId = $"MISS_{category}_{SanitizeId(familyName)}_{parameter}",
                        PatternType = "MissingParameter",
                        Category = category,
                        Family = familyName,
                        Parameter = parameter,
                        AffectedCount = famElements.Count,
                        TotalInScope = totalFamElements,
                        AffectedRatio = Math.Round(famMissingRatio, 3),
                        Severity = ComputePatternSeverity(famMissingRatio, "MissingParameter"),
                        Description = $"{famElements.Count}/{totalFamElements} {category} " +
                            $"de famille \"{familyName}\" ({famMissingRatio:P0}) " +
                            $"n'ont pas \"{parameter}\" renseigné",
                        AffectedElementIds = famElements
                            .Take(200)
                            .Select(e => e.Id)
                            .Where(id => !string.IsNullOrEmpty(id))
                            .ToList()
                    };
                    pattern.SourceCheckId = "PARAM_" + category.ToUpper();
                    patterns.Add(pattern);
                }
            }

            return patterns;
        }

        /// <summary>
        /// Détecte l'absence systématique de U-value exploitable (ThermalTransmittance)
        /// sur les murs d'enveloppe.
        /// </summary>
        private static ErrorPattern DetectThermalTransmittanceCompleteness(List<BimElement> elements)
        {
            // Only elements whose category is "walls", in any case, and that the shared geometry
            // helper classes as envelope walls are in scope; other walls and categories never
            // affect this pattern.
            var envelopeWalls = elements
                .Where(e => string.Equals(e.Category, "walls", StringComparison.OrdinalIgnoreCase) &&
                            BimGeometryHelper.IsEnvelopeWall(e))
                .ToList();

            // With no envelope wall there is no ratio to compute, so the method returns no pattern
            // before the division below.
            if (envelopeWalls.Count == 0) return null;

            var missingWalls = new List<BimElement>();
            foreach (var wall in envelopeWalls)
            {
                // A wall counts as missing when the helper returns no value or flags the value it
                // found as non-physical through the out parameter.
                var uValue = BimGeometryHelper.GetUValue(wall, out bool isNonPhysical);
                if (!uValue.HasValue || isNonPhysical)
                    missingWalls.Add(wall);
            }

            double missingRatio = (double)missingWalls.Count / envelopeWalls.Count;
            // Example: 10 envelope walls with 3 missing gives 0.3, which is not below the
            // threshold, so the pattern is reported with severity 0.3 × 0.8 = 0.24. With 2 missing
            // (0.2) the method returns null.
            if (missingRatio < ThermalTransmittanceMissingThreshold) return null;

            // ThermalTransmittance is not in CriticalParameters, so no ParameterGap exists for it.
            // A recommendation built from this pattern therefore asks InferDefaultValue for a
            // suggestion, which returns null for this parameter.
            return new ErrorPattern
            {
                PatternId = "MISS_walls_ThermalTransmittance",
                PatternType = "MissingParameter",
                Category = "walls",
                Parameter = "ThermalTransmittance",
                AffectedCount = missingWalls.Count,
                TotalInScope = envelopeWalls.Count,
                AffectedRatio = Math.Round(missingRatio, 3),
                Severity = ComputePatternSeverity(missingRatio, "MissingParameter"),
                Description = $"{missingWalls.Count}/{envelopeWalls.Count} mur(s) d'enveloppe ({missingRatio:P0}) " +
                    "sans U-value valide (ThermalTransmittance absent ou non physique) — calcul Ubât RE2020 incomplet",
                AffectedElementIds = missingWalls
                    .Take(200)
                    .Select(e => e.Id)
                    .Where(id => !string.IsNullOrEmpty(id))
                    .ToList(),
                SourceCheckId = "PARAM_WALLS"
            };
        }

        /// <summary>
        /// Détecte les patterns depuis les résultats de règles validées.
        /// Utilise RuleResult.FailedElementIds pour les règles qui identifient clairement les éléments en échec.
        /// </summary>
        private List<ErrorPattern> DetectRuleErrorPatterns(
            List<BimElement> elements,
            List<RuleResult> ruleResults)
        {
            // Turns each failed rule into one pattern per category of the model elements it failed
            // on.
            var patterns = new List<ErrorPattern>();

            // Only invalid rules listing at least one failed element id are used; a failed rule
            // without ids contributes nothing here.
            foreach (var result in ruleResults.Where(r => !r.IsValid && r.FailedElementIds != null && r.FailedElementIds.Count > 0))
            {
                // Vérifier si l'élément correspond à un élément connu
                var failedSet = new HashSet<string>(
                    result.FailedElementIds, StringComparer.OrdinalIgnoreCase);

                // Trouver les catégories concernées par cette règle
                var affectedElements = elements
                    .Where(e => failedSet.Contains(e.Id ?? ""))
                    .ToList();

                // Failed ids are matched case-insensitively against element ids, and ids matching
                // no element are ignored. A rule needs at least 3 matched elements over all
                // categories together before any single category is examined.
                if (affectedElements.Count < 3) continue; // Pas assez d'impact

                // Grouper par catégorie
                var categoryGroups = affectedElements
                    .Where(e => !string.IsNullOrEmpty(e.Category))
                    .GroupBy(e => e.Category, StringComparer.OrdinalIgnoreCase);

                foreach (var catGroup in categoryGroups)
                {
                    string catName = catGroup.Key;
                    var catElements = catGroup.ToList();
                    // The denominator is the whole category in the model, not only the elements
                    // the rule applied to, so a rule aimed at a subset gets a smaller ratio.
                    int totalInCategory = elements.Count(e => string.Equals(
                        e.Category, catName, StringComparison.OrdinalIgnoreCase));

                    if (totalInCategory == 0) continue;

                    double ratio = (double)catElements.Count / totalInCategory;
                    // Same significance rule as for missing parameters: a category is skipped only
                    // when under 10% of it failed and fewer than 5 of its elements did.
                    if (ratio < 0.10 && catElements.Count < 5) continue;

                    // Déterminer le type de pattern depuis le résultat de règle
                    string patternType = "OutOfRange";
                    // A rule's Blocking severity maps to "Geometry", weight 1.0. Every other severity
                    // maps to "OutOfRange", weight 0.9.
                    if (result.Severity == SeverityLevel.Blocking)
                    {
                        patternType = "Geometry";
                    }

                    // These patterns are always OutOfRange or Geometry, so the recommendation
                    // builder uses Description, which carries the rule's message, rather than a
                    // suggested value. Severity is the ratio times 1.0 for Geometry or 0.9 for
                    // OutOfRange, e.g. 0.5 gives 0.5 or 0.45.
                    var pattern = new ErrorPattern
                    {
                        PatternId = $"RULE_{result.RuleId}_{catName}",
                        PatternType = patternType,
                        Category = catName,
                        Parameter = result.RuleId,
                        AffectedCount = catElements.Count,
                        TotalInScope = totalInCategory,
                        AffectedRatio = Math.Round(ratio, 3),
                        Severity = ComputePatternSeverity(ratio, patternType),
                        Description = $"Règle \"{result.RuleId}\" : {catElements.Count}/{totalInCategory} {catName} " +
                            $"({ratio:P0}) en échec — {result.Message}",
                        AffectedElementIds = catElements
                            .Take(200)
                            .Select(e => e.Id)
                            .Where(id => !string.IsNullOrEmpty(id))
                            .ToList()
                    };
                    pattern.SourceCheckId = "RULE_" + result.RuleId;
                    patterns.Add(pattern);
                }
            }

            return patterns;
        }

        /// <summary>
        /// Détecte les patterns depuis les détails de checks de validation.
        /// Exploite CheckDetail.Type pour regrouper par catégorie.
        /// </summary>
        private List<ErrorPattern> DetectValidationPatterns(
            List<BimElement> elements,
            ValidationReport validationReport)
        {
            // Unlike the rule detector, this one counts check details instead of matching them to
            // elements; a detail's Type is taken as its category name.
            var patterns = new List<ErrorPattern>();
            if (validationReport.Checks == null) return patterns;

            // Checks that passed, have no details, or have fewer than 3 details in total are
            // skipped.
            foreach (var check in validationReport.Checks
                .Where(c => !c.IsValid && c.Details != null && c.Details.Count >= 3))
            {
                // Grouper les détails par catégorie (CheckDetail.Type = category)
                var catGroups = check.Details
                    .Where(d => !string.IsNullOrEmpty(d.Type))
                    .GroupBy(d => d.Type, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                foreach (var catGroup in catGroups)
                {
                    string catName = catGroup.Key;
                    int catDetailCount = catGroup.Count();

                    // Each category group needs 3 details too, so a check with 3 details spread
                    // over three categories yields no pattern.
                    if (catDetailCount < 3) continue;

                    // Estimer le ratio par rapport au total de la catégorie
                    int catTotal = elements.Count(e => string.Equals(
                        e.Category, catName, StringComparison.OrdinalIgnoreCase));

                    // When no element of the model has this category, the detail count itself
                    // becomes the total, so the ratio is 1.0 and the severity equals the full type
                    // weight.
                    if (catTotal == 0) catTotal = catDetailCount; // Fallback

                    // Capped at 1.0 because details are not deduplicated: 12 details on 10 walls
                    // would otherwise give 1.2.
                    double ratio = Math.Min(1.0, (double)catDetailCount / catTotal);

                    // Déterminer le type de pattern depuis le check
                    string patternType = InferPatternTypeFromCheckId(check.CheckId);

                    // AffectedCount counts details, while AffectedElementIds holds distinct
                    // non-empty ids, so several details on one element raise the count but add one
                    // id. Ids are deduplicated before the 200 cap here, whereas the other
                    // detectors cap first. Parameter stays unset for these patterns.
                    var pattern = new ErrorPattern
                    {
                        PatternId = $"VAL_{check.CheckId}_{catName}",
                        PatternType = patternType,
                        Category = catName,
                        AffectedCount = catDetailCount,
                        TotalInScope = catTotal,
                        AffectedRatio = Math.Round(ratio, 3),
                        Severity = ComputePatternSeverity(ratio, patternType),
                        Description = $"Validation \"{check.CheckName}\" : {catDetailCount} {catName} " +
                            $"en échec — {check.Message}",
                        AffectedElementIds = catGroup
                            .Select(d => d.ElementId)
                            .Where(id => !string.IsNullOrEmpty(id))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Take(200)
                            .ToList(),
                        SourceCheckId = check.CheckId
                    };
                    patterns.Add(pattern);
                }
            }

            return patterns;
        }

        /// <summary>
        /// Détecte les lacunes de paramètres par catégorie.
        /// Contrairement aux patterns (qui regroupe par famille),
        /// cette méthode fournit une vue globale par couple catégorie/paramètre.
        /// </summary>
        private List<ParameterGap> DetectParameterGaps(List<BimElement> elements)
        {
            // Covers the same categories and critical parameters as
            // DetectMissingParameterPatterns, but reads values with GetParameterStringValue so
            // that it can also report the most common filled value.
            var gaps = new List<ParameterGap>();
            var grouped = elements
                .Where(e => !string.IsNullOrEmpty(e.Category))
                .GroupBy(e => e.Category, StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var categoryGroup in grouped)
            {
                string category = categoryGroup.Key;
                var categoryElements = categoryGroup.ToList();

                if (!CriticalParameters.TryGetValue(category, out var criticalParams))
                    continue;

                foreach (var param in criticalParams)
                {
                    var missingCount = 0;
                    var filledValues = new List<string>();

                    foreach (var elem in categoryElements)
                    {
                        // Null means missing, under the same rules as HasParameterValue:
                        // placeholders "_" and "N/A", blank strings and non-positive doubles all
                        // count as missing.
                        string value = GetParameterStringValue(elem, param);
                        if (value != null)
                            filledValues.Add(value);
                        else
                            missingCount++;
                    }

                    // A fully filled parameter produces no gap, so every gap has at least one
                    // missing element.
                    if (missingCount == 0) continue;

                    // A percentage on a 0–100 scale, unlike the 0–1 ratios stored in patterns;
                    // e.g. 4 missing of 10 rooms gives 40.
                    double missingPct = (double)missingCount / categoryElements.Count * 100;

                    // Trouver la valeur majoritaire parmi les renseignées
                    string majorityValue = null;
                    double majorityPct = 0;

                    if (filledValues.Count > 0)
                    {
                        // Values are grouped case-insensitively. OrderByDescending is stable and
                        // GroupBy keeps first-seen order, so on a tie the value met first in
                        // element order wins.
                        var valFreq = filledValues
                            .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
                            .OrderByDescending(g => g.Count())
                            .First();
                        majorityValue = valFreq.Key;
                        // Share among filled values only: with 6 filled values of which 4 are "A",
                        // MajorityValue is "A" and MajorityPercent is 66.7, which passes the 60
                        // threshold the recommendation builders use.
                        majorityPct = (double)valFreq.Count() / filledValues.Count * 100;
                    }

                    gaps.Add(new ParameterGap
                    {
                        Category = category,
                        Parameter = param,
                        MissingCount = missingCount,
                        TotalCount = categoryElements.Count,
                        MissingPercent = Math.Round(missingPct, 1),
                        MajorityValue = majorityValue,
                        MajorityPercent = Math.Round(majorityPct, 1)
                    });
                }
            }

            // Sorted by missing share, highest first; GenerateSmartRecommendations walks the gaps
            // in this order and pattern recommendations search it by category and parameter.
            return gaps.OrderByDescending(g => g.MissingPercent).ToList();
        }

        #endregion

        #region Recommendation Engine

        /// <summary>
        /// Génère des recommandations intelligentes à partir des patterns détectés.
        /// Chaque recommandation est actionnable, estimée, et batchable.
        /// </summary>
        private List<SmartRecommendation> GenerateSmartRecommendations(
            List<BimElement> elements,
            List<ErrorPattern> patterns,
            List<ParameterGap> gaps)
        {
            // Priority is also the running counter: it is given to each new recommendation and
            // increased only when one is added, so priorities are consecutive from 1.
            var recommendations = new List<SmartRecommendation>();
            int priority = 1;

            // 1. Recommandations depuis les patterns, triés par sévérité puis par nombre d'éléments
            var orderedPatterns = patterns
                .OrderByDescending(p => p.Severity)
                .ThenByDescending(p => p.AffectedCount)
                .ToList();

            // Sorting by severity and then affected count gives the 20 slots to the most severe
            // patterns; ties on both keep detector order (missing parameters, thermal, rules,
            // validation) because the sort is stable.
            foreach (var pattern in orderedPatterns)
            {
                // Patterns take priorities 1 to 20 at most; any pattern ranked lower gets no
                // recommendation.
                if (priority > 20) break; // Limiter à 20 recommandations

                var rec = BuildRecommendationFromPattern(pattern, elements, gaps, priority);
                if (rec != null)
                {
                    recommendations.Add(rec);
                    priority++;
                }
            }

            // 2. Recommandations depuis les lacunes de paramètres (gaps)
            //    qui ne sont pas déjà couvertes par des patterns
            var coveredParams = new HashSet<string>(
                recommendations.Where(r => r.SourcePatternIds != null)
                    .SelectMany(r => r.SourcePatternIds),
                StringComparer.OrdinalIgnoreCase);

            foreach (var gap in gaps)
            {
                // The gap loop stops once priority passes 25, so there are never more than 25
                // recommendations; fewer pattern recommendations leave more room, e.g. 8 pattern
                // recommendations allow up to 17 gap ones.
                if (priority > 25) break;
                // Gaps under 20% missing never produce a recommendation; since gaps arrive sorted
                // by percentage, every gap after the first such one is below it too.
                if (gap.MissingPercent < 20) continue; // Ignorer < 20%

                // Rebuilds the id that a category-level missing-parameter pattern for this
                // category and parameter would have.
                string syntheticId = $"MISS_{gap.Category}_{gap.Parameter}";
                // A gap is skipped only when a category-level pattern with exactly this id got a
                // recommendation. Family- and type-level pattern ids are longer, so a gap for the
                // same parameter still gets its own recommendation next to them.
                if (coveredParams.Contains(syntheticId)) continue;

                var rec = BuildRecommendationFromGap(gap, priority);
                if (rec != null)
                {
                    recommendations.Add(rec);
                    priority++;
                }
            }

            return recommendations;
        }

        /// <summary>
        /// Construit une recommandation à partir d'un pattern d'erreur.
        /// </summary>
        private SmartRecommendation BuildRecommendationFromPattern(
            ErrorPattern pattern,
            List<BimElement> elements,
            List<ParameterGap> gaps,
            int priority)
        {
            // Each branch of the switch below must set title, description and estimatedTime, which
            // have no initial value; suggestedValue and valueSource stay null outside the
            // missing-parameter branch.
            string title, description;
            string suggestedValue = null;
            string valueSource = null;
            var manualSteps = new List<string>();
            int estimatedTime;

            switch (pattern.PatternType)
            {
                // The gap is found by category and parameter only, so a family- or type-level
                // pattern borrows the majority value of the whole category, not of its own family.
                case "MissingParameter":
                    // Trouver la valeur suggérée depuis les gaps
                    var gap = gaps.FirstOrDefault(g =>
                        string.Equals(g.Category, pattern.Category, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(g.Parameter, pattern.Parameter, StringComparison.OrdinalIgnoreCase));
                    // A majority value is used only when it fills at least 60% of the filled
                    // elements: "EI60" on 7 of 10 filled walls (70%) is suggested, while 5 of 10
                    // falls back to InferDefaultValue.
                    if (gap != null && !string.IsNullOrEmpty(gap.MajorityValue) && gap.MajorityPercent >= 60)
                    {
                        suggestedValue = gap.MajorityValue;
                        valueSource = "MajorityValue";
                        title = $"Appliquer \"{pattern.Parameter}\" = \"{suggestedValue}\" aux {pattern.AffectedCount} {FormatCategory(pattern.Category)}";
                        description = $"{pattern.AffectedRatio:P0} des {FormatCategory(pattern.Category)}" +
                            (string.IsNullOrEmpty(pattern.Family) ? "" : $" (famille \"{pattern.Family}\")") +
                            (string.IsNullOrEmpty(pattern.TypeName) ? "" : $" type \"{pattern.TypeName}\"") +
                            $" n'ont pas \"{pattern.Parameter}\" renseigné. " +
                            $"La valeur \"{suggestedValue}\" est utilisée par {gap.MajorityPercent:F0}% " +
                            $"des éléments renseignés — appliquer cette valeur en batch corrigerait " +
                            $"{pattern.AffectedCount} élément(s).";
                    }
                    else
                    {
                        // Tenter de deviner la valeur par défaut
                        suggestedValue = InferDefaultValue(pattern.Category, pattern.Parameter, pattern.Family, elements);
                        // valueSource records where the suggestion came from; it is null when
                        // nothing could be inferred, and step 4 below then asks for a value
                        // without proposing one.
                        valueSource = suggestedValue != null ? "InferredFromType" : null;
                        title = $"Renseigner \"{pattern.Parameter}\" pour {pattern.AffectedCount} {FormatCategory(pattern.Category)}";
                        description = $"{pattern.AffectedRatio:P0} des {FormatCategory(pattern.Category)}" +
                            (string.IsNullOrEmpty(pattern.Family) ? "" : $" (famille \"{pattern.Family}\")") +
                            $" n'ont pas \"{pattern.Parameter}\" renseigné.";
                        if (suggestedValue != null)
                            description += $" Valeur suggérée : \"{suggestedValue}\" (inférée du type/famille).";
                    }
                    // The steps are plain text for the user with their numbers written into the
                    // strings, so inserting a step means renumbering the following ones by hand.
                    manualSteps.Add("1. Ouvrir le modèle dans Revit");
                    manualSteps.Add("2. Filtrer les " + FormatCategory(pattern.Category) +
                        " sans \"" + pattern.Parameter + "\"" +
                        (string.IsNullOrEmpty(pattern.Family) ? "" : " dans la famille \"" + pattern.Family + "\""));
                    manualSteps.Add($"3. Sélectionner les {pattern.AffectedCount} élément(s) concerné(s)");
                    if (suggestedValue != null)
                        manualSteps.Add("4. Dans les propriétés, renseigner \"" + pattern.Parameter +
                            "\" = \"" + suggestedValue + "\"");
                    else
                        manualSteps.Add("4. Dans les propriétés, renseigner \"" + pattern.Parameter +
                            "\" avec la valeur appropriée");
                    // Integer division: 50 elements give 10 minutes, 12 give 12 / 5 = 2, and any
                    // count under 15 ends at the 2-minute floor.
                    estimatedTime = Math.Max(2, pattern.AffectedCount / 5);
                    break;

                // The remaining types reuse the pattern's own Description, so a rule pattern shows
                // the rule's message; each type has its own steps and its own time formula.
                case "OutOfRange":
                    title = $"Corriger les valeurs hors plage pour {pattern.AffectedCount} {FormatCategory(pattern.Category)}";
                    description = pattern.Description;
                    manualSteps.Add("1. Ouvrir le modèle dans Revit");
                    manualSteps.Add($"2. Identifier les {pattern.AffectedCount} {FormatCategory(pattern.Category)} en erreur");
                    manualSteps.Add("3. Vérifier et corriger les valeurs hors plage");
                    // E.g. 30 elements give max(5, 30 / 3) = 10 minutes.
                    estimatedTime = Math.Max(5, pattern.AffectedCount / 3);
                    break;

                case "Geometry":
                    title = $"Corriger la géométrie de {pattern.AffectedCount} {FormatCategory(pattern.Category)}";
                    description = pattern.Description;
                    manualSteps.Add("1. Ouvrir le modèle dans Revit");
                    manualSteps.Add($"2. Utiliser la vue 3D pour localiser les {pattern.AffectedCount} éléments avec géométrie invalide");
                    manualSteps.Add("3. Vérifier les contraintes de niveau, les jonctions et les dimensions");
                    manualSteps.Add("4. Supprimer et recréer les éléments si nécessaire");
                    // Geometry is the only type whose estimate grows faster than the element
                    // count: 3 elements give max(10, 6) = 10 minutes, 20 give 40.
                    estimatedTime = Math.Max(10, pattern.AffectedCount * 2);
                    break;

                case "Duplicate":
                    title = $"Éliminer les {pattern.AffectedCount} doublons dans {FormatCategory(pattern.Category)}";
                    description = pattern.Description;
                    manualSteps.Add("1. Ouvrir le modèle dans Revit");
                    manualSteps.Add("2. Sélectionner les " + FormatCategory(pattern.Category) + " dupliqué(e)s");
                    manualSteps.Add("3. Vérifier visuellement les éléments superposés");
                    manualSteps.Add("4. Supprimer les doublons en conservant l'original");
                    // One minute per duplicate element, with a 5-minute floor.
                    estimatedTime = Math.Max(5, pattern.AffectedCount);
                    break;

                case "Classification":
                    title = $"Corriger la classification de {pattern.AffectedCount} {FormatCategory(pattern.Category)}";
                    description = pattern.Description;
                    manualSteps.Add("1. Ouvrir le modèle dans Revit");
                    manualSteps.Add("2. Vérifier les paramètres IfcExportAs et ObjectType");
                    manualSteps.Add("3. Appliquer la classification IFC correcte pour chaque catégorie");
                    // E.g. 40 elements give max(5, 10) = 10 minutes.
                    estimatedTime = Math.Max(5, pattern.AffectedCount / 4);
                    break;

                case "Naming":
                    title = $"Corriger le nommage de {pattern.AffectedCount} {FormatCategory(pattern.Category)}";
                    description = pattern.Description;
                    manualSteps.Add("1. Ouvrir le modèle dans Revit");
                    manualSteps.Add("2. Renommer les familles/types selon la convention du projet");
                    // E.g. 25 elements give max(3, 2) = 3 minutes.
                    estimatedTime = Math.Max(3, pattern.AffectedCount / 10);
                    break;

                // Pattern types not listed above get a generic title, the pattern's Description
                // and no manual steps.
                default:
                    title = $"Corriger {pattern.AffectedCount} anomalie(s) dans {FormatCategory(pattern.Category)}";
                    description = pattern.Description;
                    estimatedTime = Math.Max(5, pattern.AffectedCount / 3);
                    break;
            }

            // Estimer le gain qualité (0-15 points max par recommandation)
            double typeWeight = 1.0;
            // Unknown pattern types use weight 1.0, the same as Geometry.
            if (PatternTypeWeights.TryGetValue(pattern.PatternType, out var w)) typeWeight = w;
            // AffectedRatio is a 0–1 ratio: a MissingParameter pattern covering half its scope
            // gives 0.5 × 0.8 × 10 = 4.0 points.
            double qualityGain = Math.Round(pattern.AffectedRatio * typeWeight * 10, 1);
            qualityGain = Math.Min(qualityGain, 15); // Cap à 15 points

            // Priorité textuelle
            string severity;
            // Severity already holds ratio × type weight, so a MissingParameter pattern (weight
            // 0.8) reaches "Critique" only at 100% missing, OutOfRange needs about 89% and
            // Geometry 80%.
            if (pattern.Severity >= 0.8) severity = "Critique";
            else if (pattern.Severity >= 0.5) severity = "Élevé";
            else if (pattern.Severity >= 0.3) severity = "Moyen";
            else severity = "Faible";

            // RecommendationId is built from PatternId, and SourcePatternIds holds that PatternId,
            // which is what the gap-coverage test in GenerateSmartRecommendations reads.
            return new SmartRecommendation
            {
                RecommendationId = $"REC_{pattern.PatternId}",
                Priority = priority,
                Severity = severity,
                Title = title,
                Description = description,
                Category = pattern.Category,
                AffectedCount = pattern.AffectedCount,
                AffectedPercent = Math.Round(pattern.AffectedRatio * 100, 1),
                EstimatedScoreGain = qualityGain,
                EstimatedTimeMinutes = estimatedTime,
                SuggestedValue = suggestedValue,
                ValueSource = valueSource,
                SourcePatternIds = new List<string> { pattern.PatternId },
                AffectedElementIds = pattern.AffectedElementIds,
                ManualSteps = manualSteps
            };
        }

        /// <summary>
        /// Construit une recommandation autonome à partir d'une lacune de paramètre.
        /// </summary>
        private SmartRecommendation BuildRecommendationFromGap(
            ParameterGap gap,
            int priority)
        {
            // Unlike pattern recommendations, a gap recommendation keeps the majority value as
            // SuggestedValue even under 60%; the threshold only decides the title, the description
            // and whether ValueSource is set.
            string title, description;
            string suggestedValue = gap.MajorityValue;
            string valueSource = null;

            if (!string.IsNullOrEmpty(suggestedValue) && gap.MajorityPercent >= 60)
            {
                valueSource = "MajorityValue";
                // E.g. Material missing on 12 floors, with "Concrete" on 8 of 10 filled floors
                // (80%), yields a title proposing "Concrete" for the 12 floors.
                title = $"Renseigner \"{gap.Parameter}\" = \"{suggestedValue}\" pour {gap.MissingCount} {FormatCategory(gap.Category)}";
                description = $"{gap.MissingPercent:F0}% des {FormatCategory(gap.Category)} n'ont pas \"{gap.Parameter}\". " +
                    $"La valeur \"{suggestedValue}\" est utilisée par {gap.MajorityPercent:F0}% " +
                    $"des éléments renseignés.";
            }
            else
            {
                title = $"Compléter \"{gap.Parameter}\" pour {gap.MissingCount} {FormatCategory(gap.Category)}";
                description = $"{gap.MissingPercent:F0}% des {FormatCategory(gap.Category)} n'ont pas \"{gap.Parameter}\" renseigné.";
            }

            // Severity has only two levels here: over 50% missing is "Élevé", otherwise "Moyen".
            // The score gain scales MissingPercent to at most 5 points (40% gives 2.0), and the
            // time is one minute per 5 missing elements with a 2-minute floor.
            return new SmartRecommendation
            {
                RecommendationId = $"REC_GAP_{gap.Category}_{gap.Parameter}",
                Priority = priority,
                Severity = gap.MissingPercent > 50 ? "Élevé" : "Moyen",
                Title = title,
                Description = description,
                Category = gap.Category,
                AffectedCount = gap.MissingCount,
                AffectedPercent = gap.MissingPercent,
                EstimatedScoreGain = Math.Round(gap.MissingPercent / 100 * 5, 1),
                EstimatedTimeMinutes = Math.Max(2, gap.MissingCount / 5),
                SuggestedValue = suggestedValue,
                ValueSource = valueSource,
                SourcePatternIds = new List<string> { $"MISS_{gap.Category}_{gap.Parameter}" },
                ManualSteps = new List<string>
                {
                    "1. Ouvrir le modèle dans Revit",
                    "2. Filtrer les " + FormatCategory(gap.Category) + " sans \"" + gap.Parameter + "\"",
                    "3. Renseigner la valeur appropriée" +
                        (suggestedValue != null ? $" (suggestion : \"{suggestedValue}\")" : "")
                }
            };
        }

        #endregion

        #region Category Summaries

        /// <summary>
        /// Construit un résumé pour chaque catégorie : score, nombre d'éléments affectés,
        /// issue dominante.
        /// </summary>
        private List<CategoryPatternSummary> BuildCategorySummaries(
            List<BimElement> elements,
            List<ErrorPattern> patterns)
        {
            // Every category with a non-empty name gets a summary, including categories without
            // any pattern, which score 100.
            var summaries = new List<CategoryPatternSummary>();
            var byCategory = elements
                .Where(e => !string.IsNullOrEmpty(e.Category))
                .GroupBy(e => e.Category, StringComparer.OrdinalIgnoreCase);

            foreach (var catGroup in byCategory)
            {
                string catName = catGroup.Key;
                var catElements = catGroup.ToList();
                int totalCat = catElements.Count;

                // Patterns are matched to the category by name, case-insensitively; a validation
                // pattern whose category has no element in the model gets no summary.
                var catPatterns = patterns
                    .Where(p => string.Equals(p.Category, catName, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Distinct ids across the category's patterns; since each pattern keeps at most
                // 200 ids, a large category can show fewer affected elements than its patterns'
                // counts.
                int affectedInCat = catPatterns
                    .SelectMany(p => p.AffectedElementIds)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();

                string dominantIssue = null;
                if (catPatterns.Count > 0)
                {
                    // The most severe pattern supplies the dominant issue; among equal severities
                    // the one listed first wins because the sort is stable.
                    var dominant = catPatterns.OrderByDescending(p => p.Severity).First();
                    dominantIssue = dominant.Description;
                }

                double catScore;
                // E.g. 40 walls with 10 distinct affected ids give 100 − 25 = 75; Math.Max keeps
                // the score at 0 if the ids ever outnumber the category's elements.
                if (totalCat > 0)
                {
                    // Score par catégorie : 100 - (éléments affectés / total × 100)
                    catScore = Math.Max(0, 100 - (double)affectedInCat / totalCat * 100);
                }
                else
                {
                    catScore = 100;
                }

                summaries.Add(new CategoryPatternSummary
                {
                    Category = catName,
                    TotalElements = totalCat,
                    AffectedElements = affectedInCat,
                    PatternCount = catPatterns.Count,
                    DominantIssue = dominantIssue,
                    CategoryScore = Math.Round(catScore, 1)
                });
            }

            // Categories with the most affected elements come first.
            return summaries.OrderByDescending(s => s.AffectedElements).ToList();
        }

        #endregion

        #region Smart Score Computation

        /// <summary>
        /// Calcule le score intelligent.
        /// 
        /// Principe : chaque pattern a un poids qui dépend de :
        /// - Le ratio d'éléments affectés
        /// - Le type d'erreur (Geometry pèse plus que Naming)
        /// - Le niveau d'affectation (les erreurs en R-2 pèsent plus qu'en Toit)
        /// 
        /// Score = 100 - (somme des pénalités pondérées / total éléments) × facteur de normalisation
        /// </summary>
        private void ComputeSmartScore(SmartScoringReport report,
            List<BimElement> elements)
        {
            // Called after all detectors, so it sees the full pattern list; with no pattern the
            // model scores a flat 100.
            int totalElements = elements.Count;
            if (totalElements == 0 || report.ErrorPatterns.Count == 0)
            {
                // Same score, label and colour as the empty-model case in Analyze.
                report.SmartScore = 100;
                report.SmartScoreLabel = "Excellent";
                report.SmartScoreColor = "#FF0E925E";
                return;
            }

            // Dictionnaire ID→Level pour lookup rapide
            var idToLevel = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The first element seen with each id supplies its level, and later elements with the
            // same id are ignored. Elements without id or level are absent from the map, so they
            // add no level weight.
            foreach (var elem in elements)
            {
                if (!string.IsNullOrEmpty(elem.Id) && !string.IsNullOrEmpty(elem.Level) &&
                    !idToLevel.ContainsKey(elem.Id))
                    idToLevel[elem.Id] = elem.Level;
            }

            // Pour chaque pattern, calculer une pénalité pondérée par le niveau
            // mais NE COMPTER chaque élément qu'UNE SEULE FOIS (max par élément),
            // pour éviter qu'un même élément dans plusieurs patterns ne pénalise plusieurs fois.
            var elementPenalties = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            foreach (var pattern in report.ErrorPatterns)
            {
                // The type weight is applied a second time here, since Severity already includes
                // it: a MissingParameter pattern with ratio 0.5 has severity 0.4 and a penalty of
                // 0.4 × 0.8 = 0.32 before the level weight.
                double typeWeight = 1.0;
                if (PatternTypeWeights.TryGetValue(pattern.PatternType, out var tw))
                    typeWeight = tw;

                // Impact niveau pour ce pattern (poids maximal parmi les niveaux des éléments affectés)
                double levelWeight = ResolveLevelWeight(pattern.AffectedElementIds, idToLevel);

                // Pénalité = sévérité × poids type × poids niveau
                double penalty = pattern.Severity * typeWeight * levelWeight;

                // Assigner à chaque élément affecté : garder le MAX (pas de cumul)
                if (pattern.AffectedElementIds != null)
                {
                    // Each element keeps only the largest penalty from any pattern. The level
                    // weight is the pattern's maximum, so one basement element in a pattern raises
                    // the penalty of every element in that pattern.
                    foreach (var elemId in pattern.AffectedElementIds)
                    {
                        if (string.IsNullOrEmpty(elemId)) continue;
                        if (!elementPenalties.TryGetValue(elemId, out double existing) || penalty > existing)
                            elementPenalties[elemId] = penalty;
                    }
                }
                else
                {
                    // Pattern synthétique (ex: paramètre manquant) sans IDs — estimer
                    // la pénalité proportionnelle au nombre d'éléments affectés × total
                    if (pattern.AffectedCount > 0)
                    {
                        // A pattern without an id list gets one bucket of its own, keyed by its
                        // PatternId, holding a penalty already scaled by AffectedCount /
                        // totalElements; e.g. 0.8 on 25 of 100 elements stores 0.2.
                        string bucketKey = "SYN_" + pattern.PatternId;
                        double syntheticPenalty = penalty * pattern.AffectedCount / totalElements;
                        if (!elementPenalties.TryGetValue(bucketKey, out double existing) || syntheticPenalty > existing)
                            elementPenalties[bucketKey] = syntheticPenalty;
                    }
                }
            }

            // Score = 100 - (sum(element penalties) / totalElements) × 80
            // Chaque élément unique pèse au plus 1 fois dans le score.
            double totalPenalty = 0;
            foreach (var kv in elementPenalties)
                totalPenalty += kv.Value;

            // Example: 100 elements, 50 of them in one pattern with penalty 0.64, give a total of
            // 32, an average of 0.32 and a score of 100 − 0.32 × 80 = 74.4, in the "Acceptable"
            // band. An average penalty of 1.25 or more gives 0.
            double avgPenaltyPerElement = totalElements > 0 ? totalPenalty / totalElements : 0;

            // Convertir en score (0-100), plancher à 0
            double score = Math.Max(0, 100 - (avgPenaltyPerElement * 80));
            // Rounded to one decimal before banding, so 89.96 becomes 90.0 and is labelled
            // "Excellent".
            score = Math.Round(score, 1);

            report.SmartScore = score;

            // Bands are tested from the top: 90 and above, 75, 60, 40, and anything lower is
            // "Critique".
            if (score >= 90)
            {
                report.SmartScoreLabel = "Excellent";
                report.SmartScoreColor = "#FF0E925E"; // Vert
            }
            else if (score >= 75)
            {
                report.SmartScoreLabel = "Bon";
                report.SmartScoreColor = "#FF2D6FA8"; // Bleu
            }
            else if (score >= 60)
            {
                report.SmartScoreLabel = "Acceptable";
                report.SmartScoreColor = "#FFE86F25"; // Orange
            }
            else if (score >= 40)
            {
                report.SmartScoreLabel = "Insuffisant";
                report.SmartScoreColor = "#FFD97706"; // Ambre
            }
            else
            {
                report.SmartScoreLabel = "Critique";
                report.SmartScoreColor = "#FFD13340"; // Rouge
            }
        }

        /// <summary>
        /// Résout le poids d'impact maximal d'un pattern en fonction des niveaux
        /// affectés. Retourne 1.0 si aucun impact niveau identifié.
        /// </summary>
        private static double ResolveLevelWeight(List<string> affectedIds,
            Dictionary<string, string> idToLevel)
        {
            // A pattern with no ids gets the neutral weight 1.0.
            if (affectedIds == null || affectedIds.Count == 0)
                return 1.0; // Pas de pénalité niveau si pas d'éléments spécifiques

            // Starting at 1.0 means table weights below 1.0 can never lower a pattern's weight;
            // only labels matching R-, R+0, RDC or R+1 raise it.
            double maxLevelWeight = 1.0;
            foreach (var id in affectedIds)
            {
                if (string.IsNullOrEmpty(id)) continue;
                // Ids missing from the map, such as ids of elements without a level or ids that
                // match no element, add nothing.
                if (idToLevel.TryGetValue(id, out string level) && !string.IsNullOrEmpty(level))
                {
                    double lw = GetLevelWeightFromLabel(level);
                    if (lw > maxLevelWeight)
                        maxLevelWeight = lw;
                }
            }
            return maxLevelWeight;
        }

        /// <summary>
        /// Matches by substring, ignoring case, and returns the first table entry found during
        /// enumeration: "Niveau R-2" contains "R-" and gets 1.5, "R+12" contains "R+1" and gets
        /// 1.2, "Level 3" matches nothing and gets 1.0.
        /// </summary>
        private static double GetLevelWeightFromLabel(string label)
        {
            if (string.IsNullOrEmpty(label)) return 1.0;

            // Prendre la première entrée de la table contenue dans le libellé
            foreach (var kvp in LevelImpactWeights)
            {
                if (label.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    return kvp.Value;
            }
            return 1.0; // Pas de correspondance → poids neutre
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Presence test for the missing-parameter detector. GetParameterStringValue applies the
        /// same rules but returns the value; if the two drift apart, patterns and gaps disagree on
        /// what counts as missing.
        /// </summary>
        private static bool HasParameterValue(BimElement element, string paramName)
        {
            // An element without a Parameters dictionary counts as missing even when it has a
            // matching public property, because the property fallback below is never reached.
            if (element.Parameters == null)
                return false;

            // Vérifier dans les Parameters du BimElement
            if (element.Parameters.TryGetValue(paramName, out object val) && val != null)
            {
                // ToString and Trim normalise any stored type; blank values, "_" and "N/A" in any
                // case count as empty, and the property fallback is tried next.
                string strVal = val.ToString().Trim();
                // Valeur valide : non-vide, pas "_", pas "N/A"
                if (!string.IsNullOrEmpty(strVal) && strVal != "_" &&
                    !string.Equals(strVal, "N/A", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // Sinon, vérifier les propriétés directes de l'élément
            try
            {
                // Public instance property whose name matches the parameter ignoring case, e.g.
                // "thickness" would match a Thickness property; names with spaces such as "Frame
                // Material" cannot match any property.
                var prop = element.GetType().GetProperty(paramName,
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                if (prop != null)
                {
                    var propVal = prop.GetValue(element);
                    if (propVal != null)
                    {
                        // A double counts only when positive, so a Thickness of 0 is missing;
                        // values of other types, such as int or bool, fall through to false.
                        if (propVal is double dVal)
                            return dVal > 0;
                        if (propVal is string sVal && !string.IsNullOrWhiteSpace(sVal))
                            return true;
                    }
                }
            }
            catch { }

            // Any reflection error, such as GetProperty finding two properties whose names differ
            // only by case, is swallowed and the parameter counts as missing.
            return false;
        }

        /// <summary>
        /// Returns the trimmed value or null under the same rules as HasParameterValue, and also
        /// accepts a null element.
        /// </summary>
        private static string GetParameterStringValue(BimElement element, string paramName)
        {
            if (element == null || element.Parameters == null)
                return null;

            if (element.Parameters.TryGetValue(paramName, out object val) && val != null)
            {
                string strVal = val.ToString().Trim();
                if (!string.IsNullOrEmpty(strVal) && strVal != "_" &&
                    !string.Equals(strVal, "N/A", StringComparison.OrdinalIgnoreCase))
                    return strVal;
            }

            // Propriétés directes
            try
            {
                var prop = element.GetType().GetProperty(paramName,
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                if (prop != null)
                {
                    var propVal = prop.GetValue(element);
                    if (propVal != null)
                    {
                        // Positive doubles are formatted with three decimals in the current
                        // culture, so 0.2 becomes "0.200", or "0,200" under a comma-decimal
                        // culture; these strings take part in the majority-value count.
                        if (propVal is double dVal)
                            return dVal > 0 ? dVal.ToString("F3") : null;
                        if (propVal is string sVal && !string.IsNullOrWhiteSpace(sVal))
                            return sVal;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Infère une valeur par défaut probable pour un paramètre manquant,
        /// en se basant sur les éléments du même type / famille voisins.
        /// </summary>
        private static string InferDefaultValue(
            string category,
            string parameter,
            string family,
            List<BimElement> elements)
        {
            // Lower-cased copies let the tests below ignore case, and a null category or parameter
            // becomes empty and matches nothing. Only wall fire rating, door fire rating, wall
            // Function and wall IsExternal can produce a value.
            string catLower = (category ?? "").ToLower();
            string paramLower = (parameter ?? "").ToLower();

            // Fire Rating pour murs → cherche le plus fréquent murs du même type
            if (paramLower == "firerating" || paramLower == "fire rating")
            {
                if (catLower == "walls")
                {
                    // Looks at walls of the same family, or at all walls when no family is given,
                    // reading both the "FireRating" and "Fire Rating" keys; the most frequent
                    // usable value wins, and on a tie the one seen first.
                    var mostCommon = elements
                        .Where(e => string.Equals(e.Category, category, StringComparison.OrdinalIgnoreCase)
                                 && (string.IsNullOrEmpty(family) || string.Equals(e.Family, family, StringComparison.OrdinalIgnoreCase)))
                        .Select(e => {
                            string v = null;
                            // This reads both spellings of the key, and the first non-empty one
                            // wins. A wall without Parameters yields no value.
                            if (e.Parameters == null) return v;
                            if (e.Parameters.TryGetValue("FireRating", out object val) && val != null)
                                v = val.ToString().Trim();
                            if (string.IsNullOrEmpty(v) && e.Parameters.TryGetValue("Fire Rating", out object val2) && val2 != null)
                                v = val2.ToString().Trim();
                            return v;
                        })
                        .Where(v => !string.IsNullOrEmpty(v) && v != "_" && !string.Equals(v, "N/A", StringComparison.OrdinalIgnoreCase))
                        .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
                        .OrderByDescending(g => g.Count())
                        .FirstOrDefault();

                    // When no wall in scope has a usable value the method falls through and
                    // returns null, since the Function and IsExternal tests below do not match a
                    // fire-rating parameter.
                    if (mostCommon != null)
                        return mostCommon.Key;
                }
                else if (catLower == "doors")
                {
                    // Doors get this fixed value without any other door being examined.
                    return "EI30"; // Standard porte résistante
                }
            }

            // Function pour murs : valeur par défaut
            if (paramLower == "function" && catLower == "walls")
            {
                // Fallback : Interior (le plus courant dans un projet résidentiel standard)
                return "Interior";
            }

            // IsExternal pour murs : valeur par défaut
            if (paramLower == "isexternal" && catLower == "walls")
            {
                return "Non"; // Défaut conservateur : mur interne
            }

            return null;
        }

        /// <summary>
        /// Calcule la sévérité d'un pattern basée sur le ratio d'éléments affectés
        /// et le type de pattern pondéré.
        /// </summary>
        private static double ComputePatternSeverity(double ratio, string patternType)
        {
            // Severity is ratio × type weight, capped at 1.0: a fully missing parameter gives 0.8,
            // half the elements out of range give 0.45, and Geometry equals its ratio. Unknown
            // types use 1.0.
            double typeWeight = 1.0;
            if (PatternTypeWeights.TryGetValue(patternType, out var w))
                typeWeight = w;

            // Sévérité = ratio × poids type (capé à 1.0)
            return Math.Min(1.0, ratio * typeWeight);
        }

        /// <summary>
        /// Classifies a validation check by id prefix after upper-casing, testing the groups in
        /// order so the first match decides: "GEOM_WALL" is Geometry, "DUP_ROOMS" Duplicate,
        /// "CATALOG_X" Classification because of the bare "CAT" prefix.
        /// </summary>
        private static string InferPatternTypeFromCheckId(string checkId)
        {
            if (string.IsNullOrEmpty(checkId))
                return "MissingParameter";

            string up = checkId.ToUpper();
            if (up.StartsWith("GEOM") || up.StartsWith("VOLCONSIST") || up.StartsWith("AREACONSIST"))
                return "Geometry";
            if (up.StartsWith("DUP") || up.StartsWith("DBLCOUNT") || up.StartsWith("CROSSDISC_DUP"))
                return "Duplicate";
            if (up.StartsWith("CLASS") || up.StartsWith("CAT"))
                return "Classification";
            if (up.StartsWith("NAME") || up.StartsWith("CHARTER_NAMING"))
                return "Naming";
            if (up.StartsWith("RANGE") || up.StartsWith("UNIT"))
                return "OutOfRange";

            // A null or empty id, or one matching no prefix, falls back to MissingParameter, the
            // type used by parameter patterns.
            return "MissingParameter";
        }

        /// <summary>
        /// Maps the category keys used in CriticalParameters to French plural labels for titles and
        /// manual steps; matching ignores case through ToLower.
        /// </summary>
        private static string FormatCategory(string category)
        {
            // A null or empty category reads as the generic "éléments"; an unknown category is
            // returned unchanged by the default branch.
            if (string.IsNullOrEmpty(category)) return "éléments";
            switch (category.ToLower())
            {
                case "walls": return "mur(s)";
                case "doors": return "porte(s)";
                case "windows": return "fenêtre(s)";
                case "floors": return "plancher(s)";
                case "slabs": return "dalle(s)";
                case "columns": return "poteau(x)";
                case "beams": return "poutre(s)";
                case "roofs": return "toiture(s)";
                case "rooms": return "pièce(s)";
                case "spaces": return "espace(s)";
                case "furniture": return "meuble(s)";
                case "furniture systems": return "système(s) de mobilier";
                case "casework": return "élément(s) de menuiserie";
                case "specialty equipment": return "équipement(s) spécial(s)";
                case "stairs": return "escalier(s)";
                case "ramps": return "rampe(s)";
                case "railings": return "garde-corps";
                case "topography": return "élément(s) de terrain";
                case "parking": return "place(s) de parking";
                case "site": return "élément(s) de site";
                case "ceilings": return "plafond(s)";
                case "curtain walls": return "mur(s) rideau";
                default: return category;
            }
        }

        /// <summary>
        /// Only spaces, colons and slashes are replaced, e.g. "Basic Wall: Ext 200/50" becomes
        /// "Basic_Wall__Ext_200_50", and other characters pass through. Names are cut to 30
        /// characters, so two names sharing their first 30 sanitized characters give the same id
        /// segment.
        /// </summary>
        private static string SanitizeId(string input)
        {
            // An empty input becomes "unknown" so that the id keeps one segment per name.
            if (string.IsNullOrEmpty(input)) return "unknown";
            // Remplacer les espaces/ caractères spéciaux
            string sanitized = input.Replace(" ", "_").Replace(":", "_").Replace("/", "_");
            // Raccourcir si nécessaire
            if (sanitized.Length > 30) sanitized = sanitized.Substring(0, 30);
            return sanitized;
        }

        /// <summary>
        /// Treats the summed recommendation times as the batch time and three times that as the
        /// manual time, so the result is always twice the sum: three recommendations totalling 30
        /// minutes give 90 − 30 = 60 minutes saved. A null or empty list gives 0.
        /// </summary>
        private static int EstimateTimeSaved(List<SmartRecommendation> recommendations)
        {
            if (recommendations == null || recommendations.Count == 0)
                return 0;

            // Heuristique : correction manuelle prend ~3× plus de temps que la correction batch
            int totalCurrentTime = recommendations.Sum(r => r.EstimatedTimeMinutes);
            int batchTime = totalCurrentTime; // déjà estimé en batch
            int manualTime = totalCurrentTime * 3; // 3× plus long manuellement
            return manualTime - batchTime;
        }

        #endregion
    }
}
