using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NetTopologySuite.Geometries;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;
using MelriLix.Core.Licensing;

namespace MelriLix.Core.Abstractions
{
    /// <summary>
    /// Interface pour l'extraction d'éléments BIM depuis différentes sources (IFC, Revit, etc.)
    /// </summary>
    public interface IBimExtractor
    {
        /// <summary>
        /// Extrait les éléments BIM depuis la source
        /// </summary>
        /// <param name="categories">Catégories à extraire</param>
        /// <param name="cancellationToken">Token d'annulation</param>
        /// <param name="progress">Progression (0-100)</param>
        Task<List<BimElement>> ExtractElementsAsync(IEnumerable<string> categories = null, CancellationToken cancellationToken = default, IProgress<int> progress = null);

        /// <summary>
        /// Vérifie si l'extracteur peut traiter cette source
        /// </summary>
        bool CanHandle(string fileExtension);

        /// <summary>
        /// Nom du type de source supporté
        /// </summary>
        string GetSourceType();

        /// <summary>
        /// Extrait les données de planning BIM (si disponibles)
        /// </summary>
        BimSchedule ExtractScheduleOrNull();
    }

    /// <summary>
    /// Interface pour l'indexation spatiale (Quadtree, etc.)
    /// </summary>
    public interface ISpatialIndexer
    {
        /// <summary>
        /// Construit l'index spatial pour les éléments fournis
        /// </summary>
        void BuildIndex(IEnumerable<BimElement> elements);

        /// <summary>
        /// Recherche les éléments dans une zone rectangulaire
        /// </summary>
        List<BimElement> Query(Envelope boundingBox);

        /// <summary>
        /// Recherche les éléments dans un rayon autour d'un point
        /// </summary>
        List<BimElement> FindNearby(BimElement element, double radius);

        /// <summary>
        /// Trouve l'élément le plus proche d'un point
        /// </summary>
        BimElement FindNearest(Coordinate point, string category = null);
    }

    /// <summary>
    /// Interface pour la gestion des règles QC et quantitatives
    /// </summary>
    public interface IRuleEngine
    {
        /// <summary>
        /// Exécute les règles quantitatives sur les éléments
        /// </summary>
        Task<List<RuleResult>> ExecuteQuantitativeRulesAsync(List<BimElement> elements, List<RuleDefinition> rules);

        /// <summary>
        /// Exécute les règles QC (contrôle qualité) sur les éléments
        /// </summary>
        Task<List<RuleResult>> ExecuteQCRulesAsync(List<BimElement> elements, List<RuleDefinition> rules);

        /// <summary>
        /// Ajoute une règle dynamiquement
        /// </summary>
        void AddDynamicRule(RuleDefinition rule);

        /// <summary>
        /// Supprime une règle
        /// </summary>
        void RemoveRule(string ruleId);

        /// <summary>
        /// Récupère les règles actives
        /// </summary>
        List<RuleDefinition> GetRules();
    }

    /// <summary>
    /// Interface pour le stockage persistant des règles
    /// </summary>
    public interface IRuleStorage
    {
        /// <summary>
        /// Sauvegarde les règles
        /// </summary>
        void Save(List<RuleDefinition> rules);

        /// <summary>
        /// Charge les règles
        /// </summary>
        List<RuleDefinition> Load();
    }

    /// <summary>
    /// Interface pour le service de cache
    /// </summary>
    public interface ICacheService
    {
        /// <summary>
        /// Récupère ou crée une valeur de cache
        /// </summary>
        Task<T> GetOrCreateAsync<T>(string key, Func<Task<T>> factory, TimeSpan? expiry = null);

        /// <summary>
        /// Récupère une valeur depuis le cache
        /// </summary>
        Task<T> GetAsync<T>(string key);

        /// <summary>
        /// Sauvegarde une valeur dans le cache
        /// </summary>
        Task SetAsync<T>(string key, T value, TimeSpan? expiry = null);

        /// <summary>
        /// Supprime une entrée du cache
        /// </summary>
        Task RemoveAsync(string key);

        /// <summary>
        /// Vérifie si une clé existe dans le cache
        /// </summary>
        Task<bool> ExistsAsync(string key);
    }

    /// <summary>
    /// Cache des résultats de calcul, avec variante signée liée à une identité
    /// </summary>
    public interface IComputeCache
    {
        /// <summary>
        /// The signed variants bind an entry to an identity, so TryGetSigned must be called with
        /// the same identity passed to StoreSigned.
        /// </summary>
        void Store<T>(string key, T value, TimeSpan ttl);
        T TryGet<T>(string key);
        void StoreSigned<T>(string key, T value, string identity, TimeSpan ttl);
        T TryGetSigned<T>(string key, string identity);
    }

    /// <summary>
    /// Interface pour le calcul des statistiques
    /// </summary>
    public interface IStatisticsCalculator
    {
        /// <summary>
        /// Calcule les statistiques globales du projet
        /// </summary>
        Task<ProjectStatistics> CalculateStatisticsAsync(List<BimElement> elements);
    }

    /// <summary>
    /// Interface pour le service de validation IFC
    /// </summary>
    public interface IIfcValidator
    {
        /// <summary>
        /// Valide un fichier IFC et produit un rapport structuré
        /// </summary>
        Task<ValidationReport> ValidateAsync(string filePath);

        /// <summary>
        /// Valide un fichier IFC avec des options métier/contractuelles
        /// </summary>
        Task<ValidationReport> ValidateAsync(string filePath, IfcValidationOptions options);
    }

    /// <summary>
    /// Interface pour l'extraction unifiée de modèles BIM
    /// </summary>
    public interface IModelService
    {
        /// <summary>
        /// Charge un modèle BIM (Revit ou IFC) et extrait les éléments
        /// </summary>
        /// <param name="source">Chemin du fichier ou document Revit</param>
        /// <param name="cancellationToken">Token d'annulation</param>
        /// <param name="progress">Progression (0-100)</param>
        Task<List<BimElement>> LoadModelAsync(object source, CancellationToken cancellationToken = default, IProgress<int> progress = null);

        /// <summary>
        /// Valide si le modèle est lisible
        /// </summary>
        bool ValidateModel(object source);

        /// <summary>
        /// Récupère les informations du modèle (metadata)
        /// </summary>
        string GetModelInfo(object source);

        /// <summary>
        /// Détecte le type de source
        /// </summary>
        Services.ModelType GetModelType(object source);
    }

    /// <summary>
    /// Interface abstraite pour accéder au document Revit sans dépendance à l'API Revit
    /// </summary>
    public interface IRevitDocumentProvider
    {
        /// <summary>
        /// Document Revit actif (typé comme object pour éviter les dépendances)
        /// </summary>
        object Document { get; }

        /// <summary>
        /// Chemin du fichier du document
        /// </summary>
        string PathName { get; }

        /// <summary>
        /// Titre du document
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Vérifie si un document est disponible
        /// </summary>
        bool HasDocument { get; }
    }

    /// <summary>
    /// Interface pour le service d'export
    /// </summary>
    public interface IExportService
    {
        /// <summary>
        /// Exporte les résultats vers Excel (basic)
        /// </summary>
        void ExportToExcel(string filePath, Dictionary<string, double> quantities, List<RuleResult> qcResults);

        /// <summary>
        /// Exporte les résultats vers Excel enrichi avec données métier
        /// </summary>
        void ExportToExcel(string filePath, Dictionary<string, double> quantities, List<RuleResult> qcResults, ValidationReport validationReport);

        /// <summary>
        /// Exporte les quantités et préconisations en CSV
        /// </summary>
        void ExportToCsv(string filePath, Dictionary<string, double> quantities, List<RuleResult> qcResults, ValidationReport validationReport);

        /// <summary>
        /// Exporte les résultats vers PDF (basic)
        /// </summary>
        void ExportToPdf(string filePath, Dictionary<string, double> quantities, List<RuleResult> qcResults, List<BimElement> elements, ProjectInfo projectInfo, ValidationReport validationReport);

        /// <summary>
        /// Exporte les résultats vers PDF enrichi avec données métier et tableau de bord de santé
        /// </summary>
        void ExportToPdf(string filePath, Dictionary<string, double> quantities, List<RuleResult> qcResults, List<BimElement> elements, ProjectInfo projectInfo, ValidationReport validationReport, ModelHealthDashboard healthDashboard);

        /// <summary>
        /// Exporte les résultats vers PDF enrichi avec données métier, tableau de bord de santé et correction automatique
        /// </summary>
        void ExportToPdf(string filePath, Dictionary<string, double> quantities, List<RuleResult> qcResults, List<BimElement> elements, ProjectInfo projectInfo, ValidationReport validationReport, ModelHealthDashboard healthDashboard, AutoCorrectionReport autoCorrectionReport);

        /// <summary>
        /// Génère un rapport
        /// </summary>
        Task<string> GenerateReportAsync(ExportData data, ReportFormat format);
    }

    /// <summary>
    /// Interface pour l'import de plannings de chantier (4D BIM)
    /// </summary>
    public interface IScheduleImportService
    {
        /// <summary>
        /// Importe un planning depuis un fichier CSV
        /// </summary>
        ScheduleImportResult ImportFromCsv(string filePath);

        /// <summary>
        /// Importe un planning depuis un fichier XML (MS Project ou Primavera)
        /// </summary>
        ScheduleImportResult ImportFromXml(string filePath);

        /// <summary>
        /// Auto-détecte le format (CSV ou XML) et importe
        /// </summary>
        ScheduleImportResult Import(string filePath);

        /// <summary>
        /// Filtre de fichier pour les dialogues OpenFileDialog
        /// </summary>
        string SupportedFormatsFilter { get; }
    }

    /// <summary>
    /// Interface pour le service de comparaison de versions de modèles BIM
    /// </summary>
    public interface IModelComparisonService
    {
        /// <summary>
        /// Compare deux versions de modèle et retourne le résultat complet.
        /// </summary>
        Task<VersionComparisonResult> CompareVersionsAsync(
            List<BimElement> baseline,
            List<BimElement> current,
            VersionComparisonOptions options);

        /// <summary>
        /// Retourne un résultat filtré par discipline BIM.
        /// </summary>
        VersionComparisonResult FilterByDiscipline(
            VersionComparisonResult fullResult,
            string discipline);

        /// <summary>
        /// Retourne un résultat filtré par catégorie d'élément.
        /// </summary>
        VersionComparisonResult FilterByCategory(
            VersionComparisonResult fullResult,
            string category);

        /// <summary>
        /// Exporte le résultat de comparaison en JSON.
        /// </summary>
        string ExportComparisonToJson(VersionComparisonResult result);

        /// <summary>
        /// Exporte le résultat de comparaison en CSV.
        /// </summary>
        string ExportComparisonToCsv(VersionComparisonResult result);
    }

    /// <summary>
    /// Calcul du score qualité à partir des résultats de règles.
    /// </summary>
    public interface IQualityScoreService
    {
        /// <summary>
        /// The second overload also receives the rule definitions alongside the results.
        /// </summary>
        QualityScoreResult Compute(int totalElements, List<RuleResult> results);
        QualityScoreResult Compute(int totalElements, List<RuleResult> results, List<RuleDefinition> rules);
    }

    /// <summary>
    /// Construit et sauvegarde un instantané d'analyse
    /// </summary>
    public interface IAnalysisSnapshotBuilder
    {
        /// <summary>
        /// The mode and the quality score are passed in by the caller and saved with the snapshot;
        /// they are not recomputed here.
        /// </summary>
        void BuildAndSave(List<BimElement> elements, List<RuleResult> results, string mode, string modelPath, double qualityScore);
    }

    /// <summary>
    /// Extracteur unifié pour obtenir l'IBimExtractor approprié
    /// </summary>
    public interface IExtractorFactory
    {
        /// <summary>
        /// The parameter is a string even though its name also mentions a document; IsRevitDocument
        /// takes an object for that case.
        /// </summary>
        IBimExtractor CreateExtractor(string filePathOrDocument);
        List<string> GetSupportedExtensions();
        /// <summary>
        /// Typed as object so Core carries no dependency on the Revit API.
        /// </summary>
        bool IsRevitDocument(object document);
    }

    public interface IConstructionPhasingService
    {
        PhasingReport GeneratePhasing(List<BimElement> elements, PhasingOptions options);
        /// <summary>
        /// The step is an index into the phasing held by the given report.
        /// </summary>
        List<BimElement> GetElementsAtStep(PhasingReport report, int step);
    }

    /// <summary>
    /// Interface du service PMR & Accessibilité
    /// </summary>
    public interface IPmrAccessibilityService
    {
        /// <summary>
        /// Analyse l'accessibilité PMR du modèle BIM.
        /// </summary>
        PmrAccessibilityReport CheckAccessibility(List<BimElement> elements, string modelPath);

        /// <summary>
        /// Génère les corrections actionnables à partir d'un rapport PMR.
        /// </summary>
        PmrCorrectionResult GeneratePmrCorrections(PmrAccessibilityReport pmrReport);
    }

    /// <summary>
    /// Interface du service de détection de conflits 3D (Clash Detection)
    /// </summary>
    public interface IClashDetectionService
    {
        /// <summary>
        /// A cancellation token is required here, unlike the optional ones on the extractor
        /// interfaces.
        /// </summary>
        Task<ClashDetectionReport> DetectClashesAsync(IEnumerable<BimElement> elements, IEnumerable<ClashTest> tests, CancellationToken cancellationToken);
        List<ClashTest> GetDefaultTests();
        /// <summary>
        /// Callers must handle a null result when no box can be obtained for the element.
        /// </summary>
        BimBoundingBox3D GetBoundingBoxOrNull(BimElement element);
    }

    /// <summary>
    /// Interface du service d'analyse sécurité incendie ERP / compartimentage REI
    /// </summary>
    public interface IFireSafetyService
    {
        Task<FireSafetyResult> AnalyzeAsync(IEnumerable<BimElement> elements, FireSafetyOptions options);
        /// <summary>
        /// The erpType argument takes the same values as FireSafetyOptions.ErpType ("ERP" or
        /// "IGH").
        /// </summary>
        List<ErpClassificationRule> GetDefaultRules(string erpType);
    }

    /// <summary>
    /// Interface d'export des résultats de sécurité incendie
    /// </summary>
    public interface IFireSafetyExportService
    {
        void ExportExcel(FireSafetyResult result, string outputPath);
        void ExportPdf(FireSafetyResult result, string outputPath);
        void ExportJson(FireSafetyResult result, string outputPath);
    }

    /// <summary>
    /// Service de quantités intelligentes IFC.
    /// </summary>
    public interface ISmartQuantityService
    {
        /// <summary>
        /// Extrait les quantités intelligentes d'un lot d'éléments.
        /// </summary>
        /// <param name="elements">Éléments BIM à analyser</param>
        /// <param name="mappingRules">Règles de mapping</param>
        /// <param name="modelPath">Chemin du modèle source</param>
        SmartQuantityReport ExtractSmartQuantities(List<BimElement> elements,
            List<QuantityMappingRule> mappingRules, string modelPath);
    }

    /// <summary>
    /// Interface du service de dashboard santé du modèle BIM.
    /// </summary>
    public interface IModelHealthDashboardService
    {
        ModelHealthDashboard BuildDashboard(
            List<BimElement> elements,
            ValidationReport validationReport,
            List<RuleResult> ruleResults,
            CharterComplianceReport charterReport,
            string modelPath);
    }

    /// <summary>
    /// Interface du service de correction automatique
    /// </summary>
    public interface IAutoCorrectionService
    {
        AutoCorrectionReport GenerateCorrections(
            ValidationReport validationReport,
            ModelHealthDashboard healthDashboard,
            List<BimElement> elements,
            string modelPath);
    }

    /// <summary>
    /// Interface du service de gestion de la charte BIM.
    /// </summary>
    public interface IBimCharterComplianceService
    {
        /// <summary>
        /// Vérifie la conformité du modèle BIM par rapport à la charte.
        /// </summary>
        CharterComplianceReport CheckCompliance(
            List<BimElement> elements,
            BimCharterDefinition charter,
            string modelPath);
    }

    /// <summary>
    /// Interface pour le service d'exploitation des données BIM
    /// </summary>
    public interface IDataExploitationService
    {
        /// <summary>
        /// Filtre les éléments BIM selon les critères fournis
        /// </summary>
        List<BimElement> QueryElements(List<BimElement> elements, ElementQueryFilter filter);

        /// <summary>
        /// Exporte les éléments filtrés en JSON
        /// </summary>
        string ExportElementsToJson(List<BimElement> elements);

        /// <summary>
        /// Exporte les éléments filtrés en CSV
        /// </summary>
        string ExportElementsToCsv(List<BimElement> elements);

        /// <summary>
        /// Exporte un rapport de validation en JSON
        /// </summary>
        string ExportValidationReportToJson(ValidationReport report);

        /// <summary>
        /// Exporte un tableau de bord de santé en JSON
        /// </summary>
        string ExportHealthDashboardToJson(ModelHealthDashboard dashboard);

        /// <summary>
        /// Exporte un rapport de conformité charte en JSON
        /// </summary>
        string ExportCharterReportToJson(CharterComplianceReport report);

        /// <summary>
        /// Calcule les statistiques par type/catégorie/niveau
        /// </summary>
        DataStatisticsReport ComputeStatistics(List<BimElement> elements);

        /// <summary>
        /// Génère un rapport d'audit complet combinant tous les services
        /// </summary>
        string ExportFullAuditReportToJson(
            List<BimElement> elements,
            ValidationReport validationReport,
            ModelHealthDashboard dashboard,
            CharterComplianceReport charterReport,
            string modelPath);
    }

    /// <summary>
    /// Cache des éléments extraits par source
    /// </summary>
    public interface IElementCacheService
    {
        /// <summary>
        /// Returns null when nothing is cached for the key, so callers must check before use.
        /// </summary>
        List<BimElement> GetOrNull(string sourceKey);
        void Set(string sourceKey, List<BimElement> elements);
        void Invalidate(string sourceKey);
        void Clear();
    }

    /// <summary>
    /// Interface du service de prédiction IA de qualité BIM
    /// Prédit la note de qualité attendue à partir de propriétés du modèle
    /// </summary>
    public interface IQualityPredictionService
    {
        /// <summary>
        /// Prédit la note de qualité à partir des features du modèle.
        /// </summary>
        QualityPredictionResult Predict(QualityPredictionInput input);

        /// <summary>
        /// Extrait rapidement les métriques d'entrée depuis une liste d'éléments.
        /// </summary>
        QualityPredictionInput ExtractQuickMetrics(List<BimElement> elements);

        /// <summary>
        /// Indique si le modèle ML est prêt à prédire (assez de données d'entraînement).
        /// </summary>
        bool IsModelReady { get; }

        /// <summary>
        /// Nombre minimum d'échantillons nécessaires pour entraîner un modèle fiable.
        /// </summary>
        int MinimumSamplesRequired { get; }

        /// <summary>
        /// Enregistre un échantillon d'entraînement pour le feedback loop.
        /// </summary>
        void RecordFeedback(double predictedScore, double actualScore, string modelPath,
            string algorithm, int trainingSampleCount);

        /// <summary>
        /// Retourne le rapport de précision du modèle actuel.
        /// </summary>
        PredictionAccuracyReport GetAccuracyReport();

        /// <summary>
        /// Force le ré-entraînement du modèle.
        /// </summary>
        void InvalidateModel();
    }

    /// <summary>
    /// Interface du service d'analyse carbone et impact environnemental BIM
    /// Évalue l'impact GWP des matériaux selon la RE2020 bas carbone
    /// </summary>
    public interface ICarbonEstimationService
    {
        /// <summary>
        /// Estime l'empreinte carbone des éléments BIM.
        /// </summary>
        /// <param name="elements">Éléments IFC du modèle</param>
        /// <param name="referenceAreaM2">Surface de référence en m² (SHAB)</param>
        /// <param name="modelPath">Chemin du modèle source</param>
        CarbonEstimationReport EstimateCarbon(List<BimElement> elements, double referenceAreaM2, string modelPath);

        /// <summary>
        /// Estime l'empreinte carbone avec options personnalisées.
        /// </summary>
        CarbonEstimationReport EstimateCarbon(List<BimElement> elements, double referenceAreaM2,
            string modelPath, CarbonEstimationOptions options);
    }

    /// <summary>
    /// Interface du service de rapport RE2020 certifié
    /// </summary>
    public interface IRe2020CertifiedReportService
    {
        Re2020CertifiedReportResult GenerateCertifiedReport(string outputPath, CarbonEstimationReport carbonReport, Re2020CertifiedReportOptions options);
        /// <summary>
        /// Compares the file against a hash supplied by the caller and returns the outcome as a
        /// bool.
        /// </summary>
        bool VerifyReportIntegrity(string pdfFilePath, string expectedHash);
        List<Re2020ReportHistoryEntry> GetReportHistory();
        void RemoveHistoryEntry(string reportId);
    }

    /// <summary>
    /// Interface du service de traitement par lot BIM
    /// Permet de traiter un répertoire entier de fichiers IFC/Revit
    /// </summary>
    public interface IBatchProcessingService
    {
        /// <summary>
        /// Traite tous les fichiers IFC/Revit d'un répertoire
        /// </summary>
        /// <param name="directoryPath">Chemin du répertoire contenant les fichiers IFC/Revit</param>
        /// <param name="includeSubdirectories">Inclure les sous-répertoires</param>
        /// <param name="cancellationToken">Token d'annulation</param>
        /// <param name="progress">Rapport de progression</param>
        Task<BatchProcessingResult> ProcessDirectoryAsync(string directoryPath,
            bool includeSubdirectories, CancellationToken cancellationToken,
            IProgress<BatchProgressInfo> progress);
    }

    /// <summary>
    /// Interface du service de détection d'anomalies BIM
    /// </summary>
    public interface IAnomalyDetector
    {
        /// <summary>
        /// Analyse les éléments BIM pour détecter des anomalies
        /// </summary>
        /// <param name="elements">Éléments BIM à analyser</param>
        /// <param name="results">Résultats des règles statiques (pour contexte)</param>
        /// <returns>Liste des anomalies détectées</returns>
        Task<List<Anomaly>> DetectAsync(List<BimElement> elements, List<RuleResult> results);
    }

    /// <summary>
    /// Interface du service d'export chiffrage BPU/DPGF
    /// </summary>
    public interface IChiffrageExportService
    {
        /// <summary>
        /// Construit le bordereau de chiffrage
        /// </summary>
        /// <param name="elements">Éléments BIM à analyser</param>
        /// <param name="mappingRules">Règles de mapping</param>
        /// <param name="modelPath">Chemin du modèle source</param>
        /// <returns>Rapport chiffré</returns>
        BordereauReport BuildBordereau(List<BimElement> elements, List<RevitParameterMapping> mappingRules, string modelPath);

        /// <summary>
        /// Exporte le bordereau de chiffrage en fichier.
        /// </summary>
        /// <param name="bordereau">Rapport de chiffrage à exporter</param>
        /// <param name="outputPath">Chemin du fichier de sortie</param>
        /// <param name="format">Format d'export</param>
        ChiffrageExportResult Export(BordereauReport bordereau, string outputPath, ChiffrageFormat format);
    }

    /// <summary>
    /// Interface pour le service d'export des corrections IFC vers Autodesk Revit/Dynamo.
    /// </summary>
    public interface IDynamoExportService
    {
        /// <summary>
        /// Exporte un script de corrections en fichier JSON compatible Dynamo.
        /// </summary>
        void ExportToDynamo(CorrectionScript script, string outputPath);

        /// <summary>
        /// Exporte tous les scripts d'un rapport de corrections vers un dossier.
        /// </summary>
        List<string> ExportAllToDynamo(AutoCorrectionReport report, string outputDirectory);

        /// <summary>
        /// Génère la version JSON complète d'un script Dynamo.
        /// </summary>
        string GenerateDynamoJson(CorrectionScript script);
    }

    /// <summary>
    /// Abstraction for assembly integrity verification.
    /// </summary>
    public interface IAssemblyIntegrityChecker
    {
        /// <summary>
        /// Returns the integrity hash of the assembly, or null when it cannot be determined.
        /// </summary>
        string GetIntegrityHashOrNull();
    }

    /// <summary>
    /// Interface for validating extracted BIM elements (post-extraction quality checks).
    /// Distinct from IIfcValidator which validates raw IFC files.
    /// </summary>
    public interface IElementValidationService
    {
        /// <summary>
        /// Validates extracted elements and produces a ValidationReport.
        /// </summary>
        ValidationReport ValidateExtractedElements(List<BimElement> elements, string sourceName);
    }

    /// <summary>
    /// Service de score pondéré du modèle.
    /// </summary>
    public interface ISmartScoringService
    {
        /// <summary>
        /// Calcule un SmartScoringReport avec sous-scores pondérés.
        /// </summary>
        SmartScoringReport Analyze(List<BimElement> elements, List<RuleResult> ruleResults, ValidationReport validationReport, string modelPath);
    }

    /// <summary>
    /// Vérification de signature de licence.
    /// </summary>
    public interface ILicenseSignatureVerifier
    {
        /// <summary>
        /// Reports failure through its return value; the PEM is passed per call rather than held by
        /// the verifier.
        /// </summary>
        bool Verify(string payload, string base64Signature, string publicKeyPem);
    }

    /// <summary>
    /// Fournisseur de la clé publique embarquée.
    /// </summary>
    public interface IEmbeddedPublicKeyProvider
    {
        /// <summary>
        /// Null means no key is available, and callers must then treat signatures as unverifiable.
        /// </summary>
        string GetPublicKeyPemOrNull();
    }

    /// <summary>
    /// Fournisseur de tokens d'autorisation de fonctionnalités premium.
    /// </summary>
    public interface IFeatureAuthorizationProvider
    {
        /// <summary>
        /// Returns null when no token can be obtained, so callers must check before enabling the
        /// feature.
        /// </summary>
        Task<FeatureAuthorizationToken> RequestFeatureTokenOrNull(string featureName);
    }

    /// <summary>
    /// Indique si le calcul côté serveur est activé.
    /// </summary>
    public interface IServerComputeFeatureFlag
    {
        /// <summary>
        /// ServerComputeFeatureFlag implements this and fixes the value when it is constructed.
        /// </summary>
        bool IsServerComputeEnabled { get; }
    }
}
