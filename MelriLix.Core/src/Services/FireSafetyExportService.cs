/*
 * Writes a fire-safety analysis result to an Excel workbook, a PDF report or a JSON file. Each
 * public export follows the same path. It rejects a null result or an empty path, logs the start,
 * builds the output in memory, creates the parent directory if it is missing, writes the file and
 * logs success. The Excel export adds four sheets in a fixed order through private helpers, and
 * each sheet colors its rows by compliance. The PDF export draws every section down a single
 * vertical cursor and starts a new A4 page whenever that cursor nears the bottom. The JSON export
 * serializes the whole result with indentation.
 */
using System;
using System.IO;
using System.Linq;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using ClosedXML.Excel;
using Newtonsoft.Json;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace MelriLix.Core.Services
{
    public class FireSafetyExportService : IFireSafetyExportService
    {
        /// <summary>
        /// Required: the constructor throws ArgumentNullException when it is null.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// These fills are shared by all sheets. One marks compliant rows. ExcelRed marks
        /// non-compliant rows and critical issues. ExcelOrange is used only for the middle band of
        /// the global compliance rate, and ExcelHeader fills table header rows.
        /// </summary>
        private static readonly XLColor ExcelGreen = XLColor.FromHtml("#C6EFCE");
        private static readonly XLColor ExcelRed = XLColor.FromHtml("#FFC7CE");
        private static readonly XLColor ExcelOrange = XLColor.FromHtml("#FFEB9C");
        private static readonly XLColor ExcelHeader = XLColor.FromHtml("#1B3A5C");

        public FireSafetyExportService(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// An empty path is reported as ArgumentNullException, the same exception as a null one.
        /// The workbook is disposed by the using block once it has been saved.
        /// </summary>
        public void ExportExcel(FireSafetyResult result, string outputPath)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));

            _logger.Info("FireSafetyExport — Export Excel : " + outputPath);

            using (var workbook = new XLWorkbook())
            {
                // ── Feuille récapitulatif ──
                CreateSummarySheet(workbook, result);

                // ── Feuille compartiments ──
                CreateCompartmentsSheet(workbook, result);

                // ── Feuille dégagements ──
                CreateEgressSheet(workbook, result);

                // ── Feuille portes coupe-feu ──
                CreateFireDoorsSheet(workbook, result);

                // For a bare file name the directory part is empty, so no directory is created and
                // the file is written relative to the current directory.
                var directory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // The save must happen inside the using block, before the workbook is disposed.
                // The sheets are added in the order the helpers run, which sets the tab order.
                workbook.SaveAs(outputPath);
            }

            _logger.Info("FireSafetyExport — Excel exporté avec succès.");
        }

        /// <summary>
        /// Builds the summary sheet as fixed label/value pairs in rows 3–7, followed by two
        /// free-length lists. Critical issues start under a header on row 9.
        /// </summary>
        private void CreateSummarySheet(XLWorkbook workbook, FireSafetyResult result)
        {
            var ws = workbook.Worksheets.Add("Récapitulatif");

            ws.Cell(1, 1).Value = "ANALYSE SÉCURITÉ INCENDIE — RÉCAPITULATIF";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 14;

            ws.Cell(3, 1).Value = "Type ERP";
            ws.Cell(3, 2).Value = result.ErpCategory ?? "—";

            ws.Cell(4, 1).Value = "Catégorie";
            ws.Cell(4, 2).Value = result.ErpClassification ?? "—";

            ws.Cell(5, 1).Value = "Conformité globale";
            ws.Cell(5, 2).Value = $"{result.GlobalComplianceRate:F1}%";
            // The rate is banded: 90 or above uses one fill, 70 to below 90 uses ExcelOrange, and
            // anything lower uses ExcelRed. For example, 85.0 falls in the middle band.
            ws.Cell(5, 2).Style.Fill.BackgroundColor = result.GlobalComplianceRate >= 90 ? ExcelGreen
                : result.GlobalComplianceRate >= 70 ? ExcelOrange : ExcelRed;

            ws.Cell(6, 1).Value = "Statut";
            ws.Cell(6, 2).Value = result.GlobalComplianceLabel ?? "—";

            ws.Cell(7, 1).Value = "Couverture sprinkler";
            ws.Cell(7, 2).Value = $"{result.SprinklerCoverage:F1}%";

            int row = 9;
            ws.Cell(row, 1).Value = "POINTS CRITIQUES";
            ws.Cell(row, 1).Style.Font.Bold = true;
            row++;
            foreach (var issue in result.CriticalIssues)
            {
                ws.Cell(row, 1).Value = issue;
                ws.Cell(row, 1).Style.Fill.BackgroundColor = ExcelRed;
                row++;
            }

            // Leaves two empty rows after the last issue. For example, with issues on rows 10 and
            // 11, row becomes 12 and then 14. With no issues, the recommendations header lands on
            // row 12.
            row += 2;
            ws.Cell(row, 1).Value = "RECOMMANDATIONS";
            ws.Cell(row, 1).Style.Font.Bold = true;
            row++;
            foreach (var rec in result.Recommendations)
            {
                ws.Cell(row, 1).Value = rec;
                row++;
            }

            // Called after all values are written, so the column widths fit the final content.
            ws.Columns().AdjustToContents();
        }

        /// <summary>
        /// Writes one row per compartment under a styled header on row 1, starting at row 2.
        /// </summary>
        private void CreateCompartmentsSheet(XLWorkbook workbook, FireSafetyResult result)
        {
            var ws = workbook.Worksheets.Add("Compartiments");
            var headers = new[] { "ID", "Nom", "Surface (m²)", "Max autorisé (m²)", "Classement murs", "Requis", "Conforme", "Issues" };
            for (int i = 0; i < headers.Length; i++)
            {
                ws.Cell(1, i + 1).Value = headers[i];
                ws.Cell(1, i + 1).Style.Font.Bold = true;
                ws.Cell(1, i + 1).Style.Font.FontColor = XLColor.White;
                ws.Cell(1, i + 1).Style.Fill.BackgroundColor = ExcelHeader;
            }

            int row = 2;
            foreach (var c in result.CompartmentResults)
            {
                ws.Cell(row, 1).Value = c.CompartmentId;
                ws.Cell(row, 2).Value = c.CompartmentName;
                ws.Cell(row, 3).Value = c.Area;
                ws.Cell(row, 4).Value = c.MaxAllowedArea;
                ws.Cell(row, 5).Value = c.WallFireRating;
                ws.Cell(row, 6).Value = c.RequiredFireRating;
                ws.Cell(row, 7).Value = c.IsCompliant ? "✓" : "✗";
                // All issues for the compartment go into a single cell, separated by " | ".
                ws.Cell(row, 8).Value = string.Join(" | ", c.Issues);

                var bg = c.IsCompliant ? ExcelGreen : ExcelRed;
                // The fill spans exactly as many columns as there are headers, so it stays aligned
                // if a column is added to the array.
                ws.Range(row, 1, row, headers.Length).Style.Fill.BackgroundColor = bg;
                row++;
            }

            ws.Columns().AdjustToContents();
        }

        /// <summary>
        /// Same table layout as the compartments sheet, with one row per egress space.
        /// </summary>
        private void CreateEgressSheet(XLWorkbook workbook, FireSafetyResult result)
        {
            var ws = workbook.Worksheets.Add("Dégagements");
            var headers = new[] { "ID Espace", "Nom", "Effectif", "Sorties", "Min requis", "Largeur (m)", "Largeur min (m)", "Conforme", "Issues" };
            for (int i = 0; i < headers.Length; i++)
            {
                ws.Cell(1, i + 1).Value = headers[i];
                ws.Cell(1, i + 1).Style.Font.Bold = true;
                ws.Cell(1, i + 1).Style.Font.FontColor = XLColor.White;
                ws.Cell(1, i + 1).Style.Fill.BackgroundColor = ExcelHeader;
            }

            int row = 2;
            foreach (var e in result.EgressResults)
            {
                ws.Cell(row, 1).Value = e.SpaceId;
                ws.Cell(row, 2).Value = e.SpaceName;
                ws.Cell(row, 3).Value = e.OccupantLoad;
                ws.Cell(row, 4).Value = e.ExitCount;
                ws.Cell(row, 5).Value = e.MinRequiredExits;
                ws.Cell(row, 6).Value = e.EgressWidth;
                ws.Cell(row, 7).Value = e.MinRequiredWidth;
                ws.Cell(row, 8).Value = e.IsCompliant ? "✓" : "✗";
                ws.Cell(row, 9).Value = string.Join(" | ", e.Issues);

                var bg = e.IsCompliant ? ExcelGreen : ExcelRed;
                // The range width follows the nine headers, which covers the issues column as
                // well.
                ws.Range(row, 1, row, headers.Length).Style.Fill.BackgroundColor = bg;
                row++;
            }

            ws.Columns().AdjustToContents();
        }

        /// <summary>
        /// Same table layout, with one row per fire door and no issues column.
        /// </summary>
        private void CreateFireDoorsSheet(XLWorkbook workbook, FireSafetyResult result)
        {
            var ws = workbook.Worksheets.Add("Portes coupe-feu");
            var headers = new[] { "ID Porte", "Classement", "Requis", "Conforme", "Localisation" };
            for (int i = 0; i < headers.Length; i++)
            {
                ws.Cell(1, i + 1).Value = headers[i];
                ws.Cell(1, i + 1).Style.Font.Bold = true;
                ws.Cell(1, i + 1).Style.Font.FontColor = XLColor.White;
                ws.Cell(1, i + 1).Style.Fill.BackgroundColor = ExcelHeader;
            }

            int row = 2;
            foreach (var d in result.FireDoorResults)
            {
                ws.Cell(row, 1).Value = d.DoorId;
                ws.Cell(row, 2).Value = d.FireRating;
                ws.Cell(row, 3).Value = d.RequiredRating;
                ws.Cell(row, 4).Value = d.IsCompliant ? "✓" : "✗";
                ws.Cell(row, 5).Value = d.Location;

                var bg = d.IsCompliant ? ExcelGreen : ExcelRed;
                ws.Range(row, 1, row, headers.Length).Style.Fill.BackgroundColor = bg;
                row++;
            }

            ws.Columns().AdjustToContents();
        }

        /// <summary>
        /// Draws the report with PdfSharpCore. Coordinates are in points measured from the top-left
        /// corner of the page.
        /// </summary>
        public void ExportPdf(FireSafetyResult result, string outputPath)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));

            _logger.Info("FireSafetyExport — Export PDF : " + outputPath);

            var document = new PdfDocument();
            document.Info.Title = "Rapport Sécurité Incendie";
            document.Info.Author = "MelriLix";

            var page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            // An XGraphics is bound to a single page. Every page break therefore creates a new
            // page and a new gfx, and the fonts created below are reused across pages.
            var gfx = XGraphics.FromPdfPage(page);
            var fontTitle = new XFont("Arial", 16, XFontStyle.Bold);
            var fontSection = new XFont("Arial", 12, XFontStyle.Bold);
            var fontNormal = new XFont("Arial", 10, XFontStyle.Regular);
            var fontSmall = new XFont("Arial", 9, XFontStyle.Regular);

            // y is the vertical cursor, starting 40 points from the top. x is the fixed left
            // margin, and list lines are indented by 10.
            double y = 40;
            double x = 40;

            gfx.DrawString("RAPPORT SÉCURITÉ INCENDIE", fontTitle, XBrushes.DarkBlue, x, y);
            y += 30;

            gfx.DrawString("Classification ERP", fontSection, XBrushes.Black, x, y);
            y += 20;
            gfx.DrawString($"Type : {result.ErpCategory ?? "—"}   |   Catégorie : {result.ErpClassification ?? "—"}", fontNormal, XBrushes.Black, x, y);
            y += 16;
            gfx.DrawString($"Conformité globale : {result.GlobalComplianceRate:F1}% — {result.GlobalComplianceLabel ?? "—"}", fontNormal, XBrushes.Black, x, y);
            y += 16;
            gfx.DrawString($"Couverture sprinkler : {result.SprinklerCoverage:F1}%", fontNormal, XBrushes.Black, x, y);
            y += 30;

            // Section headers are always drawn with their item count, even when the count is zero.
            gfx.DrawString($"Compartiments ({result.CompartmentResults.Count})", fontSection, XBrushes.Black, x, y);
            y += 18;
            foreach (var c in result.CompartmentResults)
            {
                // The check runs before each line. Once the cursor passes 60 points above the
                // bottom, a new A4 page is started and y resets to 40.
                if (y > page.Height - 60) { page = document.AddPage(); page.Size = PdfSharpCore.PageSize.A4; gfx = XGraphics.FromPdfPage(page); y = 40; }
                var brush = c.IsCompliant ? XBrushes.DarkGreen : XBrushes.DarkRed;
                var mark = c.IsCompliant ? "✓" : "✗";
                // F0 rounds the areas to whole square metres for display.
                gfx.DrawString($"{mark} {c.CompartmentName} — {c.Area:F0} m² (max {c.MaxAllowedArea:F0}) — Murs: {c.WallFireRating}", fontSmall, brush, x + 10, y);
                y += 14;
            }

            y += 16;
            // Headers use a larger 100-point threshold, so a header is not left at the bottom of a
            // page without room for its first lines.
            if (y > page.Height - 100) { page = document.AddPage(); page.Size = PdfSharpCore.PageSize.A4; gfx = XGraphics.FromPdfPage(page); y = 40; }

            gfx.DrawString($"Dégagements ({result.EgressResults.Count})", fontSection, XBrushes.Black, x, y);
            y += 18;
            foreach (var e in result.EgressResults)
            {
                if (y > page.Height - 60) { page = document.AddPage(); page.Size = PdfSharpCore.PageSize.A4; gfx = XGraphics.FromPdfPage(page); y = 40; }
                var brush = e.IsCompliant ? XBrushes.DarkGreen : XBrushes.DarkRed;
                var mark = e.IsCompliant ? "✓" : "✗";
                // Widths are shown with two decimals, each as "actual/required".
                gfx.DrawString($"{mark} {e.SpaceName} — Effectif:{e.OccupantLoad}, Sorties:{e.ExitCount}/{e.MinRequiredExits}, Largeur:{e.EgressWidth:F2}/{e.MinRequiredWidth:F2} m", fontSmall, brush, x + 10, y);
                y += 14;
            }

            y += 16;
            if (y > page.Height - 100) { page = document.AddPage(); page.Size = PdfSharpCore.PageSize.A4; gfx = XGraphics.FromPdfPage(page); y = 40; }

            gfx.DrawString($"Portes coupe-feu ({result.FireDoorResults.Count})", fontSection, XBrushes.Black, x, y);
            y += 18;
            foreach (var d in result.FireDoorResults)
            {
                if (y > page.Height - 60) { page = document.AddPage(); page.Size = PdfSharpCore.PageSize.A4; gfx = XGraphics.FromPdfPage(page); y = 40; }
                var brush = d.IsCompliant ? XBrushes.DarkGreen : XBrushes.DarkRed;
                var mark = d.IsCompliant ? "✓" : "✗";
                gfx.DrawString($"{mark} {d.DoorId} — {d.FireRating} (requis {d.RequiredRating}) — {d.Location}", fontSmall, brush, x + 10, y);
                y += 14;
            }

            y += 20;
            // Unlike the three tables above, the critical issues and recommendations sections are
            // skipped entirely when their lists are empty.
            if (result.CriticalIssues.Count > 0)
            {
                if (y > page.Height - 100) { page = document.AddPage(); page.Size = PdfSharpCore.PageSize.A4; gfx = XGraphics.FromPdfPage(page); y = 40; }
                gfx.DrawString("Points critiques", fontSection, XBrushes.DarkRed, x, y);
                y += 18;
                foreach (var issue in result.CriticalIssues)
                {
                    if (y > page.Height - 60) { page = document.AddPage(); page.Size = PdfSharpCore.PageSize.A4; gfx = XGraphics.FromPdfPage(page); y = 40; }
                    gfx.DrawString($"• {issue}", fontSmall, XBrushes.DarkRed, x + 10, y);
                    y += 14;
                }
                y += 16;
            }

            if (result.Recommendations.Count > 0)
            {
                if (y > page.Height - 100) { page = document.AddPage(); page.Size = PdfSharpCore.PageSize.A4; gfx = XGraphics.FromPdfPage(page); y = 40; }
                gfx.DrawString("Recommandations", fontSection, XBrushes.Black, x, y);
                y += 18;
                foreach (var rec in result.Recommendations)
                {
                    if (y > page.Height - 60) { page = document.AddPage(); page.Size = PdfSharpCore.PageSize.A4; gfx = XGraphics.FromPdfPage(page); y = 40; }
                    gfx.DrawString($"→ {rec}", fontSmall, XBrushes.Black, x + 10, y);
                    y += 14;
                }
            }

            // Same directory handling as the Excel export. The document is saved only after every
            // page has been drawn.
            var pdfDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(pdfDir) && !Directory.Exists(pdfDir))
                Directory.CreateDirectory(pdfDir);

            document.Save(outputPath);
            _logger.Info("FireSafetyExport — PDF exporté avec succès.");
        }

        /// <summary>
        /// Serializes the entire result object, including every nested result list, with
        /// indentation.
        /// </summary>
        public void ExportJson(FireSafetyResult result, string outputPath)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));

            _logger.Info("FireSafetyExport — Export JSON : " + outputPath);

            var json = JsonConvert.SerializeObject(result, Formatting.Indented);
            var jsonDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(jsonDir) && !Directory.Exists(jsonDir))
                Directory.CreateDirectory(jsonDir);

            // WriteAllText replaces any existing file at the path.
            File.WriteAllText(outputPath, json);
            _logger.Info("FireSafetyExport — JSON exporté avec succès.");
        }
    }
}
