using System;
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Abstractions;
using MelriLix.Ifc.Adapters;

namespace MelriLix.Revit.Adapters
{
    /// <summary>
    /// Factory pour créer les extracteurs BIM appropriés
    /// </summary>
    public class RevitExtractorFactory : IExtractorFactory
    {
        private readonly IEnumerable<IBimExtractor> _extractors;
        private readonly ILogger _logger;

        public RevitExtractorFactory(
            IEnumerable<IBimExtractor> extractors,
            ILogger logger)
        {
            _extractors = extractors ?? throw new ArgumentNullException(nameof(extractors));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Crée l'extracteur approprié selon le type de fichier ou Document Revit
        /// </summary>
        public IBimExtractor CreateExtractor(string filePathOrDocument)
        {
            // Null and empty input are rejected before GetExtension, so the extension lookup
            // always gets a non-empty string.
            if (string.IsNullOrEmpty(filePathOrDocument))
                throw new ArgumentException("Chemin de fichier invalide", nameof(filePathOrDocument));

            // Argument and unsupported-format errors propagate unlogged. Any other failure is
            // logged and rethrown with `throw;`, keeping the original stack trace.
            try
            {
                // Déterminer l'extension du fichier s'il s'agit d'un chemin
                var extension = System.IO.Path.GetExtension(filePathOrDocument)?.ToLower();

                // Chercher un extracteur capable de traiter ce fichier
                var extractor = _extractors.FirstOrDefault(e => e.CanHandle(extension));

                // Any path no extractor claims, including one with no extension (an empty
                // extension is passed to CanHandle), falls back to the first registered
                // RevitExtractor, so NotSupportedException is raised only when none is registered.
                if (extractor == null)
                {
                    // Si c'est un document Revit en mémoire
                    var revitExtractor = _extractors.OfType<RevitExtractor>().FirstOrDefault();
                    if (revitExtractor != null)
                    {
                        _logger.Info("Extracteur Revit utilisé pour le document courant");
                        return revitExtractor;
                    }

                    throw new NotSupportedException($"Format non supporté: {extension}. " +
                        $"Formats supportés: {string.Join(", ", GetSupportedExtensions())}");
                }

                // Initialiser l'extracteur avec le fichier
                if (extractor is IfcExtractor ifcExtractor)
                {
                    // Only the IFC extractor receives the path. The registered instance itself is
                    // returned, not a new one, so each call re-initializes it with the latest
                    // file.
                    ifcExtractor.Initialize(filePathOrDocument);
                }

                _logger.Info($"Extracteur créé pour: {filePathOrDocument} ({extractor.GetSourceType()})");
                return extractor;
            }
            catch (Exception ex) when (!(ex is ArgumentException || ex is NotSupportedException))
            {
                _logger.Error($"Erreur création extracteur: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Retourne les extensions supportées
        /// </summary>
        public List<string> GetSupportedExtensions()
        {
            var extensions = new List<string>();

            // The list follows registration order. Two extractors of the same type add the
            // extension twice, and other extractor types add nothing.
            foreach (var extractor in _extractors)
            {
                if (extractor is RevitExtractor)
                    extensions.Add(".rvt");
                else if (extractor is IfcExtractor)
                    extensions.Add(".ifc");
            }

            return extensions;
        }

        /// <summary>
        /// Vérifie si un objet est un Document Revit
        /// </summary>
        public bool IsRevitDocument(object document)
        {
            return document is Autodesk.Revit.DB.Document;
        }
    }
}
