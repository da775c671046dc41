/*
 * Runs a licensed batch check over every .ifc file in a folder, one file after another, and
 * gathers the per-file outcomes into one result. ProcessDirectoryAsync collects the paths and
 * loads the rule list once. It then awaits ProcessSingleFileAsync for each path in turn, reporting
 * progress before each file and once more at the end. Each file is loaded, counted by category,
 * validated, run through the quantitative and QC rules, then scored. An error in one file is
 * logged and kept on that file's result without stopping the batch, while cancellation ends the
 * whole run; consolidated metrics are computed only after the loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Service de traitement batch de plusieurs fichiers IFC.
    /// Valide et évalue chaque fichier séquentiellement, consolide les résultats.
    /// </summary>
    public class BatchProcessingService : IBatchProcessingService
    {
        /// <summary>
        /// Collaborators used for every file: the model service loads elements, the rule engine
        /// supplies and runs rules, and the validation and score services judge the loaded
        /// elements.
        /// </summary>
        private readonly IModelService _modelService;
        private readonly IRuleEngine _ruleEngine;
        private readonly IElementValidationService _validationService;
        private readonly IQualityScoreService _qualityScoreService;
        private readonly ILicenseManager _licenseManager;
        private readonly ILogger _logger;

        /// <summary>
        /// Every dependency except the license manager is checked for null here, so a missing one
        /// fails at construction rather than partway through a batch.
        /// </summary>
        public BatchProcessingService(
            IModelService modelService,
            IRuleEngine ruleEngine,
            IElementValidationService validationService,
            IQualityScoreService qualityScoreService,
            ILicenseManager licenseManager,
            ILogger logger)
        {
            _modelService = modelService ?? throw new ArgumentNullException(nameof(modelService));
            _ruleEngine = ruleEngine ?? throw new ArgumentNullException(nameof(ruleEngine));
            _validationService = validationService ?? throw new ArgumentNullException(nameof(validationService));
            _qualityScoreService = qualityScoreService ?? throw new ArgumentNullException(nameof(qualityScoreService));
            _licenseManager = licenseManager;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Stops before any file is processed when the path is blank or missing or holds no .ifc
        /// file; after that, only cancellation ends the run early, because per-file errors are
        /// caught in ProcessSingleFileAsync.
        /// </summary>
        public async Task<BatchProcessingResult> ProcessDirectoryAsync(
            string directoryPath,
            bool includeSubdirectories,
            CancellationToken cancellationToken,
            IProgress<BatchProgressInfo> progress)
        {
            // Le traitement batch est soumis à licence
            LicenseGuard.EnsureFeatureAccess(_licenseManager, "BatchProcessing");
            // IsNullOrWhiteSpace is tested first so Directory.Exists never receives a null or
            // blank path.
            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
            {
                throw new ArgumentException("Le repertoire specifie est invalide ou n'existe pas.");
            }

            // AllDirectories makes GetFiles recurse into every subfolder; TopDirectoryOnly keeps
            // to the given folder.
            var searchOption = includeSubdirectories
                ? SearchOption.AllDirectories
                : SearchOption.TopDirectoryOnly;

            // Collecter les fichiers IFC
            var ifcFiles = Directory.GetFiles(directoryPath, "*.ifc", searchOption);

            // An empty folder is treated as a caller error rather than an empty result, so no
            // BatchProcessingResult is returned in that case.
            if (ifcFiles.Length == 0)
            {
                throw new InvalidOperationException("Aucun fichier IFC trouve dans le repertoire.");
            }

            _logger.Info($"Batch processing : {ifcFiles.Length} fichier(s) IFC dans {directoryPath}");

            var result = new BatchProcessingResult
            {
                DirectoryPath = directoryPath,
                StartTime = DateTime.Now
            };

            // Charger les regles une seule fois (partagees entre tous les fichiers)
            var allRules = _ruleEngine.GetRules();
            // The duration comes from a Stopwatch rather than EndTime minus StartTime, so changes
            // to the wall clock during the run do not affect it.
            var sw = Stopwatch.StartNew();

            for (int i = 0; i < ifcFiles.Length; i++)
            {
                // Checked once per file, before its progress report; a cancellation during a file
                // surfaces from inside ProcessSingleFileAsync instead, and in both cases the
                // partial result is never returned.
                cancellationToken.ThrowIfCancellationRequested();

                string filePath = ifcFiles[i];
                string fileName = Path.GetFileName(filePath);

                // Progression
                if (progress != null)
                {
                    // The percentage counts only finished files, so with 4 files the reports read
                    // 0, 25, 50 and 75, and the report after the loop supplies 100;
                    // CurrentFileIndex is 1-based.
                    progress.Report(new BatchProgressInfo
                    {
                        CurrentFileIndex = i + 1,
                        TotalFiles = ifcFiles.Length,
                        CurrentFileName = fileName,
                        PercentComplete = (int)((i / (double)ifcFiles.Length) * 100)
                    });
                }

                // Files are awaited one at a time, so FileResults keeps the order returned by
                // Directory.GetFiles.
                var fileResult = await ProcessSingleFileAsync(filePath, allRules, cancellationToken);
                result.FileResults.Add(fileResult);

                _logger.Info($"Batch [{i + 1}/{ifcFiles.Length}] {fileName} : {fileResult.ElementCount} elements, " +
                             $"score={fileResult.QualityScore:F0}, {(fileResult.Success ? "OK" : "ERREUR")}");
            }

            sw.Stop();
            result.EndTime = DateTime.Now;
            result.TotalDuration = sw.Elapsed;

            // Calcul des KPIs consolidés
            result.ComputeConsolidatedMetrics();

            // Progression finale
            if (progress != null)
            {
                // Sent after the metrics are computed, with an empty file name, to mark
                // completion.
                progress.Report(new BatchProgressInfo
                {
                    CurrentFileIndex = ifcFiles.Length,
                    TotalFiles = ifcFiles.Length,
                    CurrentFileName = "",
                    PercentComplete = 100
                });
            }

            // The mm\:ss format shows only the minutes and seconds components, so a run of 1 h 2
            // min 5 s is logged as 02:05.
            _logger.Info($"Batch termine : {result.SuccessfulFiles}/{result.TotalFiles} OK, " +
                         $"{result.TotalElements} elements, score moyen={result.AverageQualityScore:F1}, " +
                         $"duree={result.TotalDuration:mm\\:ss}");

            return result;
        }

        /// <summary>
        /// Traite un fichier IFC unique. Non-bloquant en cas d'erreur.
        /// </summary>
        private async Task<BatchFileResult> ProcessSingleFileAsync(string filePath, List<RuleDefinition> rules, CancellationToken cancellationToken)
        {
            // The result is created before the try block so that a failing file still returns its
            // path, name and duration.
            var fileResult = new BatchFileResult
            {
                FilePath = filePath,
                FileName = Path.GetFileName(filePath)
            };

            var fileSw = Stopwatch.StartNew();

            try
            {
                // 1. Charger les elements
                var elements = await _modelService.LoadModelAsync(filePath, cancellationToken: cancellationToken);

                // A null or empty element list counts as a success with score 100 and label N/A,
                // and no rules run for it; Duration is still set because the finally block also
                // runs on this early return.
                if (elements == null || elements.Count == 0)
                {
                    fileResult.Success = true;
                    fileResult.ElementCount = 0;
                    fileResult.QualityScore = 100;
                    fileResult.QualityLabel = "N/A";
                    return fileResult;
                }

                fileResult.ElementCount = elements.Count;

                // 2. Répartition par catégorie
                foreach (var elem in elements)
                {
                    // Elements without a category are grouped under Unknown, so the counts always
                    // add up to ElementCount; categories Wall, Wall and null give Wall=2 and
                    // Unknown=1.
                    var cat = elem.Category ?? "Unknown";
                    if (fileResult.CategoryCounts.ContainsKey(cat))
                        fileResult.CategoryCounts[cat]++;
                    else
                        fileResult.CategoryCounts[cat] = 1;
                }

                // 3. Validation structurelle
                fileResult.ValidationReport = _validationService.ValidateExtractedElements(elements, "IFC");

                // 4. Exécution des règles quantitatives + QC
                var quantitativeRules = rules.Where(r => r.Type == RuleType.Quantitative).ToList();
                // Rules of any other type are not run in the per-file pass.
                var qcRules = rules.Where(r => r.Type == RuleType.QC).ToList();

                // The two rule sets run one after the other against the same element list.
                var quantResults = await _ruleEngine.ExecuteQuantitativeRulesAsync(elements, quantitativeRules);
                var qcResults = await _ruleEngine.ExecuteQCRulesAsync(elements, qcRules);

                // Combiner tous les résultats
                var allResults = new List<RuleResult>();
                allResults.AddRange(quantResults);
                allResults.AddRange(qcResults);
                fileResult.RuleResults = allResults;
                // ErrorCount counts failed rule results, not failing elements; in RuleResults the
                // quantitative results come before the QC results.
                fileResult.ErrorCount = allResults.Count(r => !r.IsValid);

                // 5. Score qualité
                var scoreResult = _qualityScoreService.Compute(elements.Count, allResults);
                // Score and label are derived from the total element count and every rule result;
                // Success becomes true only after scoring has returned.
                fileResult.QualityScore = scoreResult.Score;
                fileResult.QualityLabel = scoreResult.Label;
                fileResult.Success = true;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation ends the whole batch instead of being recorded as
                // one failed file; this clause must come before the general catch, which would
                // otherwise absorb it.
                throw; // Propager l'annulation
            }
            catch (Exception ex)
            {
                // Any other exception marks only this file as failed and keeps its message, and
                // the batch moves on; ElementCount and category counts gathered before the failure
                // stay on the result.
                fileResult.Success = false;
                fileResult.ErrorMessage = ex.Message;
                _logger.Error($"Batch erreur fichier {fileResult.FileName} : {ex.Message}", ex);
            }
            finally
            {
                // Runs on success, on the early return and on error alike, so every returned
                // result carries its own duration.
                fileSw.Stop();
                fileResult.Duration = fileSw.Elapsed;
            }

            return fileResult;
        }
    }
}
