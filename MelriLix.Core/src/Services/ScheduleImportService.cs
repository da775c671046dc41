/*
 * Reads a schedule from a CSV or XML file into a ScheduleImportResult that holds the parsed tasks,
 * the warnings and a count of skipped lines or elements. Import checks the path, then picks the
 * CSV or XML reader by extension and falls back to CSV. Each reader turns rows or Task elements
 * into ScheduleTask objects through a per-item parser, which returns null and usually adds a
 * warning. Order is assigned only to accepted tasks, and a reader reports failure when no task was
 * accepted. Errors inside the readers are caught and returned in the result, and both readers
 * share the same date parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Service d'import de planning (CSV, XML Project).
    /// Parse le planning du maître d'ouvrage et retourne une liste de ScheduleTask.
    /// </summary>
    public class ScheduleImportService : IScheduleImportService
    {
        /// <summary>
        /// Receives the per-import summary, the unknown-extension warning and caught exceptions.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>Formats de date supportés pour le parsing.</summary>
        private static readonly string[] DateFormats = new[]
        {
            "yyyy-MM-dd",
            "dd/MM/yyyy",
            "MM/dd/yyyy",
            "yyyy-MM-ddTHH:mm:ss",
            "dd/MM/yyyy HH:mm",
            "yyyy-MM-dd HH:mm:ss"
        };

        public ScheduleImportService(ILogger logger)
        {
            // A null logger is rejected at construction.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Filtre pour les dialogues de sélection de fichier (CSV, XML).
        /// </summary>
        public string SupportedFormatsFilter
            => "Planning CSV (*.csv)|*.csv|Planning XML (*.xml)|*.xml|Tous les fichiers (*.*)|*.*";

        /// <summary>
        /// Importe un planning depuis un fichier.
        /// Détecte automatiquement le format par extension.
        /// </summary>
        public ScheduleImportResult Import(string filePath)
        {
            // Bad input is reported through the result rather than by an exception, so callers
            // test Success and ErrorMessage.
            if (string.IsNullOrEmpty(filePath))
            {
                return new ScheduleImportResult { Success = false, ErrorMessage = "Le chemin du fichier est vide." };
            }

            if (!File.Exists(filePath))
            {
                return new ScheduleImportResult { Success = false, ErrorMessage = "Le fichier n'existe pas : " + filePath };
            }

            // The extension is lower-cased, so .CSV and .Xml are accepted. A file with no
            // extension gives an empty string and goes to the default branch.
            var ext = Path.GetExtension(filePath).ToLower();
            switch (ext)
            {
                case ".csv":
                    return ImportFromCsv(filePath);
                case ".xml":
                    return ImportFromXml(filePath);
                default:
                    // Any other extension, such as .txt, is read as CSV after a logged warning.
                    _logger.Warning("Extension inconnue '" + ext + "', tentative d'import CSV.");
                    return ImportFromCsv(filePath);
            }
        }

        /// <summary>
        /// Importe un planning depuis un fichier CSV.
        /// Format attendu : TaskId,Name,Start,End,Discipline?,Level?,Categories?(,),ParentTaskId?,IndentLevel?,ProgressPercent?
        /// Séparateur détecté sur la première ligne : point-virgule, tabulation ou virgule.
        /// </summary>
        public ScheduleImportResult ImportFromCsv(string filePath)
        {
            // Created before the try so the catch block can fill in and return the same object.
            var result = new ScheduleImportResult { SourceFormat = "CSV", SourcePath = filePath };

            try
            {
                // A leading UTF-8 byte-order mark is not kept in the first line, so the TaskId
                // header test below still matches.
                var lines = File.ReadAllLines(filePath, Encoding.UTF8);
                // A zero-byte file fails here. A file with only blank lines passes this check and
                // fails later with no valid task.
                if (lines.Length == 0)
                {
                    result.Success = false;
                    result.ErrorMessage = "Le fichier CSV est vide.";
                    return result;
                }

                // Détecter le séparateur sur la première ligne
                char separator = DetectCsvSeparator(lines[0]);

                // Sauter les lignes d'en-tête ou de commentaire
                int startLine = 0;
                // Only the first line is tested for a header or comment. If it starts with TaskId
                // (any case) or #, it is skipped; a # line further down is parsed as data.
                string firstNonEmpty = lines[0].Trim();
                if (firstNonEmpty.StartsWith("TaskId", StringComparison.OrdinalIgnoreCase) ||
                    firstNonEmpty.StartsWith("#", StringComparison.Ordinal))
                {
                    startLine = 1;
                }

                // Counts accepted tasks only, so Order runs 0, 1, 2… without gaps even when lines
                // are skipped.
                int order = 0;
                for (int i = startLine; i < lines.Length; i++)
                {
                    // Blank or whitespace-only lines are counted as skipped without a warning.
                    var line = lines[i].Trim();
                    if (string.IsNullOrEmpty(line))
                    {
                        result.SkippedLines++;
                        continue;
                    }

                    // A field between double quotes keeps its separators, so with ',' as the
                    // separator the Categories column is written "doors,windows".
                    var parts = SplitCsvLine(line, separator);
                    // Fewer than four fields (id, name, start, end) cannot make a task.
                    if (parts.Length < 4)
                    {
                        result.SkippedLines++;
                        result.Warnings.Add("Ligne " + (i + 1) + " : nombre de colonnes insuffisant (" + parts.Length + "), ignorée.");
                        continue;
                    }

                    // i + 1 is the 1-based line number used in the parser's warnings.
                    var task = ParseCsvLine(parts, i + 1, order, result.Warnings);
                    if (task != null)
                    {
                        result.Tasks.Add(task);
                        order++;
                    }
                    else
                    {
                        // The parser has already added the reason to Warnings.
                        result.SkippedLines++;
                    }
                }

                // Warnings alone never fail an import; success only needs one accepted task.
                result.Success = result.Tasks.Count > 0;
                if (!result.Success)
                {
                    result.ErrorMessage = "Aucune tâche valide trouvée dans le fichier CSV.";
                }

                _logger.Info("Import CSV : " + result.Tasks.Count + " tâche(s), " +
                    result.SkippedLines + " ligne(s) ignorée(s), " +
                    result.Warnings.Count + " warning(s)");
            }
            catch (Exception ex)
            {
                // Any exception, such as an unreadable file, ends the import with Success false.
                // Tasks added before the failure stay in the list.
                result.Success = false;
                result.ErrorMessage = "Erreur lors de l'import CSV : " + ex.Message;
                _logger.Error("Erreur import CSV : " + ex.Message, ex);
            }

            return result;
        }

        /// <summary>
        /// Importe un planning depuis un fichier XML (Microsoft Project XML ou schéma MelriLix).
        /// </summary>
        public ScheduleImportResult ImportFromXml(string filePath)
        {
            // As for CSV, built outside the try so errors are returned through it.
            var result = new ScheduleImportResult { SourceFormat = "XML", SourcePath = filePath };

            try
            {
                // Malformed XML throws here and is turned into a failed result by the catch below.
                var doc = XDocument.Load(filePath);
                var root = doc.Root;
                if (root == null)
                {
                    result.Success = false;
                    result.ErrorMessage = "Le fichier XML est vide ou invalide.";
                    return result;
                }

                // Microsoft Project files put their elements in a default namespace, so names must
                // be qualified with it to match. Files without one give the empty namespace.
                var ns = root.GetDefaultNamespace();

                // Chercher les tâches : <Task> ou <Tasks><Task>
                var taskElements = root.Descendants(ns + "Task").Concat(
                    root.Descendants("Task")).Distinct();

                // Only accepted tasks advance it, and it also feeds the generated id of a task
                // that has none.
                int order = 0;
                foreach (var taskEl in taskElements)
                {
                    var task = ParseXmlTask(taskEl, ns, order, result.Warnings);
                    if (task != null)
                    {
                        result.Tasks.Add(task);
                        order++;
                    }
                    else
                    {
                        // Elements without a name or with bad dates land here; for XML,
                        // SkippedLines counts elements.
                        result.SkippedLines++;
                    }
                }

                result.Success = result.Tasks.Count > 0;
                if (!result.Success)
                {
                    result.ErrorMessage = "Aucune tâche valide trouvée dans le fichier XML.";
                }

                _logger.Info("Import XML : " + result.Tasks.Count + " tâche(s), " +
                    result.SkippedLines + " ignorée(s), " +
                    result.Warnings.Count + " warning(s)");
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = "Erreur lors de l'import XML : " + ex.Message;
                _logger.Error("Erreur import XML : " + ex.Message, ex);
            }

            return result;
        }

        // ── CSV parsing ──────────────────────────────────────────────────

        private ScheduleTask ParseCsvLine(string[] parts, int lineNumber, int order, List<string> warnings)
        {
            // The caller guarantees at least four fields, so indexes 0 to 3 are in range.
            var taskId = parts[0].Trim();
            var name = parts[1].Trim();
            var startStr = parts[2].Trim();
            var endStr = parts[3].Trim();

            // Both fields are trimmed first, so a value made of spaces counts as empty.
            if (string.IsNullOrEmpty(taskId) || string.IsNullOrEmpty(name))
            {
                warnings.Add("Ligne " + lineNumber + " : TaskId ou Name vide, ignorée.");
                return null;
            }

            DateTime start, end;
            // If either date fails TryParseDate, the whole line is rejected.
            if (!TryParseDate(startStr, out start))
            {
                warnings.Add("Ligne " + lineNumber + " : date de début invalide '" + startStr + "'.");
                return null;
            }
            if (!TryParseDate(endStr, out end))
            {
                warnings.Add("Ligne " + lineNumber + " : date de fin invalide '" + endStr + "'.");
                return null;
            }

            // Reversed dates are swapped rather than rejected: a start of 10/03/2024 and an end of
            // 05/03/2024 become 05/03 to 10/03, with a warning.
            if (end < start)
            {
                warnings.Add("Ligne " + lineNumber + " : date de fin antérieure à la date de début, corrigée.");
                var tmp = start; start = end; end = tmp;
            }

            var task = new ScheduleTask
            {
                TaskId = taskId,
                Name = name,
                StartDate = start,
                EndDate = end,
                Order = order
            };

            // Optionnels
            if (parts.Length > 4) task.Discipline = parts[4].Trim();
            // Optional columns are read by position; a short line leaves the later properties at
            // their defaults.
            if (parts.Length > 5) task.Level = parts[5].Trim();
            // The categories cell is split on commas whatever the line separator, each entry is
            // trimmed and empty entries are dropped: "Doors, ,Windows" gives Doors and Windows.
            if (parts.Length > 6 && !string.IsNullOrWhiteSpace(parts[6]))
            {
                foreach (var cat in parts[6].Split(','))
                {
                    var c = cat.Trim();
                    if (!string.IsNullOrEmpty(c)) task.LinkedCategories.Add(c);
                }
            }
            if (parts.Length > 7) task.ParentTaskId = parts[7].Trim();
            int indent;
            // A non-numeric indent is ignored without a warning.
            if (parts.Length > 8 && int.TryParse(parts[8].Trim(), out indent)) task.IndentLevel = indent;
            double progress;
            // A decimal comma is turned into a point before parsing with the invariant culture, so
            // 45,5 reads as 45.5. Unparsable text leaves the default.
            if (parts.Length > 9 && double.TryParse(parts[9].Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out progress)) task.ProgressPercent = progress;

            return task;
        }

        // ── XML parsing ──────────────────────────────────────────────────

        private ScheduleTask ParseXmlTask(XElement taskEl, XNamespace ns, int order, List<string> warnings)
        {
            // The first element found among UID, TaskId and ID wins. Because GetXmlValue returns
            // an empty string for an empty element, an empty UID stops the chain and is replaced
            // below.
            var uid = GetXmlValue(taskEl, ns, "UID") ?? GetXmlValue(taskEl, ns, "TaskId") ?? GetXmlValue(taskEl, ns, "ID");
            var name = GetXmlValue(taskEl, ns, "Name");
            if (string.IsNullOrEmpty(name))
            {
                // A Task element without a name is skipped with no warning.
                return null;
            }

            if (string.IsNullOrEmpty(uid))
            {
                // Built from the current order, so the third accepted task without an id becomes
                // T_2.
                uid = "T_" + order;
            }

            // The Project names Start and Finish are tried before StartDate and EndDate.
            var startStr = GetXmlValue(taskEl, ns, "Start") ?? GetXmlValue(taskEl, ns, "StartDate");
            var endStr = GetXmlValue(taskEl, ns, "Finish") ?? GetXmlValue(taskEl, ns, "EndDate");

            DateTime start, end;
            // An absent or empty date element is rejected before parsing.
            if (string.IsNullOrEmpty(startStr) || !TryParseDate(startStr, out start))
            {
                warnings.Add("Tâche '" + name + "' : date de début manquante ou invalide.");
                return null;
            }
            if (string.IsNullOrEmpty(endStr) || !TryParseDate(endStr, out end))
            {
                warnings.Add("Tâche '" + name + "' : date de fin manquante ou invalide.");
                return null;
            }

            if (end < start)
            {
                // Reversed dates are swapped as in CSV, but here without a warning.
                var tmp = start; start = end; end = tmp;
            }

            // Missing text elements become empty strings rather than null.
            var task = new ScheduleTask
            {
                TaskId = uid,
                Name = name,
                StartDate = start,
                EndDate = end,
                Order = order,
                Discipline = GetXmlValue(taskEl, ns, "Discipline") ?? "",
                Level = GetXmlValue(taskEl, ns, "Level") ?? "",
                ParentTaskId = GetXmlValue(taskEl, ns, "ParentTaskId") ?? ""
            };

            // Catégories
            var cats = GetXmlValue(taskEl, ns, "Categories") ?? GetXmlValue(taskEl, ns, "LinkedCategories");
            // Same comma splitting as the CSV categories column.
            if (!string.IsNullOrEmpty(cats))
            {
                foreach (var c in cats.Split(','))
                {
                    var trimmed = c.Trim();
                    if (!string.IsNullOrEmpty(trimmed)) task.LinkedCategories.Add(trimmed);
                }
            }

            // OutlineLevel → IndentLevel
            var outline = GetXmlValue(taskEl, ns, "OutlineLevel");
            int indent;
            // OutlineLevel is stored as IndentLevel only when it is an integer.
            if (!string.IsNullOrEmpty(outline) && int.TryParse(outline, out indent))
            {
                task.IndentLevel = indent;
            }

            var pct = GetXmlValue(taskEl, ns, "PercentComplete");
            double progress;
            // Parsed with the invariant culture and without the comma replacement done for the CSV
            // column.
            if (!string.IsNullOrEmpty(pct) && double.TryParse(pct, NumberStyles.Any, CultureInfo.InvariantCulture, out progress))
            {
                task.ProgressPercent = progress;
            }

            return task;
        }

        private string GetXmlValue(XElement parent, XNamespace ns, string localName)
        {
            // Tries the namespaced child first, then one with no namespace. Only direct children
            // are searched, and the first match is used.
            var el = parent.Element(ns + localName) ?? parent.Element(localName);
            // Value joins all the text inside the element. Null means the element is absent; an
            // empty string means it exists but is empty.
            return el != null ? el.Value : null;
        }

        // ── Helpers ──────────────────────────────────────────────────────

        private bool TryParseDate(string value, out DateTime result)
        {
            // Tentative avec les formats connus
            if (DateTime.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out result))
            {
                // Reached when one of DateFormats matches. Formats are tried in array order, so
                // 03/04/2024 is read day-first as 3 April, while 04/13/2024 fails dd/MM and is
                // read as 13 April through MM/dd. Otherwise the looser parses below try the
                // invariant culture, then French.
                return true;
            }

            // Fallback : tentative générique
            return DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out result) ||
                   DateTime.TryParse(value, CultureInfo.GetCultureInfo("fr-FR"),
                DateTimeStyles.None, out result);
        }

        /// <summary>
        /// Splits on the separator except inside double quotes. A quote character only toggles the
        /// quoted state and is never copied, so a;"x;y";b gives a, x;y and b, and a doubled quote
        /// adds no character.
        /// </summary>
        private static string[] SplitCsvLine(string line, char separator)
        {
            var parts = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"') quoted = !quoted;
                else if (c == separator && !quoted) { parts.Add(field.ToString()); field.Clear(); }
                else field.Append(c);
            }
            // The last field is always added, so a trailing separator yields a final empty field
            // and a line without separators yields one field.
            parts.Add(field.ToString());
            return parts.ToArray();
        }

        /// <summary>
        /// The first line decides the separator. Semicolon wins ties, and tab needs strictly more
        /// tabs than commas; otherwise comma is used. TaskId,Name,Start,End has 0 semicolons, 3
        /// commas and 0 tabs and gives ','; a line with none of them gives ';'.
        /// </summary>
        private char DetectCsvSeparator(string headerLine)
        {
            // Count occurrences of common separators
            int semicolons = headerLine.Count(c => c == ';');
            int commas = headerLine.Count(c => c == ',');
            int tabs = headerLine.Count(c => c == '\t');

            if (semicolons >= commas && semicolons >= tabs) return ';';
            if (tabs > commas) return '\t';
            return ',';
        }
    }
}
