// MelriLix/Services/ModelService.cs
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using MelriLix.Core.Configuration;
using MelriLix.Core.Licensing;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Service de gestion des modèles BIM – version sans contexte UI
    /// </summary>
    public class ModelService : IModelService
    {
        /// <summary>
        /// Loads BIM model elements from either a Revit document or an IFC file path, and
        /// validates, classifies and describes those sources. LoadModelAsync checks the license,
        /// then looks in the optional element cache, and only on a miss asks the extractor factory
        /// for an extractor and stores its result. Every source check defers to the factory's
        /// IsRevitDocument before treating the source as a string path. Caching applies only to
        /// existing file paths, never to Revit documents.
        /// </summary>
        private readonly IExtractorFactory _extractorFactory;
        private readonly ILogger _logger;
        private readonly IConfigurationManager _configManager;
        private readonly ILicenseManager _licenseManager;
        private readonly IElementCacheService _cacheService;

        public ModelService(
            IExtractorFactory extractorFactory,
            ILogger logger,
            IConfigurationManager configManager,
            ILicenseManager licenseManager,
            IElementCacheService cacheService = null)
        {
            _extractorFactory = extractorFactory ?? throw new ArgumentNullException(nameof(extractorFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
            // The license manager and cache are not null-checked, unlike the three dependencies
            // above. A null cache service turns caching off in LoadModelAsync.
            _licenseManager = licenseManager;
            _cacheService = cacheService;
        }

        public async Task<List<BimElement>> LoadModelAsync(
            object source,
            System.Threading.CancellationToken cancellationToken = default,
            IProgress<int> progress = null)
        {
            // This runs outside the try block, so whatever it throws reaches the caller without
            // the error logging below.
            LicenseGuard.EnsureValid(_licenseManager);
            try
            {
                _logger.Info($"Chargement du modèle: {GetSourceDescription(source)}");

                // Vérifier le cache d'abord (uniquement pour les fichiers IFC)
                string cacheKey = GetCacheKeyOrNull(source);
                // The cache is consulted only when a cache service was supplied and the source is
                // an existing, non-Revit file path. A hit returns the stored list and skips
                // extraction completely.
                if (_cacheService != null && cacheKey != null)
                {
                    var cachedElements = _cacheService.GetOrNull(cacheKey);
                    if (cachedElements != null)
                    {
                        _logger.Info($"{cachedElements.Count} éléments chargés depuis le cache");
                        return cachedElements;
                    }
                }

                // Extraction sans contexte UI - chaque extracteur gère son propre thread
                var extractor = _extractorFactory.CreateExtractor(source.ToString());
                // Passer le progress directement à l'extracteur pour des updates UI
                var elements = await extractor.ExtractElementsAsync(null, cancellationToken, progress);

                // Mettre en cache le résultat
                if (_cacheService != null && cacheKey != null && elements != null)
                {
                    // A null result is never cached, so the next call with the same path extracts
                    // again.
                    _cacheService.Set(cacheKey, elements);
                }

                _logger.Info($"{elements.Count} éléments chargés");
                return elements;
            }
            catch (OperationCanceledException)
            {
                // This catch must stay ahead of the general one. Cancellation is logged as a
                // warning, not an error, and then rethrown unchanged.
                _logger.Warning("Chargement du modèle annulé par l'utilisateur");
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error($"Erreur chargement modèle: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns false rather than throwing. Any exception raised while checking is logged and
        /// turned into false.
        /// </summary>
        public bool ValidateModel(object source)
        {
            try
            {
                // Si c'est un chemin de fichier
                if (source is string filePath)
                {
                    // String sources are checked in this order: the file exists, it is non-empty,
                    // and it ends in ".ifc". The first failure logs a warning and returns. For
                    // example, "site.IFC" passes the extension test because the comparison ignores
                    // case.
                    if (!File.Exists(filePath))
                    {
                        _logger.Warning($"Fichier introuvable: {filePath}");
                        return false;
                    }

                    var fileInfo = new FileInfo(filePath);
                    if (fileInfo.Length == 0)
                    {
                        _logger.Warning("Fichier vide");
                        return false;
                    }

                    if (!filePath.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.Warning($"Extension non supportée: {Path.GetExtension(filePath)}");
                        return false;
                    }

                    return true;
                }

                // Vérifier si c'est un document Revit
                if (_extractorFactory.IsRevitDocument(source))
                {
                    return true;
                }

                _logger.Warning("Source de modèle non reconnue");
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error($"Erreur validation modèle: {ex.Message}", ex);
                return false;
            }
        }

        public string GetModelInfo(object source)
        {
            var modelType = GetModelType(source);

            switch (modelType)
            {
                case ModelType.Revit:
                    return "Modèle Revit actif";

                case ModelType.IFC:
                    return $"Fichier IFC: {source}";

                default:
                    return "Source de modèle inconnue";
            }
        }

        /// <summary>
        /// Unlike ValidateModel, this only looks at the ".ifc" suffix and does not check that the
        /// file exists. A missing "a.ifc" is still classed as IFC.
        /// </summary>
        public ModelType GetModelType(object source)
        {
            if (_extractorFactory.IsRevitDocument(source))
            {
                return ModelType.Revit;
            }

            if (source is string path)
            {
                if (path.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase))
                    return ModelType.IFC;
            }

            return ModelType.Unknown;
        }

        private string GetSourceDescription(object source)
        {
            // Ne pas essayer de cast en Document Revit directement
            if (_extractorFactory.IsRevitDocument(source))
            {
                return "Document Revit actif";
            }

            // Si c'est un chemin de fichier
            if (source is string filePath)
            {
                return $"Fichier: {Path.GetFileName(filePath)}";
            }

            // For a null source this yields "Inconnu", so logging a null source does not throw.
            return source?.ToString() ?? "Inconnu";
        }

        /// <summary>
        /// Retourne la clé de cache pour une source (chemin fichier complet) ou null
        /// pour les sources non-fichier (Revit, etc.)
        /// </summary>
        private string GetCacheKeyOrNull(object source)
        {
            // Documents Revit n'ont pas de chemin fichier stable
            if (_extractorFactory.IsRevitDocument(source))
            {
                return null;
            }

            // Si c'est un chemin de fichier, utiliser le chemin complet comme clé
            if (source is string path && File.Exists(path))
            {
                return path;
            }

            return null;
        }
    }
}
