/*
 * Turns a clash detection report into a ClosedXML workbook and saves it to disk. ExportToExcel
 * creates the sheets in a fixed order: a summary, one sheet listing every clash, one sheet per
 * severity that has clashes, then a count sheet for each non-empty grouping. The all-clashes and
 * severity sheets share WriteClashHeaders and WriteClashRows, so their columns are identical. The
 * workbook exists only inside ExportToExcel and is written once by SaveAs at the end, and the info
 * log follows a successful save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using ClosedXML.Excel;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Service d'export Clash Detection vers Excel.
    /// Feuilles : Synthese | Tous les Clashes | Par Severite | Par Discipline
    /// </summary>
    public class ClashExcelExportService
    {
        private readonly ILogger _logger;

        public ClashExcelExportService(ILogger logger)
        {
            // A null logger fails here at construction rather than at the first log call during an
            // export.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Exporte un rapport de clash detection vers un fichier Excel.
        /// </summary>
        public void ExportToExcel(ClashDetectionReport report, string outputPath)
        {
            if (report == null)
                throw new ArgumentNullException(nameof(report));
            // Both arguments are checked before any workbook is built.
            if (string.IsNullOrEmpty(outputPath))
                throw new ArgumentException("Le chemin de sortie ne peut pas etre vide.", nameof(outputPath));

            // Every sheet name added below must be distinct, because ClosedXML rejects a second
            // worksheet with the same name; the fixed names used here do not collide.
            using (var workbook = new XLWorkbook())
            {
                // Feuille 1 : Synthese
                CreateSummarySheet(workbook, report);

                // Feuille 2 : Tous les Clashes
                CreateAllClashesSheet(workbook, report.Clashes);

                // Feuilles par severite (Critical, High, Medium, Low)
                CreateSeveritySheet(workbook, "Critical", report.Clashes.Where(c => c.Severity == ClashSeverity.Critical).ToList());
                // Each severity is filtered in its own pass over Clashes. A severity with no
                // matches yields an empty list, and CreateSeveritySheet then adds no sheet.
                CreateSeveritySheet(workbook, "High", report.Clashes.Where(c => c.Severity == ClashSeverity.High).ToList());
                CreateSeveritySheet(workbook, "Medium", report.Clashes.Where(c => c.Severity == ClashSeverity.Medium).ToList());
                CreateSeveritySheet(workbook, "Low", report.Clashes.Where(c => c.Severity == ClashSeverity.Low).ToList());

                // Feuilles regroupement
                if (report.GroupsByDiscipline != null && report.GroupsByDiscipline.Count > 0)
                    CreateGroupSheet(workbook, "Par Discipline", report.GroupsByDiscipline);

                // Grouping sheets are optional, so a null or empty list skips that sheet.
                if (report.GroupsByLevel != null && report.GroupsByLevel.Count > 0)
                    CreateGroupSheet(workbook, "Par Niveau", report.GroupsByLevel);

                if (report.GroupsBySeverity != null && report.GroupsBySeverity.Count > 0)
                    CreateGroupSheet(workbook, "Par Severite", report.GroupsBySeverity);

                // Nothing is written to disk until this call, so an exception in any sheet builder
                // above writes no file.
                workbook.SaveAs(outputPath);
            }

            // TotalClashes is read from the report rather than counted from Clashes.
            _logger.Info($"Clash Excel exporte : {outputPath} ({report.TotalClashes} clashes)");
        }

        private static void CreateSummarySheet(IXLWorkbook workbook, ClashDetectionReport report)
        {
            var ws = workbook.Worksheets.Add("Synthese");

            ws.Cell("A1").Value = "Rapport Clash Detection - MelriLix";
            ws.Cell("A1").Style.Font.Bold = true;
            ws.Cell("A1").Style.Font.FontSize = 14;

            ws.Cell("A3").Value = "Date d'analyse";
            // The date is stored as formatted text, so Excel treats the cell as a string and not
            // as a date value.
            ws.Cell("B3").Value = report.AnalysisDate.ToString("dd/MM/yyyy HH:mm");

            ws.Cell("A4").Value = "Elements analyses";
            ws.Cell("B4").Value = report.TotalElements;

            ws.Cell("A5").Value = "Total clashes";
            ws.Cell("B5").Value = report.TotalClashes;

            ws.Cell("A6").Value = "Duree (ms)";
            ws.Cell("B6").Value = report.ElapsedMilliseconds;

            ws.Cell("A8").Value = "Severite";
            ws.Cell("B8").Value = "Nombre";
            ws.Cell("A8").Style.Font.Bold = true;
            ws.Cell("B8").Style.Font.Bold = true;

            ws.Cell("A9").Value = "Critical";
            // These counts come from the report's own count properties and are not recomputed from
            // the clash list.
            ws.Cell("B9").Value = report.CriticalCount;
            // The same four colours are applied to the severity column in WriteClashRows.
            ws.Cell("A9").Style.Font.FontColor = XLColor.DarkRed;

            ws.Cell("A10").Value = "High";
            ws.Cell("B10").Value = report.HighCount;
            ws.Cell("A10").Style.Font.FontColor = XLColor.OrangeRed;

            ws.Cell("A11").Value = "Medium";
            ws.Cell("B11").Value = report.MediumCount;
            ws.Cell("A11").Style.Font.FontColor = XLColor.DarkGoldenrod;

            ws.Cell("A12").Value = "Low";
            ws.Cell("B12").Value = report.LowCount;
            ws.Cell("A12").Style.Font.FontColor = XLColor.DarkGreen;

            ws.Cell("A14").Value = "Tests executes";
            ws.Cell("A14").Style.Font.Bold = true;

            // Tests are listed from row 15 under the A14 heading, one per row, so three tests fill
            // rows 15 to 17.
            int row = 15;
            foreach (var test in report.Tests)
            {
                ws.Cell(row, 1).Value = test.Name;
                ws.Cell(row, 2).Value = $"Tolerance: {test.Tolerance}m";
                row++;
            }

            // Widths are fitted after every cell is filled, so all values count toward them.
            ws.Columns().AdjustToContents();
        }

        private static void CreateAllClashesSheet(IXLWorkbook workbook, List<ClashResult> clashes)
        {
            var ws = workbook.Worksheets.Add("Tous les Clashes");
            WriteClashHeaders(ws);
            // Row 1 holds the headers, so the data starts at row 2.
            WriteClashRows(ws, clashes, 2);
            ws.Columns().AdjustToContents();
        }

        private static void CreateSeveritySheet(IXLWorkbook workbook, string severityName, List<ClashResult> clashes)
        {
            // An empty severity gets no sheet at all, so the workbook has between zero and four
            // severity sheets.
            if (clashes.Count == 0) return;
            var ws = workbook.Worksheets.Add(severityName);
            WriteClashHeaders(ws);
            WriteClashRows(ws, clashes, 2);
            ws.Columns().AdjustToContents();
        }

        private static void CreateGroupSheet(IXLWorkbook workbook, string sheetName, List<ClashGroup> groups)
        {
            // A null or empty list returns before any sheet is added.
            if (groups == null || groups.Count == 0) return;
            var ws = workbook.Worksheets.Add(sheetName);
            ws.Cell("A1").Value = "Groupe";
            ws.Cell("B1").Value = "Nombre de clashes";
            ws.Range("A1:B1").Style.Font.Bold = true;

            int row = 2;
            foreach (var group in groups)
            {
                // Each group gets one row with its key and count, in the order the list gives.
                ws.Cell(row, 1).Value = group.Key;
                ws.Cell(row, 2).Value = group.Count;
                row++;
            }
            ws.Columns().AdjustToContents();
        }

        private static void WriteClashHeaders(IXLWorksheet ws)
        {
            // The header order must match the column indexes 1 to 10 written in WriteClashRows, so
            // adding a header means shifting every cell index there.
            string[] headers = { "Severite", "Test", "Element A", "Categorie A", "Element B", "Categorie B", "Niveau", "Penetration (m)", "Statut", "Description" };
            for (int i = 0; i < headers.Length; i++)
                ws.Cell(1, i + 1).Value = headers[i];
            ws.Range(1, 1, 1, headers.Length).Style.Font.Bold = true;
        }

        private static void WriteClashRows(IXLWorksheet ws, List<ClashResult> clashes, int startRow)
        {
            // Both callers pass 2 so that the data sits directly under the header row.
            int row = startRow;
            foreach (var clash in clashes)
            {
                ws.Cell(row, 1).Value = clash.Severity.ToString();
                ws.Cell(row, 2).Value = clash.TestName;
                ws.Cell(row, 3).Value = clash.ElementNameA;
                ws.Cell(row, 4).Value = clash.CategoryA;
                ws.Cell(row, 5).Value = clash.ElementNameB;
                ws.Cell(row, 6).Value = clash.CategoryB;
                // A null level is shown as three dashes, so the cell is never blank.
                ws.Cell(row, 7).Value = clash.Level ?? "---";
                ws.Cell(row, 8).Value = clash.PenetrationDepth;
                // The value stays numeric and only its display is rounded to three decimals, so
                // 0.0127 shows as 0.013.
                ws.Cell(row, 8).Style.NumberFormat.Format = "0.000";
                ws.Cell(row, 9).Value = clash.Status.ToString();
                ws.Cell(row, 10).Value = clash.Description;

                // Coloration severite
                switch (clash.Severity)
                {
                    // The colours match the summary sheet. A severity outside these four cases
                    // keeps the default font colour.
                    case ClashSeverity.Critical:
                        ws.Cell(row, 1).Style.Font.FontColor = XLColor.DarkRed;
                        break;
                    case ClashSeverity.High:
                        ws.Cell(row, 1).Style.Font.FontColor = XLColor.OrangeRed;
                        break;
                    case ClashSeverity.Medium:
                        ws.Cell(row, 1).Style.Font.FontColor = XLColor.DarkGoldenrod;
                        break;
                    case ClashSeverity.Low:
                        ws.Cell(row, 1).Style.Font.FontColor = XLColor.DarkGreen;
                        break;
                }

                row++;
            }
        }
    }
}
