using System;
using System.IO;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models.Thermal;
using ClosedXML.Excel;
using Newtonsoft.Json;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Exporte le rapport de pré-analyse thermique en Excel (synthèse, éléments, conformité, ponts
    /// thermiques), en PDF et en JSON.
    /// </summary>
    public class ThermalReportGenerator
    {
        private readonly ILogger _logger;

        private static readonly XLColor ExcelGreen = XLColor.FromHtml("#C6EFCE");
        private static readonly XLColor ExcelRed = XLColor.FromHtml("#FFC7CE");
        private static readonly XLColor ExcelOrange = XLColor.FromHtml("#FFEB9C");
        private static readonly XLColor ExcelHeader = XLColor.FromHtml("#1B3A5C");

        public ThermalReportGenerator(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void ExportToExcel(ThermalAnalysisReport report, string outputPath)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));

            _logger.Info("Thermique — Export Excel : " + outputPath);

            using (var workbook = new XLWorkbook())
            {
                CreateSummarySheet(workbook, report);
                CreateElementsSheet(workbook, report);
                CreateComplianceSheet(workbook, report);
                CreateBridgesSheet(workbook, report);

                EnsureDirectory(outputPath);
                workbook.SaveAs(outputPath);
            }

            _logger.Info("Thermique — Excel exporté avec succès.");
        }

        public void ExportToJson(ThermalAnalysisReport report, string outputPath)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));

            _logger.Info("Thermique — Export JSON : " + outputPath);

            var json = JsonConvert.SerializeObject(report, Formatting.Indented);
            EnsureDirectory(outputPath);
            File.WriteAllText(outputPath, json);
            _logger.Info("Thermique — JSON exporté avec succès.");
        }

        public void ExportToPdf(ThermalAnalysisReport report, string outputPath)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));

            _logger.Info("Thermique — Export PDF : " + outputPath);

            var document = new PdfDocument();
            document.Info.Title = "Pré-analyse thermique";
            document.Info.Author = "MelriLix";

            var page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            var gfx = XGraphics.FromPdfPage(page);
            var fontTitle = new XFont("Arial", 16, XFontStyle.Bold);
            var fontSection = new XFont("Arial", 12, XFontStyle.Bold);
            var fontNormal = new XFont("Arial", 10, XFontStyle.Regular);

            double y = 40;
            double x = 40;

            gfx.DrawString("PRÉ-ANALYSE THERMIQUE — SYNTHÈSE", fontTitle, XBrushes.DarkBlue, x, y);
            y += 30;
            gfx.DrawString($"Profil réglementaire : {report.RegulationProfile ?? "—"}   |   ΔT de référence : {report.ReferenceDeltaT:F1} K", fontNormal, XBrushes.Black, x, y);
            y += 16;
            gfx.DrawString($"Surface d'enveloppe : {report.TotalEnvelopeArea:F1} m²   |   Volume chauffé : {report.TotalHeatedVolume:F1} m³", fontNormal, XBrushes.Black, x, y);
            y += 16;
            gfx.DrawString($"U·A : {report.EstimatedHeatLossCoefficient:F1} W/K   |   Déperditions estimées : {report.EstimatedHeatLossWatts:F0} W", fontNormal, XBrushes.Black, x, y);
            y += 16;
            gfx.DrawString($"Couverture des données : {report.DataQuality?.CoveragePercent ?? 0:F1}%", fontNormal, XBrushes.Black, x, y);
            y += 30;

            gfx.DrawString($"Conformité ({report.ComplianceResults.Count})", fontSection, XBrushes.Black, x, y);
            y += 18;
            foreach (var c in report.ComplianceResults)
            {
                if (y > page.Height - 60) { page = document.AddPage(); page.Size = PdfSharpCore.PageSize.A4; gfx = XGraphics.FromPdfPage(page); y = 40; }
                var brush = c.IsCompliant ? XBrushes.DarkGreen : XBrushes.DarkRed;
                var mark = c.IsCompliant ? "✓" : "✗";
                gfx.DrawString($"{mark} {c.ElementId} — {c.Category} — U {c.UValue:F2} (max {c.MaxAllowedU:F2}) — {c.RegulationReference}", fontNormal, brush, x + 10, y);
                y += 14;
            }

            EnsureDirectory(outputPath);
            document.Save(outputPath);
            _logger.Info("Thermique — PDF exporté avec succès.");
        }

        private void CreateSummarySheet(XLWorkbook workbook, ThermalAnalysisReport report)
        {
            var ws = workbook.Worksheets.Add("Synthèse");

            ws.Cell(1, 1).Value = "PRÉ-ANALYSE THERMIQUE — SYNTHÈSE";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 14;

            var rows = new (string Label, XLCellValue Value)[]
            {
                ("Profil réglementaire", report.RegulationProfile ?? "—"),
                ("ΔT de référence (K)", report.ReferenceDeltaT),
                ("Surface d'enveloppe (m²)", report.TotalEnvelopeArea),
                ("Volume chauffé (m³)", report.TotalHeatedVolume),
                ("Compacité (m⁻¹)", report.CompactnessRatio),
                ("Ratio de vitrage (%)", report.GlazingRatio * 100),
                ("Coefficient de déperdition U·A (W/K)", report.EstimatedHeatLossCoefficient),
                ("Déperditions estimées (W)", report.EstimatedHeatLossWatts),
                ("Éléments avec données thermiques", report.ElementsWithThermalData),
                ("Éléments sans données thermiques", report.ElementsWithoutThermalData),
                ("Couverture des données (%)", report.DataQuality?.CoveragePercent ?? 0),
            };

            int row = 3;
            foreach (var (label, value) in rows)
            {
                ws.Cell(row, 1).Value = label;
                ws.Cell(row, 2).Value = value;
                row++;
            }

            var coverage = report.DataQuality?.CoveragePercent ?? 0;
            ws.Cell(row - 1, 2).Style.Fill.BackgroundColor = coverage >= 90 ? ExcelGreen : coverage >= 70 ? ExcelOrange : ExcelRed;

            row += 1;
            ws.Cell(row, 1).Value = "DÉPERDITIONS PAR CATÉGORIE (W/K)";
            ws.Cell(row, 1).Style.Font.Bold = true;
            row++;
            foreach (var kvp in report.HeatLossByCategory)
            {
                ws.Cell(row, 1).Value = kvp.Key;
                ws.Cell(row, 2).Value = kvp.Value;
                row++;
            }

            ws.Columns().AdjustToContents();
        }

        private void CreateElementsSheet(XLWorkbook workbook, ThermalAnalysisReport report)
        {
            var ws = workbook.Worksheets.Add("Éléments");
            var headers = new[] { "ID", "Catégorie", "Surface (m²)", "U (W/m².K)", "R (m².K/W)", "Données valides", "Propriétés manquantes" };
            WriteHeaders(ws, headers);

            int row = 2;
            foreach (var e in report.Elements)
            {
                ws.Cell(row, 1).Value = e.ElementId;
                ws.Cell(row, 2).Value = e.Category;
                ws.Cell(row, 3).Value = e.Area;
                ws.Cell(row, 4).Value = e.UValue;
                ws.Cell(row, 5).Value = e.ThermalResistance;
                ws.Cell(row, 6).Value = e.HasValidThermalData ? "✓" : "✗";
                ws.Cell(row, 7).Value = string.Join(" | ", e.MissingProperties);
                if (!e.HasValidThermalData)
                    ws.Range(row, 1, row, headers.Length).Style.Fill.BackgroundColor = ExcelOrange;
                row++;
            }

            ws.Columns().AdjustToContents();
        }

        private void CreateComplianceSheet(XLWorkbook workbook, ThermalAnalysisReport report)
        {
            var ws = workbook.Worksheets.Add("Conformité");
            var headers = new[] { "ID", "Catégorie", "U (W/m².K)", "U max (W/m².K)", "Conforme", "Référence" };
            WriteHeaders(ws, headers);

            int row = 2;
            foreach (var c in report.ComplianceResults)
            {
                ws.Cell(row, 1).Value = c.ElementId;
                ws.Cell(row, 2).Value = c.Category;
                ws.Cell(row, 3).Value = c.UValue;
                ws.Cell(row, 4).Value = c.MaxAllowedU;
                ws.Cell(row, 5).Value = c.IsCompliant ? "✓" : "✗";
                ws.Cell(row, 6).Value = c.RegulationReference;
                ws.Range(row, 1, row, headers.Length).Style.Fill.BackgroundColor = c.IsCompliant ? ExcelGreen : ExcelRed;
                row++;
            }

            ws.Columns().AdjustToContents();
        }

        private void CreateBridgesSheet(XLWorkbook workbook, ThermalAnalysisReport report)
        {
            var ws = workbook.Worksheets.Add("Ponts thermiques");
            var headers = new[] { "Localisation", "Type de jonction", "Sévérité", "Recommandation", "Éléments liés" };
            WriteHeaders(ws, headers);

            int row = 2;
            foreach (var b in report.PotentialThermalBridges)
            {
                ws.Cell(row, 1).Value = b.Location;
                ws.Cell(row, 2).Value = b.JunctionType;
                ws.Cell(row, 3).Value = b.Severity.ToString();
                ws.Cell(row, 4).Value = b.Recommendation;
                ws.Cell(row, 5).Value = string.Join(", ", b.RelatedElementIds);
                ws.Cell(row, 3).Style.Fill.BackgroundColor = b.Severity == ThermalBridgeSeverity.High ? ExcelRed
                    : b.Severity == ThermalBridgeSeverity.Medium ? ExcelOrange : ExcelGreen;
                row++;
            }

            ws.Columns().AdjustToContents();
        }

        private static void WriteHeaders(IXLWorksheet ws, string[] headers)
        {
            for (int i = 0; i < headers.Length; i++)
            {
                ws.Cell(1, i + 1).Value = headers[i];
                ws.Cell(1, i + 1).Style.Font.Bold = true;
                ws.Cell(1, i + 1).Style.Font.FontColor = XLColor.White;
                ws.Cell(1, i + 1).Style.Fill.BackgroundColor = ExcelHeader;
            }
        }

        private static void EnsureDirectory(string outputPath)
        {
            var directory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }
    }
}
