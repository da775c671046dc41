/*
 * Registers the application's services as singletons in a Microsoft dependency injection container
 * and builds a provider from them. AddCoreServices fills the collection layer by layer. Several
 * feature services are registered twice: once as a concrete class, and once as an interface whose
 * factory passes that instance to a Secured counterpart along with SecuredFeatureExecutor, or for
 * carbon, along with licensing and compute dependencies. One LicenseManager instance is shared
 * behind three interfaces. The last step reads settings through a temporary provider and adds a
 * Redis cache only when a connection string is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Security;
using MelriLix.Core.Analytics;
using MelriLix.Core.Configuration;
using MelriLix.Core.Licensing;
using MelriLix.Bootstrapper;
using MelriLix.Core.Telemetry;
using MelriLix.Core.Caching;
using MelriLix.Core.Logging;
using MelriLix.Core.Rules;
using MelriLix.Core.Services;
using MelriLix.Core.Services.Security;
using MelriLix.Core.Spatial;
using MelriLix.Core.Updates;

namespace MelriLix.Bootstrapper
{
    public static class ServiceConfiguration
    {
        /// <summary>
        /// Builds the final provider after all registrations. Singletons live in the provider
        /// returned here, so callers must keep and reuse it rather than building another from the
        /// same collection.
        /// </summary>
        public static IServiceProvider ConfigureServices(IServiceCollection services)
        {
            // 1. Configuration et Rules (UNIQUE)
            AddCoreServices(services);

            return services.BuildServiceProvider();
        }

        /// <summary>
        /// Written as an extension method returning the same collection, so it can be chained.
        /// Factory lambdas run only on first resolution, so a factory may name a service registered
        /// further down, such as ILicenseManager below.
        /// </summary>
        public static IServiceCollection AddCoreServices(this IServiceCollection services)
        {
            // ========== LAYER 0: Configuration (CRITIQUE) ==========
            services.AddSingleton<IConfigurationService, ConfigurationService>();
            services.AddSingleton<MelriLix.Core.Configuration.IConfigurationManager, MelriLix.Core.Configuration.ConfigurationManager>();

            // ========== LAYER 1: Infrastructure ==========
            services.AddSingleton<ILogger, MelriLix.Core.Logging.CompositeLogger>();
            services.AddSingleton<ITelemetryService, OptInTelemetryService>();
            services.AddSingleton<IServerComputeFeatureFlag, ServerComputeFeatureFlag>();
            services.AddSingleton<IAssemblyIntegrityChecker, AssemblyIntegrityChecker>();
            services.AddSingleton<Core.Services.Security.SecuredFeatureExecutor>();

            // ========== LAYER 2: Licensing ==========
            services.AddSingleton<MelriLix.Core.Services.RuleEngine>(provider =>
            {
                // The engine is built with an empty rule list, so any rules it applies must reach
                // it by other means than this constructor argument.
                var logger = provider.GetRequiredService<ILogger>();
                var licenseManager = provider.GetRequiredService<MelriLix.Core.Licensing.ILicenseManager>();
                return new MelriLix.Core.Services.RuleEngine(new System.Collections.Generic.List<MelriLix.Core.Rules.RuleDefinition>(), logger, licenseManager);
            });

            // Enregistrer le HybridRuleEngine comme IRuleEngine principal
            services.AddSingleton<IRuleEngine, HybridRuleEngine>();

            // ========== LAYER 3: Core BIM Services ==========
            services.AddSingleton<IModelService, ModelService>();
            services.AddSingleton<IExportService, ExcelExporter>();
            // Registered only as its concrete type, so consumers must request PdfExporter
            // directly; IExportService resolves to the Excel exporter.
            services.AddSingleton<PdfExporter>();

            // Services pour récupérer et valider les vrais données du modèle Revit
            services.AddSingleton<IElementCacheService, ElementCacheService>();
            services.AddSingleton<IElementValidationService, ElementValidationService>();
            // The concrete score service stays resolvable on its own, while the interface maps to
            // the hybrid implementation.
            services.AddSingleton<QualityScoreService>();
            services.AddSingleton<IQualityScoreService, HybridQualityScoreService>();
            services.AddSingleton<AnalysisHistoryService>();

            services.AddSingleton<IAnalysisSnapshotBuilder, AnalysisSnapshotBuilder>();
            services.AddSingleton<IBimCharterComplianceService, BimCharterComplianceService>();

            // ========== LAYER 5: Model Health Dashboard ==========
            services.AddSingleton<ModelHealthDashboardService>();
            // The undecorated dashboard service is registered above so this factory can resolve
            // it; anyone asking for the interface gets the secured instance instead.
            services.AddSingleton<IModelHealthDashboardService>(sp =>
                new SecuredModelHealthDashboardService(
                    sp.GetRequiredService<ModelHealthDashboardService>(),
                    sp.GetRequiredService<Core.Services.Security.SecuredFeatureExecutor>()));

            // ========== LAYER 5: Quantitatifs intelligents (BPU/DPGF) ==========
            services.AddSingleton<SmartQuantityService>();
            services.AddSingleton<ISmartQuantityService>(sp =>
                new SecuredSmartQuantityService(
                    sp.GetRequiredService<SmartQuantityService>(),
                    sp.GetRequiredService<Core.Services.Security.SecuredFeatureExecutor>()));

            // ========== LAYER 5b: Bilan carbone automatique ==========
            services.AddSingleton<CarbonEstimationService>();
            // FeatureGuard is registered here because the carbon factory below resolves it.
            services.AddSingleton<Core.Licensing.FeatureGuard>();
            // Resolving this also resolves IComputeGateway, ILicenseManager and the configuration
            // manager, so it fails if any of them cannot be built.
            services.AddSingleton<ICarbonEstimationService>(sp =>
                new SecuredCarbonEstimationService(
                    sp.GetRequiredService<CarbonEstimationService>(),
                    sp.GetRequiredService<IComputeGateway>(),
                    sp.GetRequiredService<Core.Licensing.FeatureGuard>(),
                    sp.GetRequiredService<ILicenseManager>(),
                    sp.GetRequiredService<MelriLix.Core.Configuration.IConfigurationManager>(),
                    sp.GetRequiredService<ILogger>()));

            // ========== LAYER 5c: Rapport Re2020 Certifié CSTB ==========
            services.AddSingleton<IRe2020CertifiedReportService, Re2020CertifiedReportService>();

            // ========== LAYER 5d: CCTP Forensics + Marketplace Orchestrator ==========
            services.AddSingleton<ChiffrageExportService>();
            // Same pattern as the dashboard: the concrete export service is passed into the
            // secured wrapper that the interface returns.
            services.AddSingleton<IChiffrageExportService>(sp =>
                new SecuredChiffrageExportService(
                    sp.GetRequiredService<ChiffrageExportService>(),
                    sp.GetRequiredService<Core.Services.Security.SecuredFeatureExecutor>()));

            // ========== LAYER 5: Advanced BIM quality + automation ==========
            services.AddSingleton<IDataExploitationService, DataExploitationService>();
            services.AddSingleton<IAutoCorrectionService, AutoCorrectionService>();
            services.AddSingleton<IDynamoExportService, DynamoExportService>();
            services.AddSingleton<IPmrAccessibilityService, PmrAccessibilityService>();
            services.AddSingleton<ISmartScoringService, SmartScoringService>();
            services.AddSingleton<IQualityPredictionService, QualityPredictionService>();
            services.AddSingleton<IModelComparisonService, ModelComparisonService>();
            services.AddSingleton<BatchProcessingService>();
            // The batch service follows the same concrete-plus-secured pattern.
            services.AddSingleton<IBatchProcessingService>(sp =>
                new SecuredBatchProcessingService(
                    sp.GetRequiredService<BatchProcessingService>(),
                    sp.GetRequiredService<Core.Services.Security.SecuredFeatureExecutor>()));

            // ========== LAYER 5: Clash detection, phasing, schedule ==========
            // BcfExportService est disponible pour les contextes Revit ET non-Revit (WPF/CLI).
            services.AddSingleton<MelriLix.Core.Services.BcfExportService>();
            services.AddSingleton<IClashDetectionService, ClashDetectionService>();
            services.AddSingleton<ClashBcfExportService>();
            services.AddSingleton<ClashExcelExportService>();
            services.AddSingleton<IConstructionPhasingService, ConstructionPhasingService>();
            services.AddSingleton<PhasingExportService>();
            services.AddSingleton<IScheduleImportService, ScheduleImportService>();
            services.AddSingleton<ITaskElementLinkingService, TaskElementLinkingService>();
            services.AddSingleton<ITemporalConflictDetector, TemporalConflictDetector>();
            services.AddSingleton<ScheduleExportService>();

            // ========== LAYER 5: FireSafety + Thermal ==========
            // Les services concrets pures calc (FireSafetyService, ThermalComplianceService, etc.)
            // sont enregistrés ici car ils n'appellent pas l'API Revit.
            services.AddSingleton<IFireSafetyService, FireSafetyService>();
            services.AddSingleton<IFireSafetyExportService, FireSafetyExportService>();
            services.AddSingleton<IThermalDataExtractor, ThermalDataExtractor>();
            services.AddSingleton<ThermalComplianceService>();
            services.AddSingleton<ThermalBridgeDetector>();
            services.AddSingleton<ThermalReportGenerator>();

            // ========== LAYER 6: Analytics ==========
            services.AddSingleton<IStatisticsCalculator, StatisticsCalculator>();
            services.AddSingleton<IAnomalyDetector, AnomalyDetector>();
            services.AddSingleton<ITrendAnalyzer, TrendAnalyzer>();
            services.AddSingleton<AnalyticsEngine>();

            // ========== LAYER 5: PRO services ==========
            services.AddSingleton<ILicenseSignatureVerifier, LicenseSignatureVerifier>();
            // LicenseManager is registered once as a concrete singleton; the three interface
            // registrations that follow forward to it, so every caller of ILicenseManager,
            // IEmbeddedPublicKeyProvider and IFeatureAuthorizationProvider shares one instance and
            // its state.
            services.AddSingleton<LicenseManager>();
            services.AddSingleton<ILicenseManager>(sp => sp.GetRequiredService<LicenseManager>());
            services.AddSingleton<IEmbeddedPublicKeyProvider>(sp => sp.GetRequiredService<LicenseManager>());

            // ========== LAYER 5: Server Compute Engine ==========
            services.AddSingleton<IFeatureAuthorizationProvider>(sp => sp.GetRequiredService<LicenseManager>());
            services.AddSingleton<IComputeCache, ComputeCache>();
            services.AddSingleton<IServerComputeService, ServerComputeService>();
            // The gateway receives its own HttpClient built with a pinned handler, separate from
            // the shared HttpClient singleton registered below, so the 15-second timeout there
            // does not apply to it.
            services.AddSingleton<IComputeGateway>(sp => new ComputeGateway(
                httpClient: new HttpClient(CertificatePinning.CreatePinnedHandler())
                {
                    Timeout = System.Threading.Timeout.InfiniteTimeSpan,
                    BaseAddress = new Uri("https://compute.example/v1/")
                },
                licenseManager: sp.GetRequiredService<MelriLix.Core.Licensing.ILicenseManager>(),
                signatureVerifier: sp.GetRequiredService<MelriLix.Core.Abstractions.ILicenseSignatureVerifier>(),
                publicKeyProvider: sp.GetRequiredService<MelriLix.Core.Abstractions.IEmbeddedPublicKeyProvider>(),
                logger: sp.GetRequiredService<MelriLix.Core.Abstractions.ILogger>()));

            // ========== LAYER 6: Spatial Indexer ==========
            services.AddSingleton<ISpatialIndexer, SimpleSpatialIndexer>();

            // ========== LAYER 7: Updates ==========
            services.AddSingleton<HttpClient>(_ => new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15)
            });

            // Gets the shared HttpClient singleton, so update checks are bounded by its 15-second
            // timeout.
            services.AddSingleton(sp => new MelriLix.Core.Updates.UpdateCheckClient(
                sp.GetRequiredService<HttpClient>(),
                "https://downloads.example"));

            // Must run after the configuration and logger registrations, because it builds a
            // provider from what has been registered so far.
            RegisterRedisCacheIfConfigured(services);

            return services;
        }

        /// <summary>
        /// Reads the Redis connection string from settings at registration time and adds
        /// ICacheService only when one is present; otherwise no ICacheService is registered by this
        /// method.
        /// </summary>
        private static void RegisterRedisCacheIfConfigured(IServiceCollection services)
        {
            string? redisConnection = null;

            try
            {
                // A throwaway container built from the current registrations: singletons it
                // creates, such as the configuration manager, are separate instances from those in
                // the final provider and are disposed with it at the end of the try block.
                using var tempProvider = services.BuildServiceProvider();
                // Each null-conditional step makes a missing manager, settings object or
                // Performance section yield null instead of throwing.
                redisConnection = tempProvider.GetService<IConfigurationManager>()
                    ?.GetSettings()?.Performance?.RedisConnectionString;
            }
            catch
            {
                // Any failure while building or reading falls back to null, so an unreadable
                // configuration skips the cache rather than stopping registration.
                redisConnection = null;
            }

            // Null, empty and whitespace-only strings, for example "   ", all leave the cache
            // unregistered.
            if (string.IsNullOrWhiteSpace(redisConnection))
            {
                return;
            }

            // The trimmed value is captured by the factory below, so the cache uses the string as
            // read at registration time, even if settings change later.
            var normalizedConnection = redisConnection.Trim();

            services.AddSingleton<ICacheService>(sp =>
                new RedisCacheService(normalizedConnection, sp.GetRequiredService<ILogger>()));
        }
    }

    /// <summary>
    /// Logger simple qui écrit dans un fichier
    /// </summary>
    public class SimpleLogger : ILogger
    {
        /// <summary>
        /// Fixed once in the constructor, so every entry from this instance goes to the file named
        /// after the day it was created, even after midnight.
        /// </summary>
        private readonly string _logPath;
        private readonly MelriLix.Core.Configuration.ConfigurationManager _configManager;

        public SimpleLogger(MelriLix.Core.Configuration.ConfigurationManager configManager)
        {
            _configManager = configManager;
            // A logger created on 5 March 2024 writes to log_20240305.txt inside the folder
            // GetFullPath returns for Logs.
            _logPath = Path.Combine(_configManager.GetFullPath("Logs"), $"log_{DateTime.Now:yyyyMMdd}.txt");
            // Creates the Logs folder if it is missing. Unlike Log, errors here are not caught and
            // propagate out of the constructor.
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
        }

        public void Info(string message)
        {
            Log("INFO", message);
        }

        public void Warning(string message)
        {
            Log("WARN", message);
        }

        public void Error(string message, Exception? ex = null)
        {
            // Only the exception message is kept, not its type or stack trace. With no exception,
            // the text ends in a trailing space.
            Log("ERROR", message + " " + (ex != null ? ex.Message : null));
        }

        public void Debug(string message)
        {
            Log("DEBUG", message);
        }

        /// <summary>
        /// Shared by all four level methods. Each entry is one line with a local-time stamp and the
        /// level tag.
        /// </summary>
        private void Log(string level, string message)
        {
            try
            {
                var logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}\n";
                // The file is opened, appended to and closed on every call.
                File.AppendAllText(_logPath, logMessage);
                // Reached only when the file write succeeds; a failed write also skips the console
                // output.
                Console.Write(logMessage);
            }
            catch { }
        }
    }

    /// <summary>
    /// Configuration service that provides no rules of its own
    /// </summary>
    public class ConfigurationService : IConfigurationService
    {
        public List<RuleDefinition> LoadRules()
        {
            // A new empty list is returned on each call, so callers may modify it freely.
            return new List<RuleDefinition>();
        }
    }

    public interface IConfigurationService
    {
        /// <summary>
        /// Returns the rule definitions the configuration supplies; the implementation above
        /// returns none.
        /// </summary>
        List<RuleDefinition> LoadRules();
    }
}
