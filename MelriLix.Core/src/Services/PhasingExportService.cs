/*
 * Writes a phasing report to disk, either as an Excel workbook or as indented JSON. The Excel
 * export builds a summary sheet first, then adds one sheet per step in the order of report.Steps,
 * and saves the workbook. Step sheets fill in element details by looking up each id in
 * report.ElementIndex. Both exports check their arguments before writing anything and log the
 * output path only after the write has succeeded.
 */
using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Newtonsoft.Json;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Service d'export des résultats de phasage.
    /// Formats supportés: Excel (principal), JSON.
    /// </summary>
    public class PhasingExportService
    {
        /// <summary>
        /// The logger is the only state the service keeps; it is used only to record a successful
        /// export.
        /// </summary>
        private readonly ILogger _logger;

        public PhasingExportService(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Exporte les résultats du phasage vers Excel avec onglets par étape.
        /// </summary>
        public void ExportToExcel(PhasingReport report, string outputPath)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            // These checks run before a workbook is created, so bad arguments leave no file
            // behind.
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentException("Le chemin de sortie ne peut pas être vide.", nameof(outputPath));

            using (var workbook = new XLWorkbook())
            {
                // Onglet synthèse
                CreateSummarySheet(workbook, report);

                // Onglets par phase
                foreach (var step in report.Steps)
                {
                    // Each step must have a distinct Index, because its sheet name comes from that
                    // index and a workbook cannot hold two sheets with the same name.
                    CreateStepSheet(workbook, report, step);
                }

                // The save runs inside the using block, so the workbook is disposed even if SaveAs
                // throws; in that case the log line below is never reached.
                workbook.SaveAs(outputPath);
            }

            _logger.Info($"Phasing exported to Excel: {outputPath}");
        }

        /// <summary>
        /// Exporte les résultats du phasage vers JSON.
        /// </summary>
        public void ExportToJson(PhasingReport report, string outputPath)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentException("Le chemin de sortie ne peut pas être vide.", nameof(outputPath));

            var settings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };

            // The anonymous object sets the camelCase JSON keys and adds counts next to the raw
            // lists. The Select over steps is only evaluated when SerializeObject walks it.
            var exportData = new
            {
                strategy = report.Strategy,
                totalElements = report.TotalElements,
                stepsCount = report.Steps.Count,
                steps = report.Steps.Select(s => new
                {
                    index = s.Index,
                    label = s.Label,
                    elementCount = s.ElementIds.Count,
                    elementIds = s.ElementIds
                })
            };

            string json = JsonConvert.SerializeObject(exportData, settings);
            // WriteAllText overwrites any existing file at outputPath.
            File.WriteAllText(outputPath, json);

            _logger.Info($"Phasing exported to JSON: {outputPath}");
        }

        private void CreateSummarySheet(XLWorkbook workbook, PhasingReport report)
        {
            var ws = workbook.Worksheets.Add("Synthèse");

            // Titre
            ws.Cell(1, 1).Value = "Phasage Construction";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 14;

            // Stratégie
            ws.Cell(3, 1).Value = "Stratégie";
            ws.Cell(3, 2).Value = report.Strategy.ToString();

            // Nombre d'étapes
            ws.Cell(4, 1).Value = "Nombre d'étapes";
            ws.Cell(4, 2).Value = report.Steps.Count;

            // Total éléments
            ws.Cell(5, 1).Value = "Nombre total d'éléments";
            ws.Cell(5, 2).Value = report.TotalElements;

            // Tableau des étapes
            int row = 7;
            ws.Cell(row, 1).Value = "Étape";
            ws.Cell(row, 2).Value = "Label";
            ws.Cell(row, 3).Value = "Éléments";
            ws.Cell(row, 4).Value = "Cumulé";
            ws.Cell(row, 5).Value = "Progression (%)";
            ws.Range(row, 1, row, 5).Style.Font.Bold = true;

            // Running total of elements over the steps so far, used for the cumulative and
            // percentage columns.
            int cumulated = 0;
            foreach (var step in report.Steps)
            {
                row++;
                cumulated += step.ElementIds.Count;
                // For example, with TotalElements 200 and steps of 50 and 30 elements, the rows
                // show 50 and 25.0, then 80 and 40.0. A zero total gives 0 instead of dividing by
                // zero.
                double percent = report.TotalElements > 0
                    ? Math.Round((double)cumulated / report.TotalElements * 100, 1)
                    : 0;

                // Step indexes are shown one-based, so Index 0 appears as 1, which matches the
                // numbers in the step sheet names.
                ws.Cell(row, 1).Value = step.Index + 1;
                ws.Cell(row, 2).Value = step.Label;
                ws.Cell(row, 3).Value = step.ElementIds.Count;
                ws.Cell(row, 4).Value = cumulated;
                ws.Cell(row, 5).Value = percent;
            }

            ws.Columns().AdjustToContents();
        }

        private void CreateStepSheet(XLWorkbook workbook, PhasingReport report, PhasingStep step)
        {
            string sheetName = $"Étape {step.Index + 1}";
            if (sheetName.Length > 31) sheetName = sheetName.Substring(0, 31);
            var ws = workbook.Worksheets.Add(sheetName);

            // Titre
            ws.Cell(1, 1).Value = step.Label;
            ws.Cell(1, 1).Style.Font.Bold = true;

            // Nombre d'éléments
            ws.Cell(2, 1).Value = $"{step.ElementIds.Count} éléments";

            // Headers
            int row = 4;
            ws.Cell(row, 1).Value = "ID";
            ws.Cell(row, 2).Value = "Catégorie";
            ws.Cell(row, 3).Value = "Niveau";
            ws.Cell(row, 4).Value = "Type";
            ws.Cell(row, 5).Value = "Famille";
            ws.Cell(row, 6).Value = "Nom";
            ws.Range(row, 1, row, 6).Style.Font.Bold = true;

            // Données
            foreach (var elementId in step.ElementIds)
            {
                // Ids that are not found in ElementIndex are skipped. The row counter only
                // advances when an id is found, so there are no blank rows, but the table can be
                // shorter than the count in the second row.
                if (report.ElementIndex.TryGetValue(elementId, out var el))
                {
                    row++;
                    ws.Cell(row, 1).Value = el.Id;
                    ws.Cell(row, 2).Value = el.Category;
                    ws.Cell(row, 3).Value = el.Level;
                    ws.Cell(row, 4).Value = el.Type;
                    ws.Cell(row, 5).Value = el.Family;
                    ws.Cell(row, 6).Value = el.Name;
                }
            }

            // Column widths are fitted only after every row has been written, so this call must
            // stay last.
            ws.Columns().AdjustToContents();
        }
    }
}
