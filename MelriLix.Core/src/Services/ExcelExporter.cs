/*
 * Builds quantity and quality-control reports as Excel workbooks through ClosedXML or as
 * semicolon-separated CSV, and hands PDF requests to PdfExporter with the same logger and
 * configuration manager. There are two Excel paths: the synchronous ExportToExcel writes a flat
 * layout (optional validation sheet, quantities, QC), while ExportToExcelAsync builds a richer
 * workbook on a worker thread through the Create* helpers, which share FormatAsTable, the unit and
 * description lookups and the optional text-bar tables. Quantity keys are read as
 * underscore-separated, with the text before the first underscore taken as the category. Settings
 * from the optional configuration manager decide whether bar tables are added and whether the
 * written file is opened afterwards, and GenerateReportAsync picks a temporary path by format and
 * dispatches to the matching exporter.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ClosedXML.Excel;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Keeps no state besides the logger and configuration manager, so each export call builds,
    /// saves and disposes its own workbook or text buffer.
    /// </summary>
    public class ExcelExporter : IExportService
    {
        /// <summary>
        /// Receives progress and error messages; OpenAfterExportIfEnabled calls it through ?.,
        /// while ExportToCsv and ExportToExcelAsync call it directly.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// May be null, in which case the defaults apply: bar tables are included and the file is
        /// never opened after export. It is also passed on to every PdfExporter created here.
        /// </summary>
        private readonly MelriLix.Core.Configuration.IConfigurationManager _configManager;

        public ExcelExporter(ILogger logger, MelriLix.Core.Configuration.IConfigurationManager configManager = null)
        {
            _logger = logger;
            _configManager = configManager;
        }

        /// <summary>
        /// Opens the written file with the operating system's default application, but only when
        /// settings ask for it and the file exists. Any exception, including one thrown by
        /// GetSettings, is logged as a warning and swallowed, so a finished export is never
        /// reported as failed because opening it failed.
        /// </summary>
        private void OpenAfterExportIfEnabled(string filePath)
        {
            try
            {
                // No configuration manager or no path means auto-open is off.
                if (_configManager == null || string.IsNullOrEmpty(filePath)) return;
                var settings = _configManager.GetSettings();
                // A missing settings object or Export section counts as disabled, not as an error.
                if (settings == null || settings.Export == null || !settings.Export.AutoOpenAfterExport) return;
                if (!System.IO.File.Exists(filePath)) return;
                // UseShellExecute = true makes the shell open the document with its associated
                // program; without it the path would be started as an executable and a .xlsx or
                // .csv would fail to launch.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger?.Warning("Ouverture automatique du fichier ignorée : " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the configured IncludeCharts flag, and true whenever no manager, settings or
        /// Export section exists or reading the settings throws.
        /// </summary>
        private bool IncludeCharts()
        {
            try
            {
                var settings = _configManager != null ? _configManager.GetSettings() : null;
                if (settings != null && settings.Export != null)
                    return settings.Export.IncludeCharts;
            }
            catch { /* fallback par défaut */ }
            return true;
        }

        public void ExportToExcel(string filePath,
            Dictionary<string, double> quantities,
            List<RuleResult> qcResults)
        {
            // Forwards with no validation report, so the workbook gets no "Validation IFC" sheet.
            ExportToExcel(filePath, quantities, qcResults, (ValidationReport)null);
        }

        public void ExportToExcel(string filePath,
            Dictionary<string, double> quantities,
            List<RuleResult> qcResults,
            ValidationReport validationReport)
        {
            // Sheets are added in this order: "Validation IFC" when a report is given, then
            // "Quantitatif", then "Contrôle Qualité". quantities, qcResults and every
            // FailedElementIds must be non-null, since they are iterated without checks, and any
            // exception propagates to the caller because this path has no try/catch.
            using (var workbook = new XLWorkbook())
            {
                // Export du rapport de validation si fourni
                if (validationReport != null)
                {
                    CreateValidationSheet(workbook, validationReport);
                }

                // Feuille quantitative
                var quantSheet = workbook.Worksheets.Add("Quantitatif");
                quantSheet.Cell("A1").Value = "Catégorie";
                quantSheet.Cell("B1").Value = "Paramètre";
                quantSheet.Cell("C1").Value = "Valeur";
                quantSheet.Cell("D1").Value = "Unité";

                int row = 2;
                foreach (var q in quantities)
                {
                    // Column A holds the text before the first underscore: "Wall_Area" gives
                    // "Wall"; a key without underscore yields the whole key, because Split returns
                    // a one-element array.
                    quantSheet.Cell(row, 1).Value = q.Key.Split('_')[0];
                    // Unlike CreateQuantitativeSheet, column B keeps the full key rather than its
                    // second segment.
                    quantSheet.Cell(row, 2).Value = q.Key;
                    quantSheet.Cell(row, 3).Value = q.Value;
                    // The unit is looked up from the full key, so "Wall_Area" matches "area" and
                    // gets m².
                    quantSheet.Cell(row, 4).Value = GetUnitForParameter(q.Key);
                    row++;
                }

                // Feuille QC
                var qcSheet = workbook.Worksheets.Add("Contrôle Qualité");
                qcSheet.Cell("A1").Value = "Règle";
                qcSheet.Cell("B1").Value = "Statut";
                qcSheet.Cell("C1").Value = "Sévérité";
                qcSheet.Cell("D1").Value = "Message";
                qcSheet.Cell("E1").Value = "Éléments en erreur";

                row = 2;
                foreach (var result in qcResults)
                {
                    qcSheet.Cell(row, 1).Value = result.RuleId;
                    qcSheet.Cell(row, 2).Value = result.IsValid ? "OK" : "ERREUR";
                    qcSheet.Cell(row, 3).Value = result.Severity.ToString();
                    qcSheet.Cell(row, 4).Value = result.Message;
                    // Only the first five failing element ids are listed, comma-separated.
                    qcSheet.Cell(row, 5).Value = string.Join(", ", result.FailedElementIds.Take(5));
                    row++;
                }

                workbook.SaveAs(filePath);
            }
            // Called after the using block, so the workbook has been saved and disposed before any
            // program opens the file.
            OpenAfterExportIfEnabled(filePath);
        }

        /// <summary>
        /// Fixed layout: title in A1, summary in rows 3 to 6, section title on row 8, check header
        /// on row 9, one row per check, then an optional error-detail table after one blank row.
        /// </summary>
        private void CreateValidationSheet(XLWorkbook workbook, ValidationReport report)
        {
            var sheet = workbook.Worksheets.Add("Validation IFC");

            // Titre
            sheet.Cell("A1").Value = "RAPPORT DE VALIDATION IFC";
            sheet.Cell("A1").Style.Font.FontSize = 18;
            sheet.Cell("A1").Style.Font.Bold = true;
            sheet.Cell("A1").Style.Font.FontColor = XLColor.DarkBlue;

            // Informations
            sheet.Cell("A3").Value = "Fichier :";
            sheet.Cell("B3").Value = report.FilePath ?? "";
            sheet.Cell("A4").Value = "Statut global :";
            // The status text is shown as given, but its colour comes from IsFullyValid, not from
            // the text.
            sheet.Cell("B4").Value = report.OverallStatus;
            sheet.Cell("B4").Style.Font.Bold = true;
            sheet.Cell("B4").Style.Font.FontColor = report.IsFullyValid ? XLColor.Green : XLColor.Red;
            sheet.Cell("A5").Value = "Vérifications OK :";
            sheet.Cell("B5").Value = report.PassedChecks;
            sheet.Cell("A6").Value = "Vérifications KO :";
            sheet.Cell("B6").Value = report.FailedChecks;
            // Red only when at least one check failed; zero failures shows green.
            sheet.Cell("B6").Style.Font.FontColor = report.FailedChecks > 0 ? XLColor.Red : XLColor.Green;

            // Starting at row 8 puts the check header on row 9, which the border range further
            // down hard-codes.
            int row = 8;

            // Synthèse des vérifications
            sheet.Cell(row, 1).Value = "Synthèse des vérifications";
            sheet.Cell(row, 1).Style.Font.Bold = true;
            sheet.Cell(row, 1).Style.Font.FontSize = 14;
            row++;

            // En-têtes
            sheet.Cell(row, 1).Value = "ID";
            sheet.Cell(row, 2).Value = "Vérification";
            sheet.Cell(row, 3).Value = "Statut";
            sheet.Cell(row, 4).Value = "Message";
            sheet.Cell(row, 5).Value = "Nb détails";

            var headerRange = sheet.Range(row, 1, row, 5);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
            headerRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            row++;

            // Données des checks
            foreach (var check in report.Checks)
            {
                sheet.Cell(row, 1).Value = check.CheckId;
                sheet.Cell(row, 2).Value = check.CheckName;
                sheet.Cell(row, 3).Value = check.Status;
                sheet.Cell(row, 4).Value = check.Message;
                // Details must be non-null on every check, since its Count is read directly.
                sheet.Cell(row, 5).Value = check.Details.Count;

                sheet.Cell(row, 3).Style.Font.Bold = true;
                sheet.Cell(row, 3).Style.Font.FontColor = check.IsValid ? XLColor.Green : XLColor.Red;

                // Ligne rouge si KO
                if (!check.IsValid)
                {
                    // A failing check's whole row A to E is filled light coral, on top of the red
                    // status font.
                    sheet.Range(row, 1, row, 5).Style.Fill.BackgroundColor = XLColor.LightCoral;
                }

                row++;
            }

            // Bordures pour le tableau des checks
            var tableRange = sheet.Range(9, 1, row - 1, 5);
            tableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            tableRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

            // Section des détails si erreurs
            var failedChecks = report.Checks.Where(c => !c.IsValid && c.Details.Count > 0).ToList();
            if (failedChecks.Count > 0)
            {
                // Skipping two rows leaves one blank row between the two tables.
                row += 2;
                sheet.Cell(row, 1).Value = "Détails des erreurs";
                sheet.Cell(row, 1).Style.Font.Bold = true;
                sheet.Cell(row, 1).Style.Font.FontSize = 14;
                row++;

                // En-têtes détails
                sheet.Cell(row, 1).Value = "Vérification";
                sheet.Cell(row, 2).Value = "Element ID";
                sheet.Cell(row, 3).Value = "Nom";
                sheet.Cell(row, 4).Value = "Type IFC";
                sheet.Cell(row, 5).Value = "Problème";

                var detailsHeaderRange = sheet.Range(row, 1, row, 5);
                detailsHeaderRange.Style.Font.Bold = true;
                detailsHeaderRange.Style.Fill.BackgroundColor = XLColor.LightGray;
                detailsHeaderRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                row++;

                // First data row of the details table; its header sits one row above, which the
                // border range includes.
                int detailsStartRow = row;

                // Détails des erreurs (limité à 50 par check)
                foreach (var check in failedChecks)
                {
                    // At most 50 details per check: three failed checks with 120 details each give
                    // 150 rows.
                    var detailsToShow = check.Details.Take(50);
                    foreach (var detail in detailsToShow)
                    {
                        sheet.Cell(row, 1).Value = check.CheckName;
                        sheet.Cell(row, 2).Value = detail.ElementId ?? "";
                        sheet.Cell(row, 3).Value = detail.ElementName ?? "";
                        sheet.Cell(row, 4).Value = detail.Type ?? "";
                        sheet.Cell(row, 5).Value = detail.Issue ?? "";
                        row++;
                    }
                }

                // Bordures pour les détails
                if (row > detailsStartRow)
                {
                    // Starts at detailsStartRow - 1 so the detail header row is bordered with the
                    // data.
                    var detailsTableRange = sheet.Range(detailsStartRow - 1, 1, row - 1, 5);
                    detailsTableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    detailsTableRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                }
            }

            // Ajuster les colonnes
            sheet.Columns(1, 5).AdjustToContents();
        }

        public void ExportToPdf(string filePath,
            Dictionary<string, double> quantities,
            List<RuleResult> qcResults,
            List<BimElement> elements,
            ProjectInfo projectInfo,
            ValidationReport validationReport)
        {
            // A new PdfExporter per call, given the same logger and configuration manager; this
            // overload passes no health dashboard.
            var pdfExporter = new PdfExporter(_logger, _configManager);
            pdfExporter.ExportToPdf(filePath, quantities, qcResults, elements, projectInfo, validationReport);
        }

        // Export CSV léger
        public void ExportToCsv(string filePath,
            Dictionary<string, double> quantities,
            List<RuleResult> qcResults,
            ValidationReport validationReport)
        {
            // Sections are written in the order Validation (only when the report has at least one
            // check), Quantitatif, Contrôle Qualité, each with its own header row and followed by
            // a blank line. Any failure is logged and rethrown.
            try
            {
                var sb = new StringBuilder();

                if (validationReport != null && validationReport.Checks != null && validationReport.Checks.Count > 0)
                {
                    sb.AppendLine("Validation");
                    sb.AppendLine(string.Join(";", new[] { CsvEscape("Code"), CsvEscape("Contrôle"), CsvEscape("Statut"), CsvEscape("Détails") }));
                    foreach (var c in validationReport.Checks)
                    {
                        // The check's Message goes under the "Détails" heading; IsValid becomes
                        // "OK" or "KO".
                        sb.AppendLine(string.Join(";", new[] { CsvEscape(c.CheckId), CsvEscape(c.CheckName), CsvEscape(c.IsValid ? "OK" : "KO"), CsvEscape(c.Message) }));
                    }
                    sb.AppendLine();
                }

                sb.AppendLine("Quantitatif");
                sb.AppendLine(string.Join(";", new[] { CsvEscape("Catégorie"), CsvEscape("Paramètre"), CsvEscape("Valeur"), CsvEscape("Unité") }));
                if (quantities != null)
                {
                    foreach (var kvp in quantities)
                    {
                        var parts = kvp.Key.Split('_');
                        // Split always returns at least one element, so cat is the text before the
                        // first underscore, or the whole key when it has none.
                        var cat = parts.Length > 0 ? parts[0] : kvp.Key;
                        sb.AppendLine(string.Join(";", new[] {
                            CsvEscape(cat),
                            CsvEscape(kvp.Key),
                            CsvEscape(kvp.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)),
                            CsvEscape(GetUnitForParameter(kvp.Key))
                        }));
                    }
                }
                sb.AppendLine();

                sb.AppendLine("Contrôle Qualité");
                sb.AppendLine(string.Join(";", new[] { CsvEscape("Règle"), CsvEscape("Statut"), CsvEscape("Sévérité"), CsvEscape("Message"), CsvEscape("Éléments en erreur") }));
                if (qcResults != null)
                {
                    foreach (var r in qcResults)
                    {
                        sb.AppendLine(string.Join(";", new[] {
                            CsvEscape(r.RuleId),
                            CsvEscape(r.IsValid ? "VALIDE" : "ERREUR"),
                            CsvEscape(r.Severity.ToString()),
                            CsvEscape(r.Message),
                            CsvEscape(r.FailedElementIds != null ? string.Join(", ", r.FailedElementIds.Take(10)) : "")
                        }));
                    }
                }

                // The true argument writes a UTF-8 byte order mark, which lets spreadsheet
                // programs detect UTF-8 and show the accented headers correctly.
                var encoding = new System.Text.UTF8Encoding(true);
                // Overwrites any existing file at that path.
                System.IO.File.WriteAllText(filePath, sb.ToString(), encoding);
                _logger.Info($"Export CSV terminé: {filePath}");
                // Reached only after a successful write; the method swallows its own errors, so it
                // cannot turn a written CSV into a failure.
                OpenAfterExportIfEnabled(filePath);
            }
            catch (Exception ex)
            {
                _logger.Error($"Erreur export CSV: {ex.Message}", ex);
                // A bare throw rethrows with the original stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// Null or empty becomes an empty field. A value is wrapped in double quotes only when it
        /// contains the ';' separator, a double quote or a line break, and inner quotes are
        /// doubled: ab"c;d becomes "ab""c;d". Commas are left bare because the separator is a
        /// semicolon.
        /// </summary>
        internal static string CsvEscape(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.IndexOf(';') >= 0 || value.IndexOf('"') >= 0 || value.IndexOf('\n') >= 0 || value.IndexOf('\r') >= 0)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        // Méthode PDF avec health dashboard
        public void ExportToPdf(string filePath,
            Dictionary<string, double> quantities,
            List<RuleResult> qcResults,
            List<BimElement> elements,
            ProjectInfo projectInfo,
            ValidationReport validationReport,
            ModelHealthDashboard healthDashboard)
        {
            // Same forwarding as the six-argument overload, with the health dashboard passed
            // through as well.
            var pdfExporter = new PdfExporter(_logger, _configManager);
            pdfExporter.ExportToPdf(filePath, quantities, qcResults, elements, projectInfo, validationReport, healthDashboard);
        }

        /// <summary>Export PDF avec résumé des corrections automatiques.</summary>
        public void ExportToPdf(string filePath,
            Dictionary<string, double> quantities,
            List<RuleResult> qcResults,
            List<BimElement> elements,
            ProjectInfo projectInfo,
            ValidationReport validationReport,
            ModelHealthDashboard healthDashboard,
            AutoCorrectionReport autoCorrectionReport)
        {
            // Also passes the auto-correction report; all report objects are handed over as given,
            // with no null checks here.
            var pdfExporter = new PdfExporter(_logger, _configManager);
            pdfExporter.ExportToPdf(filePath, quantities, qcResults, elements, projectInfo, validationReport, healthDashboard, autoCorrectionReport);
        }

        /// <summary>
        /// Génère le rapport dans le dossier temporaire avec l'exportateur du format demandé
        /// et renvoie le chemin du fichier écrit.
        /// </summary>
        public async Task<string> GenerateReportAsync(ExportData data, ReportFormat format)
        {
            // The extension is resolved first, so an unsupported format throws
            // NotSupportedException before any path is built or file written.
            var extension = format switch
            {
                ReportFormat.Excel => ".xlsx",
                ReportFormat.Pdf => ".pdf",
                ReportFormat.Csv => ".csv",
                _ => throw new NotSupportedException($"Format de rapport non supporté : {format}")
            };
            // The name uses local time to the second, so two reports of the same format requested
            // within one second share a path, and for Excel and CSV the later write replaces the
            // earlier file.
            var filePath = Path.Combine(Path.GetTempPath(), $"MelriLix_Rapport_{DateTime.Now:yyyyMMdd_HHmmss}{extension}");

            // Excel uses the multi-sheet asynchronous builder; PDF and CSV run their synchronous
            // exporters on the thread pool with a null validation report and no health dashboard,
            // so those reports never contain a validation section.
            if (format == ReportFormat.Excel)
                await ExportToExcelAsync(filePath, data);
            else if (format == ReportFormat.Pdf)
                await Task.Run(() => ExportToPdf(filePath, data.Quantities, data.QcResults, data.Elements, data.ProjectInfo, null));
            else
                await Task.Run(() => ExportToCsv(filePath, data.Quantities, data.QcResults, null));

            // Returns the path only after the export task completes; an exception in any branch
            // surfaces through the awaited task instead.
            return filePath;
        }

        public async Task ExportToExcelAsync(string filePath, ExportData data)
        {
            // The whole workbook is built and saved on a thread-pool thread. Sheets are added in
            // the order Couverture, Quantitatif, Contrôle Qualité, Éléments (only with elements)
            // and Statistiques. data.Quantities and data.QcResults must be non-null, since their
            // helpers iterate them without checks.
            await Task.Run(() =>
            {
                try
                {
                    using (var workbook = new XLWorkbook())
                    {
                        _logger.Info($"Début export Excel: {filePath}");

                        // 1. Page de couverture
                        CreateCoverPage(workbook, data.ProjectInfo);

                        // 2. Feuille des quantités
                        CreateQuantitativeSheet(workbook, data.Quantities);

                        // 3. Feuille QC
                        CreateQCSheet(workbook, data.QcResults);

                        // 4. Feuille des éléments (optionnelle)
                        if (data.Elements != null && data.Elements.Count > 0)
                        {
                            // CreateElementsSheet repeats this null-or-empty check itself and
                            // returns without adding a sheet.
                            CreateElementsSheet(workbook, data.Elements);
                        }

                        // 5. Feuille des statistiques
                        CreateStatisticsSheet(workbook, data);

                        workbook.SaveAs(filePath);
                        _logger.Info($"Export Excel terminé: {filePath}");
                    }
                    // Opened after the using block has disposed the workbook; failures to open are
                    // only logged.
                    OpenAfterExportIfEnabled(filePath);
                }
                catch (Exception ex)
                {
                    // Logged here and rethrown, so the awaiting caller sees the exception from the
                    // returned task.
                    _logger.Error($"Erreur export Excel: {ex.Message}", ex);
                    throw;
                }
            });
        }

        private void CreateCoverPage(XLWorkbook workbook, ProjectInfo projectInfo)
        {
            var coverSheet = workbook.Worksheets.Add("Couverture");

            // Titre
            coverSheet.Cell("A1").Value = "RAPPORT BIM QUANT QC";
            coverSheet.Cell("A1").Style.Font.FontSize = 20;
            coverSheet.Cell("A1").Style.Font.Bold = true;
            coverSheet.Cell("A1").Style.Font.FontColor = XLColor.DarkBlue;
            // Row height is in points; 30 leaves room for the 20-point title.
            coverSheet.Row(1).Height = 30;

            // Informations projet
            coverSheet.Cell("A3").Value = "Informations du projet";
            coverSheet.Cell("A3").Style.Font.Bold = true;
            coverSheet.Cell("A3").Style.Font.FontSize = 14;

            int row = 4;
            coverSheet.Cell(row, 1).Value = "Nom du projet:";
            // Each field falls back independently when projectInfo is null or the field itself is
            // null.
            coverSheet.Cell(row, 2).Value = projectInfo?.Name ?? "Non spécifié";
            row++;

            coverSheet.Cell(row, 1).Value = "Date d'analyse:";
            // The current time is substituted only when projectInfo itself is null.
            coverSheet.Cell(row, 2).Value = projectInfo?.Date.ToString("dd/MM/yyyy HH:mm") ?? DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            row++;

            coverSheet.Cell(row, 1).Value = "Analyste:";
            // Falls back to the user name of the operating-system account running the export.
            coverSheet.Cell(row, 2).Value = projectInfo?.Analyst ?? Environment.UserName;
            row++;

            coverSheet.Cell(row, 1).Value = "Version logiciel:";
            coverSheet.Cell(row, 2).Value = projectInfo?.SoftwareVersion ?? "1.0.0";
            row += 2;

            // Table des matières
            coverSheet.Cell(row, 1).Value = "Ce rapport contient:";
            coverSheet.Cell(row, 1).Style.Font.Bold = true;

            // Appliquer les styles
            coverSheet.Columns(1, 2).AdjustToContents();
            // Borders rows 3 to the "Ce rapport contient:" row across two columns, with row 3
            // styled as the header.
            FormatAsTable(coverSheet, 3, row, 2);
        }

        private void CreateQuantitativeSheet(XLWorkbook workbook, Dictionary<string, double> quantities)
        {
            var sheet = workbook.Worksheets.Add("Quantitatif");

            sheet.Cell("A1").Value = "RÉCAPITULATIF QUANTITATIF";
            sheet.Cell("A1").Style.Font.FontSize = 16;
            sheet.Cell("A1").Style.Font.Bold = true;

            sheet.Cell("A3").Value = "Catégorie";
            sheet.Cell("B3").Value = "Paramètre";
            sheet.Cell("C3").Value = "Valeur";
            sheet.Cell("D3").Value = "Unité";
            sheet.Cell("E3").Value = "Description";

            int row = 4;
            foreach (var quantity in quantities)
            {
                // Category is the first underscore segment and parameter the second: "Wall_Area"
                // gives Wall and Area, "Slab_Net_Volume" gives Slab and Net with the rest dropped,
                // and a key without underscore appears as both.
                var parts = quantity.Key.Split('_');
                string category = parts.Length > 0 ? parts[0] : quantity.Key;
                string parameter = parts.Length > 1 ? parts[1] : quantity.Key;

                sheet.Cell(row, 1).Value = category;
                sheet.Cell(row, 2).Value = parameter;
                sheet.Cell(row, 3).Value = quantity.Value;
                // Unit and description use only the parameter segment, so in the "Slab_Net_Volume"
                // example no unit is found and the description is the generic one.
                sheet.Cell(row, 4).Value = GetUnitForParameter(parameter);
                sheet.Cell(row, 5).Value = GetDescriptionForParameter(parameter);

                // Values stay numeric with two decimals and thousands grouping, so the SUMIF
                // totals below can add them.
                sheet.Cell(row, 3).Style.NumberFormat.Format = "#,##0.00";
                row++;
            }

            // One TOTAL row per unit of column D, so areas, volumes and counts are not added
            // together. With no quantities a single TOTAL row is written.
            int lastQuantityRow = row - 1;
            // Units are read back from column D of rows 4 to lastQuantityRow; with no quantities
            // the range is empty and DefaultIfEmpty yields "", giving one TOTAL row. Example:
            // units m², m³, m² in rows 4 to 6 give TOTAL rows 7 (m²) and 8 (m³). Units come only
            // from GetUnitForParameter, whose fixed strings contain no double quote, so quoting
            // them into the formula keeps it well formed.
            foreach (var unit in Enumerable.Range(4, lastQuantityRow - 3).Select(r => sheet.Cell(r, 4).GetString()).Distinct().DefaultIfEmpty(""))
            {
                sheet.Cell(row, 1).Value = "TOTAL";
                sheet.Cell(row, 1).Style.Font.Bold = true;
                sheet.Cell(row, 3).FormulaA1 = $"SUMIF(D4:D{lastQuantityRow},\"{unit}\",C4:C{lastQuantityRow})";
                sheet.Cell(row, 3).Style.Font.Bold = true;
                sheet.Cell(row, 3).Style.NumberFormat.Format = "#,##0.00";
                sheet.Cell(row, 4).Value = unit;
                row++;
            }
            // Steps back from the row after the loop so row points at the last TOTAL row, which
            // the table range and the bar-table position rely on.
            row--;

            sheet.Columns(1, 5).AdjustToContents();
            FormatAsTable(sheet, 3, row, 5);

            // The bar table starts two rows below the last TOTAL row, leaving one blank row
            // between the two.
            if (quantities.Count > 0 && IncludeCharts())
            {
                AddQuantitiesChart(sheet, quantities, row + 2);
            }
        }

        private void CreateQCSheet(XLWorkbook workbook, List<RuleResult> qcResults)
        {
            var sheet = workbook.Worksheets.Add("Contrôle Qualité");

            sheet.Cell("A1").Value = "RÉSULTATS DU CONTRÔLE QUALITÉ";
            sheet.Cell("A1").Style.Font.FontSize = 16;
            sheet.Cell("A1").Style.Font.Bold = true;

            int totalRules = qcResults.Count;
            int validRules = qcResults.Count(r => r.IsValid);
            int invalidRules = qcResults.Count(r => !r.IsValid);
            // A fraction from 0 to 1 that the 0.00% format renders as a percentage; with no rules
            // it is 0 instead of dividing by zero. Example: 3 failures out of 20 rules give 0.15,
            // shown as 15.00% in red.
            double errorRate = totalRules > 0 ? (double)invalidRules / totalRules : 0;

            sheet.Cell("A3").Value = "Statistiques QC:";
            sheet.Cell("A3").Style.Font.Bold = true;

            sheet.Cell("A4").Value = "Total des règles:";
            sheet.Cell("B4").Value = totalRules;

            sheet.Cell("A5").Value = "Règles validées:";
            sheet.Cell("B5").Value = validRules;

            sheet.Cell("A6").Value = "Erreurs détectées:";
            sheet.Cell("B6").Value = invalidRules;

            sheet.Cell("A7").Value = "Taux d'erreur:";
            sheet.Cell("B7").Value = errorRate;
            sheet.Cell("B7").Style.NumberFormat.Format = "0.00%";

            // Above 0.10 is red, above 0.05 up to and including 0.10 is orange, and 0.05 or less
            // is green.
            if (errorRate > 0.1) sheet.Cell("B7").Style.Font.FontColor = XLColor.Red;
            else if (errorRate > 0.05) sheet.Cell("B7").Style.Font.FontColor = XLColor.Orange;
            else sheet.Cell("B7").Style.Font.FontColor = XLColor.Green;

            // Rows 8 and 9 are left blank; the section title sits on row 10, the header on row 11
            // and the results start on row 12.
            int row = 10;
            sheet.Cell(row, 1).Value = "Détails des règles";
            sheet.Cell(row, 1).Style.Font.Bold = true;
            sheet.Cell(row, 1).Style.Font.FontSize = 14;
            row++;

            sheet.Cell(row, 1).Value = "ID Règle";
            sheet.Cell(row, 2).Value = "Statut";
            sheet.Cell(row, 3).Value = "Sévérité";
            sheet.Cell(row, 4).Value = "Message";
            sheet.Cell(row, 5).Value = "Valeur";
            sheet.Cell(row, 6).Value = "Éléments en erreur";
            row++;

            foreach (var result in qcResults)
            {
                sheet.Cell(row, 1).Value = result.RuleId;
                sheet.Cell(row, 2).Value = result.IsValid ? "✅ VALIDE" : "❌ ERREUR";
                sheet.Cell(row, 3).Value = result.Severity.ToString();
                sheet.Cell(row, 4).Value = result.Message;
                // A missing value is written as 0, but without the number format applied below, so
                // it displays as a plain 0.
                sheet.Cell(row, 5).Value = result.CalculatedValue.GetValueOrDefault();
                // FailedElementIds must be non-null; at most ten ids are listed, twice the
                // synchronous sheet's limit.
                sheet.Cell(row, 6).Value = string.Join(", ", result.FailedElementIds.Take(10));

                if (!result.IsValid)
                {
                    // Blocking failures get light coral, failures of any other severity light
                    // yellow, and valid rows stay unfilled.
                    var rowColor = result.Severity == SeverityLevel.Blocking
                        ? XLColor.LightCoral
                        : XLColor.LightYellow;
                    sheet.Range(row, 1, row, 6).Style.Fill.BackgroundColor = rowColor;
                }

                if (result.CalculatedValue.HasValue)
                {
                    sheet.Cell(row, 5).Style.NumberFormat.Format = "#,##0.00";
                }

                row++;
            }

            sheet.Columns(1, 6).AdjustToContents();
            // row - count - 1 lands back on the header row 11: with 4 results row ends at 16,
            // giving the range 11 to 15. With no results it covers only row 11.
            FormatAsTable(sheet, row - qcResults.Count - 1, row - 1, 6);
        }

        private void CreateElementsSheet(XLWorkbook workbook, List<BimElement> elements)
        {
            if (elements == null || elements.Count == 0) return;

            var sheet = workbook.Worksheets.Add("Éléments");

            sheet.Cell("A1").Value = "LISTE DES ÉLÉMENTS";
            sheet.Cell("A1").Style.Font.FontSize = 16;
            sheet.Cell("A1").Style.Font.Bold = true;

            var headers = new List<string> { "ID", "Catégorie", "Famille", "Type" };
            // Parameter columns come from the first element's keys, at most ten, in that
            // dictionary's enumeration order; keys that appear only on other elements are not
            // exported.
            var parameterKeys = elements.First().Parameters.Keys.Take(10).ToList();
            headers.AddRange(parameterKeys);

            for (int i = 0; i < headers.Count; i++)
            {
                sheet.Cell(3, i + 1).Value = headers[i];
            }

            int row = 4;
            // At most 1000 elements are written, on rows 4 to 1003.
            foreach (var element in elements.Take(1000))
            {
                sheet.Cell(row, 1).Value = element.Id;
                sheet.Cell(row, 2).Value = element.Category;
                sheet.Cell(row, 3).Value = element.Family;
                sheet.Cell(row, 4).Value = element.Type;

                for (int i = 0; i < parameterKeys.Count; i++)
                {
                    string paramKey = parameterKeys[i];
                    // A key missing on this element leaves its cell empty; present values are
                    // written as text through ToString, so numbers become strings in the sheet.
                    if (element.Parameters.TryGetValue(paramKey, out object paramValue))
                    {
                        sheet.Cell(row, i + 5).Value = paramValue?.ToString();
                    }
                }

                row++;
            }

            // Without arguments this adjusts every used column, since the parameter columns vary
            // in number.
            sheet.Columns().AdjustToContents();
            FormatAsTable(sheet, 3, row - 1, headers.Count);
        }

        private void CreateStatisticsSheet(XLWorkbook workbook, ExportData data)
        {
            var sheet = workbook.Worksheets.Add("Statistiques");

            sheet.Cell("A1").Value = "STATISTIQUES ANALYTIQUES";
            sheet.Cell("A1").Style.Font.FontSize = 16;
            sheet.Cell("A1").Style.Font.Bold = true;

            // With null Elements, categories is null and the sheet keeps only its title. Each Area
            // value is converted to text and parsed back; missing or unparseable values count as
            // 0. Both ToString and this TryParse overload use the current culture, so a number
            // stored as double round-trips.
            var categories = data.Elements?.GroupBy(e => e.Category)
                .Select(g => new
                {
                    Category = g.Key,
                    Count = g.Count(),
                    HasArea = g.Any(e => e.Parameters.ContainsKey("Area")),
                    TotalArea = g.Sum(e =>
                        e.Parameters.TryGetValue("Area", out object area) &&
                        double.TryParse(area?.ToString(), out double val) ? val : 0)
                }).ToList();

            if (categories != null)
            {
                int row = 3;
                sheet.Cell(row, 1).Value = "Catégorie";
                sheet.Cell(row, 2).Value = "Nombre";
                sheet.Cell(row, 3).Value = "Surface (m²)";
                sheet.Cell(row, 4).Value = "% Total";
                row++;

                // Computed once so each category's share of elements can be written as a fraction.
                int totalElements = categories.Sum(c => c.Count);
                double totalArea = categories.Sum(c => c.TotalArea);

                // Largest categories by element count first; the share in column D is of elements,
                // not of area.
                foreach (var category in categories.OrderByDescending(c => c.Count))
                {
                    sheet.Cell(row, 1).Value = category.Category;
                    sheet.Cell(row, 2).Value = category.Count;
                    sheet.Cell(row, 3).Value = category.TotalArea;
                    sheet.Cell(row, 4).Value = totalElements > 0 ? (double)category.Count / totalElements : 0;

                    sheet.Cell(row, 3).Style.NumberFormat.Format = "#,##0.00";
                    sheet.Cell(row, 4).Style.NumberFormat.Format = "0.00%";

                    row++;
                }

                sheet.Cell(row, 1).Value = "TOTAL";
                sheet.Cell(row, 1).Style.Font.Bold = true;
                // The TOTAL row uses formulas over the category rows above it, so the column D
                // total is the sum of all the shares.
                sheet.Cell(row, 2).FormulaA1 = $"SUM(B4:B{row - 1})";
                sheet.Cell(row, 3).FormulaA1 = $"SUM(C4:C{row - 1})";
                sheet.Cell(row, 4).FormulaA1 = $"SUM(D4:D{row - 1})";
                sheet.Range(row, 2, row, 4).Style.Font.Bold = true;

                sheet.Columns(1, 4).AdjustToContents();
                FormatAsTable(sheet, 3, row, 4);

                // The anonymous-type list is handed over as dynamic, since its type has no name
                // that can be written in the signature.
                if (IncludeCharts()) AddStatisticsChart(sheet, categories, row + 2);
            }
        }

        /// <summary>
        /// Writes a text table rather than a chart object: per first-segment category it sums every
        /// quantity value whatever its unit, then shows the total, its share and a bar of block
        /// characters. Groups are sorted by total, largest first.
        /// </summary>
        private void AddQuantitiesChart(IXLWorksheet worksheet, Dictionary<string, double> quantities, int startRow)
        {
            var categoryGroups = quantities
                .GroupBy(kvp => kvp.Key.Split('_')[0])
                .Select(g => new
                {
                    Category = g.Key,
                    Total = g.Sum(kvp => kvp.Value)
                })
                .OrderByDescending(x => x.Total)
                .ToList();

            worksheet.Cell(startRow, 1).Value = "Répartition quantitative";
            worksheet.Cell(startRow, 1).Style.Font.Bold = true;
            worksheet.Cell(startRow, 1).Style.Font.FontSize = 12;

            startRow++;
            worksheet.Cell(startRow, 1).Value = "Catégorie";
            worksheet.Cell(startRow, 2).Value = "Total";
            worksheet.Cell(startRow, 3).Value = "% du Total";
            worksheet.Cell(startRow, 4).Value = "Barre";

            var headerRange = worksheet.Range(startRow, 1, startRow, 4);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
            headerRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;

            startRow++;

            // Example: totals 200 and 60 give a grand total of 260, shares 76.9% and 23.1%, and
            // bars of 30 and round(60 / 200 × 30) = 9 characters.
            double grandTotal = categoryGroups.Sum(c => c.Total);
            // An empty list defaults the maximum to 1, though no rows are then written.
            double maxValue = categoryGroups.Any() ? categoryGroups.Max(c => c.Total) : 1;
            int barLength = 30;

            foreach (var category in categoryGroups)
            {
                double percentage = grandTotal > 0 ? category.Total / grandTotal : 0;
                int barWidth = maxValue > 0 ? (int)Math.Round((category.Total / maxValue) * barLength) : 0;
                string bar = new string('█', barWidth);

                worksheet.Cell(startRow, 1).Value = category.Category;
                worksheet.Cell(startRow, 2).Value = category.Total;
                worksheet.Cell(startRow, 2).Style.NumberFormat.Format = "#,##0.00";

                worksheet.Cell(startRow, 3).Value = percentage;
                worksheet.Cell(startRow, 3).Style.NumberFormat.Format = "0.0%";

                worksheet.Cell(startRow, 4).Value = bar;
                worksheet.Cell(startRow, 4).Style.Font.FontColor = XLColor.DarkBlue;

                startRow++;
            }

            if (categoryGroups.Count > 0)
            {
                // Reaches back over every data row plus the header row, so borders cover the whole
                // table.
                var tableRange = worksheet.Range(startRow - categoryGroups.Count - 1, 1, startRow - 1, 4);
                tableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                tableRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            }

            worksheet.Columns(1, 4).AdjustToContents();
        }

        /// <summary>
        /// Members Count, Category and TotalArea are bound at runtime by name, so renaming them in
        /// CreateStatisticsSheet compiles but fails here with a runtime binder error.
        /// </summary>
        private void AddStatisticsChart(IXLWorksheet worksheet, dynamic categories, int startRow)
        {
            worksheet.Cell(startRow, 1).Value = "Distribution par catégorie";
            worksheet.Cell(startRow, 1).Style.Font.Bold = true;
            worksheet.Cell(startRow, 1).Style.Font.FontSize = 12;

            startRow++;
            worksheet.Cell(startRow, 1).Value = "Catégorie";
            worksheet.Cell(startRow, 2).Value = "Nombre";
            worksheet.Cell(startRow, 3).Value = "Surface (m²)";
            worksheet.Cell(startRow, 4).Value = "% Éléments";
            worksheet.Cell(startRow, 5).Value = "Répartition";

            var headerRange = worksheet.Range(startRow, 1, startRow, 5);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
            headerRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;

            startRow++;

            int totalElements = 0;
            var categoryList = new List<dynamic>();
            // Copies the dynamic sequence into a list while adding up the element counts, so the
            // totals are known before rows are written.
            foreach (var cat in categories)
            {
                categoryList.Add(cat);
                totalElements += (int)cat.Count;
            }

            int maxCount = categoryList.Any() ? categoryList.Max(c => (int)c.Count) : 1;
            int barLength = 25;

            foreach (var category in categoryList)
            {
                int count = (int)category.Count;
                double percentage = totalElements > 0 ? (double)count / totalElements : 0;
                // The largest category gets the full 25 characters: counts 40 and 10 give bars of
                // 25 and round(6.25) = 6.
                int barWidth = maxCount > 0 ? (int)Math.Round((double)count / maxCount * barLength) : 0;
                string bar = new string('█', barWidth);

                worksheet.Cell(startRow, 1).Value = (string)category.Category;
                worksheet.Cell(startRow, 2).Value = count;

                // The explicit casts turn the dynamic values into concrete types before they are
                // assigned to the cells.
                double area = (double)category.TotalArea;
                worksheet.Cell(startRow, 3).Value = area;
                worksheet.Cell(startRow, 3).Style.NumberFormat.Format = "#,##0.00";

                worksheet.Cell(startRow, 4).Value = percentage;
                worksheet.Cell(startRow, 4).Style.NumberFormat.Format = "0.0%";

                worksheet.Cell(startRow, 5).Value = bar;
                worksheet.Cell(startRow, 5).Style.Font.FontColor = XLColor.DarkGreen;

                startRow++;
            }

            if (categoryList.Count > 0)
            {
                // Covers the header row and every data row, as in AddQuantitiesChart.
                var tableRange = worksheet.Range(startRow - categoryList.Count - 1, 1, startRow - 1, 5);
                tableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                tableRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            }

            worksheet.Columns(1, 5).AdjustToContents();
        }

        /// <summary>
        /// Every cell in the range gets thin top, bottom, left and right borders; the first row is
        /// made bold and grey, so startRow must be the header row.
        /// </summary>
        private void FormatAsTable(IXLWorksheet worksheet, int startRow, int endRow, int columnCount)
        {
            var range = worksheet.Range(startRow, 1, endRow, columnCount);
            range.Style.Border.TopBorder = XLBorderStyleValues.Thin;
            range.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            range.Style.Border.LeftBorder = XLBorderStyleValues.Thin;
            range.Style.Border.RightBorder = XLBorderStyleValues.Thin;

            var headerRange = worksheet.Range(startRow, 1, startRow, columnCount);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
        }

        /// <summary>
        /// Case-insensitive substring match where the first hit wins, in the order area, volume,
        /// length, then width/height/thickness, then count: "AreaCount" gives m², and a parameter
        /// matching none gives an empty unit. A null parameter throws on ToLower.
        /// </summary>
        private string GetUnitForParameter(string parameter)
        {
            string param = parameter.ToLower();
            if (param.Contains("area")) return "m²";
            if (param.Contains("volume")) return "m³";
            if (param.Contains("length")) return "m";
            if (param.Contains("width") || param.Contains("height") || param.Contains("thickness")) return "mm";
            if (param.Contains("count")) return "unité";
            return "";
        }

        private string GetDescriptionForParameter(string parameter)
        {
            // Uses the same match order without the width/height/thickness case, so those
            // parameters fall through to the generic description.
            string param = parameter.ToLower();
            if (param.Contains("area")) return "Surface totale";
            if (param.Contains("volume")) return "Volume total";
            if (param.Contains("length")) return "Longueur totale";
            if (param.Contains("count")) return "Nombre d'éléments";
            return "Mesure quantitative";
        }
    }
}
