/*
 * Turns a version comparison into a BCF 2.1 archive in which each changed element becomes one
 * topic with its own markup file. ExportToBcf filters the deltas and builds every XML file as
 * UTF-8 bytes in an in-memory dictionary keyed by archive path. Only then does it write them all
 * to a zip in one pass, so no output file is created when there is nothing to export. The markup
 * builders map the change type to a topic type, priority and title, and assemble a plain-text
 * description and a small JSON reference, all passed through EscapeXml before insertion.
 * CountExportableDeltas applies the same filter without building anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Service d'export BCF 2.1 : génère un paquet BCF depuis une comparaison de versions.
    /// Chaque VersionDelta (changement/ajout/suppression) devient un Topic BCF.
    /// </summary>
    public class BcfExportService
    {
        private readonly ILogger _logger;

        public BcfExportService(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Export un résultat de comparaison au format BCF 2.1.
        /// </summary>
        /// <param name="comparisonResult">Résultat de la comparaison inter-versions.</param>
        /// <param name="outputPath">Chemin de sortie du fichier .bcfzip.</param>
        /// <param name="authorName">Nom de l'auteur des topics (défaut: nom d'utilisateur système).</param>
        /// <param name="changeTypes">Types de changement à exporter (défaut: tous sauf Unchanged).</param>
        /// <returns>True si l'export a réussi.</returns>
        public bool ExportToBcf(
            VersionComparisonResult comparisonResult,
            string outputPath,
            string authorName = null,
            IEnumerable<ChangeType> changeTypes = null)
        {
            // Argument errors are thrown before the try block and so reach the caller; every later
            // failure is logged and reported as false.
            if (comparisonResult == null)
                throw new ArgumentNullException(nameof(comparisonResult));
            if (string.IsNullOrEmpty(outputPath))
                throw new ArgumentException("Le chemin de sortie ne peut pas être vide.", nameof(outputPath));

            try
            {
                // A null authorName falls back to the operating system user name; an empty string
                // is kept as given and later written as an empty author element.
                string author = authorName ?? Environment.UserName;

                // Filtrer les deltas par type de changement
                var filter = changeTypes != null ? new HashSet<ChangeType>(changeTypes) : null;
                // Unchanged deltas are always excluded, even when Unchanged is listed in
                // changeTypes; a null changeTypes admits every other type, while an empty list
                // admits none, so the export then returns false.
                var exportableDeltas = comparisonResult.Deltas
                    .Where(d => d.Change != ChangeType.Unchanged)
                    .Where(d => filter == null || filter.Contains(d.Change))
                    .ToList();

                // Returns false without creating the output file, so a false result covers both an
                // empty selection and a failure.
                if (exportableDeltas.Count == 0)
                {
                    _logger.Info("BCF Export : aucun delta à exporter.");
                    return false;
                }

                // Construire le contenu en mémoire
                var files = new Dictionary<string, byte[]>();

                // Fichiers obligatoires BCF
                files["bcf.version"] = BuildVersionXml();
                // bcf.version and project.bcfp sit at the archive root, while each topic gets its
                // own folder.
                files["project.bcfp"] = BuildProjectXml(comparisonResult);

                // Un topic par delta
                foreach (var delta in exportableDeltas)
                {
                    // A fresh GUID per delta names the topic folder, so two deltas for the same
                    // element still get separate entries and no dictionary key is overwritten.
                    string topicGuid = Guid.NewGuid().ToString();
                    var markupContent = BuildMarkupXml(delta, comparisonResult, author);
                    files[$"{topicGuid}/markup.bcf"] = markupContent;
                }

                // Écrire le ZIP
                WriteBcfZip(outputPath, files);

                _logger.Info($"BCF Export : {exportableDeltas.Count} topic(s) exportés dans {outputPath}");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"Erreur export BCF : {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Compte le nombre de deltas exportables.
        /// </summary>
        public int CountExportableDeltas(VersionComparisonResult comparisonResult, IEnumerable<ChangeType> changeTypes = null)
        {
            // Applies the same filter as ExportToBcf, so a count of 0 means the export would
            // return false; a null comparison yields 0 here instead of throwing.
            if (comparisonResult == null) return 0;
            var filter = changeTypes != null ? new HashSet<ChangeType>(changeTypes) : null;
            return comparisonResult.Deltas
                .Where(d => d.Change != ChangeType.Unchanged)
                .Count(d => filter == null || filter.Contains(d.Change));
        }

        // --- Construction des fichiers XML BCF ---

        private static byte[] BuildVersionXml()
        {
            // The content is constant and declares version 2.1 both as an attribute and as
            // DetailedVersion.
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<Version VersionId=\"2.1\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"");
            sb.AppendLine("  xsi:noNamespaceSchemaLocation=\"version.xsd\">");
            sb.AppendLine("  <DetailedVersion>2.1</DetailedVersion>");
            sb.AppendLine("</Version>");
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        private static byte[] BuildProjectXml(VersionComparisonResult comparisonResult)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<ProjectExtension xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"");
            sb.AppendLine("  xsi:noNamespaceSchemaLocation=\"project.xsd\">");
            // The project id is a new GUID on every call, so two exports of the same comparison
            // carry different project ids.
            sb.AppendLine("  <Project ProjectId=\"" + EscapeXml(Guid.NewGuid().ToString()) + "\">");
            sb.AppendLine("    <Name>" + EscapeXml(BuildProjectTitle(comparisonResult)) + "</Name>");
            sb.AppendLine("  </Project>");
            sb.AppendLine("</ProjectExtension>");
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        private static byte[] BuildMarkupXml(VersionDelta delta, VersionComparisonResult comparisonResult, string author)
        {
            // For a Deleted delta this yields TopicType Issue and Priority Critical, and for Added
            // it yields Request and Minor.
            string topicType = MapChangeTypeToTopicType(delta.Change);
            string priority = MapChangeTypeToPriority(delta.Change);
            string title = BuildTopicTitle(delta);
            string description = BuildTopicDescription(delta, comparisonResult);

            // One UTC timestamp is used for both the creation and modified dates, so they are
            // equal in a freshly exported topic; T and Z are not format specifiers and are copied
            // into the text as they stand.
            var nowUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<Markup xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"");
            sb.AppendLine("  xsi:noNamespaceSchemaLocation=\"markup.xsd\">");
            sb.AppendLine("  <Topic Guid=\"" + EscapeXml(Guid.NewGuid().ToString()) + "\"");
            sb.AppendLine("         TopicType=\"" + EscapeXml(topicType) + "\"");
            sb.AppendLine("         TopicStatus=\"Open\"");
            sb.AppendLine("         Priority=\"" + EscapeXml(priority) + "\">");
            sb.AppendLine("    <Title>" + EscapeXml(title) + "</Title>");
            sb.AppendLine("    <Description>" + EscapeXml(description) + "</Description>");
            sb.AppendLine("    <CreationDate>" + nowUtc + "</CreationDate>");
            sb.AppendLine("    <CreationAuthor>" + EscapeXml(author) + "</CreationAuthor>");
            sb.AppendLine("    <ModifiedDate>" + nowUtc + "</ModifiedDate>");
            sb.AppendLine("    <ModifiedAuthor>" + EscapeXml(author) + "</ModifiedAuthor>");
            sb.AppendLine("    <AssignedTo/>");
            sb.AppendLine("    <Labels>");
            // The first label is always the change type name, and category and discipline add a
            // label only when they are not empty, so each topic carries one to three labels.
            sb.AppendLine("      <Label>" + EscapeXml(delta.Change.ToString()) + "</Label>");
            if (!string.IsNullOrEmpty(delta.Category))
                sb.AppendLine("      <Label>" + EscapeXml(delta.Category) + "</Label>");
            if (!string.IsNullOrEmpty(delta.Discipline))
                sb.AppendLine("      <Label>" + EscapeXml(delta.Discipline) + "</Label>");
            sb.AppendLine("    </Labels>");
            sb.AppendLine("    <RelatedTopics/>");
            sb.AppendLine("  </Topic>");

            // BimSnippet - référence JSON de l'élément
            sb.AppendLine("  <BimSnippet IsExternal=\"false\" SnippetType=\"JSON\">");
            // The reference holds inline JSON built from the delta, escaped as XML text like every
            // other value.
            sb.AppendLine("    <Reference>" + EscapeXml(BuildBimSnippetReference(delta)) + "</Reference>");
            sb.AppendLine("  </BimSnippet>");
            sb.AppendLine("</Markup>");

            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        // --- Écriture du ZIP ---

        private static void WriteBcfZip(string outputPath, Dictionary<string, byte[]> entries)
        {
            // FileMode.Create replaces any existing file at outputPath; the archive is disposed
            // before the file stream, which writes out the zip directory before the file closes.
            using (var fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
            using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Create, false))
            {
                foreach (var kvp in entries)
                {
                    // The dictionary key becomes the entry name, so keys containing a slash create
                    // the per-topic folders inside the zip.
                    var entry = archive.CreateEntry(kvp.Key, CompressionLevel.Fastest);
                    using (var entryStream = entry.Open())
                    {
                        entryStream.Write(kvp.Value, 0, kvp.Value.Length);
                    }
                }
            }
        }

        // --- Mapping ChangeType -> BCF ---

        private static string BuildProjectTitle(VersionComparisonResult result)
        {
            // Missing labels fall back to Baseline and Courant, so labels V1 and null give
            // "MelriLix — Comparaison V1 vs Courant".
            string baseline = result.BaselineLabel ?? "Baseline";
            string current = result.CurrentLabel ?? "Courant";
            return $"MelriLix — Comparaison {baseline} vs {current}";
        }

        /// <summary>
        /// Any change type not listed, including Unchanged, maps to Info; Unchanged deltas never
        /// reach this method from ExportToBcf because they are filtered out earlier.
        /// </summary>
        private static string MapChangeTypeToTopicType(ChangeType change)
        {
            switch (change)
            {
                case ChangeType.Added: return "Request";
                case ChangeType.Deleted: return "Issue";
                case ChangeType.Modified: return "Warning";
                default: return "Info";
            }
        }

        /// <summary>
        /// Deletions rank highest, then modifications, then additions, and Normal is the fallback
        /// for any other type.
        /// </summary>
        private static string MapChangeTypeToPriority(ChangeType change)
        {
            switch (change)
            {
                case ChangeType.Deleted: return "Critical";
                case ChangeType.Modified: return "Major";
                case ChangeType.Added: return "Minor";
                default: return "Normal";
            }
        }

        private static string BuildTopicTitle(VersionDelta delta)
        {
            string changeLabel;
            switch (delta.Change)
            {
                case ChangeType.Added: changeLabel = "Élément ajouté"; break;
                case ChangeType.Deleted: changeLabel = "Élément supprimé"; break;
                case ChangeType.Modified: changeLabel = "Élément modifié"; break;
                default: changeLabel = "Élément inchangé"; break;
            }
            // The name is preferred, an empty name falls back to the id, and a null id falls back
            // to a dash; an unnamed Added delta with id 123 in category Walls gives "Élément
            // ajouté : 123 [Walls]".
            string elementLabel = string.IsNullOrEmpty(delta.ElementName)
                ? (delta.ElementId ?? "—")
                : delta.ElementName;
            string cat = !string.IsNullOrEmpty(delta.Category) ? $" [{delta.Category}]" : string.Empty;

            return $"{changeLabel} : {elementLabel}{cat}";
        }

        private static string BuildTopicDescription(VersionDelta delta, VersionComparisonResult result)
        {
            var sb = new StringBuilder();

            // The ID line is always written, while each following line appears only when its value
            // is not empty; these lines end in \n, whereas AppendLine uses the platform newline.
            sb.AppendFormat("Élément ID : {0}\n", delta.ElementId ?? "—");
            if (!string.IsNullOrEmpty(delta.ElementName))
                sb.AppendFormat("Nom : {0}\n", delta.ElementName);
            if (!string.IsNullOrEmpty(delta.Category))
                sb.AppendFormat("Catégorie : {0}\n", delta.Category);
            if (!string.IsNullOrEmpty(delta.Family))
                sb.AppendFormat("Famille : {0}\n", delta.Family);
            if (!string.IsNullOrEmpty(delta.Type))
                sb.AppendFormat("Type : {0}\n", delta.Type);
            if (!string.IsNullOrEmpty(delta.Level))
                sb.AppendFormat("Niveau : {0}\n", delta.Level);
            if (!string.IsNullOrEmpty(delta.Discipline))
                sb.AppendFormat("Discipline : {0}\n", delta.Discipline);
            sb.AppendLine();

            sb.AppendFormat("Statut : {0}\n", delta.Change);

            // The deviation appears only when it is positive, with three decimals in the current
            // culture, so 1.23456 prints as 1.235 m.
            if (delta.GeometricDeviation.HasValue && delta.GeometricDeviation.Value > 0)
                sb.AppendFormat("Déviation géométrique : {0:F3} m\n", delta.GeometricDeviation.Value);

            if (delta.PropertyChanges != null && delta.PropertyChanges.Count > 0)
            {
                sb.AppendLine("Propriétés modifiées :");
                foreach (var kvp in delta.PropertyChanges)
                {
                    // Null old or new values appear as a dash and other values use their ToString
                    // text, giving for example "  - Width : 200 → 250".
                    string oldVal = kvp.Value.OldValue != null ? kvp.Value.OldValue.ToString() : "—";
                    string newVal = kvp.Value.NewValue != null ? kvp.Value.NewValue.ToString() : "—";
                    sb.AppendFormat("  - {0} : {1} → {2}\n", kvp.Key, oldVal, newVal);
                }
            }

            // Material and classification lines are written only when the change object exists and
            // reports HasChanged.
            if (delta.MaterialChange != null && delta.MaterialChange.HasChanged)
                sb.AppendFormat("Matériau modifié : {0} → {1}\n",
                    delta.MaterialChange.OldMaterial ?? "—",
                    delta.MaterialChange.NewMaterial ?? "—");

            if (delta.ClassificationChange != null && delta.ClassificationChange.HasChanged)
                sb.AppendFormat("Classification modifiée : {0} → {1}\n",
                    delta.ClassificationChange.OldType ?? "—",
                    delta.ClassificationChange.NewType ?? "—");

            // The comparison line is added only when at least one label is set, and a missing
            // label takes the same fallback as the project title.
            if (result.BaselineLabel != null || result.CurrentLabel != null)
            {
                sb.AppendLine();
                sb.AppendFormat("Comparaison : {0} → {1}\n",
                    result.BaselineLabel ?? "Baseline",
                    result.CurrentLabel ?? "Courant");
            }

            // Uses local time, unlike the UTC dates written in the markup.
            sb.AppendFormat("Exporté par MelriLix le {0}\n", DateTime.Now.ToString("dd/MM/yyyy HH:mm"));

            // TrimEnd drops the trailing newline so the description does not end in a blank line.
            return sb.ToString().TrimEnd();
        }

        private static string BuildBimSnippetReference(VersionDelta delta)
        {
            // A null id or category becomes an empty string and the change type is written by its
            // enum name, for example {"elementId":"123","change":"Added","category":"Walls"}.
            return $"{{\"elementId\":\"{delta.ElementId ?? string.Empty}\",\"change\":\"{delta.Change}\",\"category\":\"{delta.Category ?? string.Empty}\"}}";
        }

        // --- Utilitaire XML ---

        private static string EscapeXml(string text)
        {
            // Null and empty input both return an empty string, so callers can pass nullable
            // values directly.
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // The ampersand must be replaced first; otherwise the ampersands in the entities added
            // afterwards would be escaped a second time, so "<" would end up as "&amp;lt;".
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");
        }
    }
}
