/*
 * Chooses a BIM extractor for a file path by its extension from the extractors given to the
 * constructor. CreateExtractor lowercases the extension, takes the first extractor whose CanHandle
 * accepts it, initializes it with the path if it is an IfcExtractor, then logs and returns it.
 * GetSupportedExtensions supplies the list shown when no extractor matches, and IsRevitDocument
 * always answers false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Abstractions;

namespace MelriLix.Ifc.Adapters
{
    /// <summary>
    /// Factory simplifiée IFC-only
    /// </summary>
    public class IfcExtractorFactory : IExtractorFactory
    {
        private readonly IEnumerable<IBimExtractor> _extractors;
        private readonly ILogger _logger;

        public IfcExtractorFactory(IEnumerable<IBimExtractor> extractors, ILogger logger)
        {
            _extractors = extractors ?? throw new ArgumentNullException(nameof(extractors));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public IBimExtractor CreateExtractor(string filePathOrDocument)
        {
            if (string.IsNullOrEmpty(filePathOrDocument))
                throw new ArgumentException("Chemin de fichier invalide", nameof(filePathOrDocument));

            try
            {
                // GetExtension keeps the dot, so "Model.IFC" gives ".ifc", the form passed to
                // CanHandle; a path without an extension yields an empty string and is rejected
                // below.
                var extension = System.IO.Path.GetExtension(filePathOrDocument)?.ToLower();

                if (string.IsNullOrEmpty(extension))
                    throw new ArgumentException($"Extension de fichier non trouvée: {filePathOrDocument}");

                // When several extractors accept the extension, enumeration order decides which
                // one is used.
                var extractor = _extractors.FirstOrDefault(e => e.CanHandle(extension));

                if (extractor == null)
                {
                    var supported = string.Join(", ", GetSupportedExtensions());
                    throw new NotSupportedException($"Format non supporté: {extension}. Formats supportés: {supported}");
                }

                // Initialiser l'extracteur si c'est un IfcExtractor
                if (extractor is IfcExtractor ifcExtractor)
                {
                    ifcExtractor.Initialize(filePathOrDocument);
                }

                _logger.Info($"Extracteur créé pour: {filePathOrDocument} ({extractor.GetSourceType()})");
                return extractor;
            }
            catch (Exception ex) when (!(ex is ArgumentException) && !(ex is NotSupportedException))
            {
                // Argument and NotSupported exceptions thrown above skip this log; any other
                // failure is logged, then rethrown with its stack trace kept.
                _logger.Error($"Erreur création extracteur: {ex.Message}", ex);
                throw;
            }
        }

        public List<string> GetSupportedExtensions()
        {
            var extensions = new List<string>();

            // Only IfcExtractor instances contribute, one ".ifc" entry each, so other extractor
            // types never appear in this list.
            foreach (var extractor in _extractors)
            {
                if (extractor is IfcExtractor)
                    extensions.Add(".ifc");
            }

            return extensions;
        }

        public bool IsRevitDocument(object document)
        {
            return false; // Toujours false pour IFC-only
        }
    }
}
